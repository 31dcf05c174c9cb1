/*
 * Validates two JSON documents with JavaScriptSerializer under fixed size and nesting limits. An
 * update notice is reduced to a newer version string or null. A server directory is checked field
 * by field before its online nodes reach DirectoryState.Accept. Update checks fail quietly to
 * null, while any directory defect throws, so nothing partial reaches the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace EllaVan {
internal static class UpdateNoticePolicy {
    /// <summary>
    /// Returns pc only when it is strictly newer than installed. A missing schema, enabled or pc
    /// key throws KeyNotFoundException, which the catch turns into null. Example: pc 1.10.0 against
    /// installed 1.9.3 compares 10 with 9 numerically, so 1.10.0 is returned.
    /// </summary>
    internal static string NewVersion(string json, string installed) {
        if (json == null || json.Length > 8192) return null;
        try {
            var notice = new JavaScriptSerializer { MaxJsonLength = 8192, RecursionLimit = 4 }.Deserialize<Dictionary<string, object>>(json);
            if (!(notice["schema"] is int) || (int)notice["schema"] != 1 || !(notice["enabled"] is bool) || !(bool)notice["enabled"]) return null;
            var latest = notice["pc"] as string;
            if (!Valid(latest) || !Valid(installed)) return null;
            return new Version(latest) > new Version(installed) ? latest : null;
        } catch { return null; }
    }
    private static bool Valid(string value) {
        return value != null && Regex.IsMatch(value, "\\A(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\z");
    }
}

internal static class DirectoryDecoder {
    /// <summary>
    /// Only int and long are accepted, so a fractional number or a numeric string is rejected
    /// rather than converted.
    /// </summary>
    private static long Number(object value) {
        if (!(value is int) && !(value is long)) throw new ArgumentException("Invalid integer");
        return Convert.ToInt64(value);
    }
    private static Dictionary<string, object> Obj(object value) {
        var obj = value as Dictionary<string, object>;
        if (obj == null) throw new ArgumentException("Invalid object");
        return obj;
    }
    private static string Str(object value) {
        var text = value as string;
        if (text == null) throw new ArgumentException("Invalid string");
        return text;
    }
    private static void Keys(Dictionary<string, object> obj, params string[] keys) {
        // The key set must match exactly: a missing field and an unknown extra field both throw.
        if (!new HashSet<string>(keys).SetEquals(obj.Keys)) throw new ArgumentException("Invalid fields");
    }
    private static DirectoryEndpoint Endpoint(string protocol, object raw) {
        var endpoint = Obj(raw);
        Keys(endpoint, "host", "port", "tlsName");
        long port = Number(endpoint["port"]);
        // The range is checked on the long before the int cast, so 70000 is rejected instead of
        // wrapping.
        if (port < 1 || port > 65535) throw new ArgumentException("Invalid port");
        return new DirectoryEndpoint(protocol, Str(endpoint["host"]), (int)port, Str(endpoint["tlsName"]));
    }
    internal static void Accept(DirectoryState state, string json, long elapsed) {
        // The limit counts UTF-8 bytes, while MaxJsonLength below counts characters, so 100000
        // three-byte characters (300000 bytes) already fail here.
        if (json == null || Encoding.UTF8.GetByteCount(json) > 262144) throw new ArgumentException("Oversized directory");
        var root = Obj(new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 12 }.DeserializeObject(json));
        Keys(root, "schemaVersion", "revision", "generatedAt", "refreshAfterSeconds", "maxCacheAgeSeconds", "servers");
        // Header values are pinned; any other schemaVersion, refresh or cache age refuses the
        // whole document.
        if (Number(root["schemaVersion"]) != 1 || Number(root["refreshAfterSeconds"]) != 30 || Number(root["maxCacheAgeSeconds"]) != 300)
            throw new ArgumentException("Invalid header");
        var servers = root["servers"] as object[];
        if (servers == null || servers.Length > 100) throw new ArgumentException("Invalid nodes");
        var nodes = new List<DirectoryState.Node>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in servers) {
            var server = Obj(item);
            // online is optional; when present, it joins the exact key set and must be a real
            // boolean.
            if (server.ContainsKey("online")) {
                Keys(server, "id", "name", "country", "transports", "online");
                if (!(server["online"] is bool)) throw new ArgumentException("Invalid availability");
            } else {
                Keys(server, "id", "name", "country", "transports");
            }
            var country = Str(server["country"]);
            if (country.Length < 1 || country.Length > 80) throw new ArgumentException("Invalid country");
            var transports = Obj(server["transports"]);
            // At least one transport is required; an absent one becomes a null endpoint on the
            // node.
            if (transports.Count == 0 || transports.Keys.Any(p => p != "openvpn" && p != "sstp")) throw new ArgumentException("Invalid protocols");
            var node = new DirectoryState.Node(Str(server["id"]), Str(server["name"]),
                transports.ContainsKey("openvpn") ? Endpoint("openvpn", transports["openvpn"]) : null,
                transports.ContainsKey("sstp") ? Endpoint("sstp", transports["sstp"]) : null);
            // Duplicate ids are rejected across every entry, offline ones included.
            if (!seen.Add(node.Id)) throw new ArgumentException("Duplicate directory node");
            // Offline entries are still fully validated but left out, so an all-offline directory
            // passes an empty list.
            if (!server.ContainsKey("online") || (bool)server["online"]) nodes.Add(node);
        }
        // Reached only after every entry passed; revision and generatedAt must also be whole
        // numbers.
        state.Accept(Number(root["revision"]), Number(root["generatedAt"]), nodes, elapsed);
    }
}
}
