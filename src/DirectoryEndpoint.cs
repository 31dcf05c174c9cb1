/*
 * Checks and holds one server endpoint from the directory: a host, a port and a TLS name, accepted
 * only for the "openvpn" or "sstp" protocol. The constructor throws ArgumentException on any bad
 * value, so every instance has already passed these checks. ValidHost accepts either a dotted IPv4
 * address outside a list of excluded ranges, or a lowercase name under ".nodes.example". Equals
 * compares all three fields, so DirectoryState.Node can compare endpoints by value.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace EllaVan
{
    internal sealed class DirectoryEndpoint
    {
        internal readonly string Host;
        internal readonly string TlsName;
        internal readonly int Port;

        internal DirectoryEndpoint(string protocol, string host, int port, string tlsName)
        {
            // The TLS name must start with a letter or digit and be at most 253 characters long.
            if ((protocol != "openvpn" && protocol != "sstp") || !ValidHost(host) ||
                port < 1 || port > 65535 || tlsName == null ||
                !Regex.IsMatch(tlsName, @"\A[A-Za-z0-9][A-Za-z0-9.-]{0,252}\z"))
                throw new ArgumentException("Invalid endpoint");

            // For SSTP the TLS name must equal the host, and the host must be a name under
            // ".nodes.example", so an IPv4 literal is refused.
            if (protocol == "sstp" && (host != tlsName || !host.EndsWith(".nodes.example", StringComparison.Ordinal)))
                throw new ArgumentException("Invalid SSTP hostname");

            Host = host; Port = port; TlsName = tlsName;
        }

        internal static bool ValidHost(string host)
        {
            if (host == null || host.Length > 253) return false;
            if (Regex.IsMatch(host, @"\A[0-9]+(?:\.[0-9]+){3}\z"))
            {
                var parts = host.Split('.');
                int[] value = new int[4];
                for (int i = 0; i < 4; i++)
                    if (!int.TryParse(parts[i], out value[i]) || value[i] > 255 || parts[i] != value[i].ToString())
                        return false;
                // Rejects first octets 0, 10, 127 and 224 or above, plus the listed two- and
                // three-octet prefixes such as 192.168 and 100.64 through 100.127.
                if (value[0] == 0 || value[0] == 10 || value[0] == 127 || value[0] >= 224 ||
                    (value[0] == 169 && value[1] == 254) ||
                    (value[0] == 172 && value[1] >= 16 && value[1] <= 31) ||
                    (value[0] == 192 && (value[1] == 168 || value[1] == 0 || value[1] == 2)) ||
                    (value[0] == 100 && value[1] >= 64 && value[1] <= 127) ||
                    (value[0] == 198 && (value[1] == 18 || value[1] == 19 || value[1] == 51)) ||
                    (value[0] == 203 && value[1] == 0 && value[2] == 113))
                    return false;
                return true;
            }
            // Each dot-separated label must be 1 to 63 lowercase letters, digits or hyphens, with
            // no hyphen at either end, so "a..nodes.example" fails on its empty label.
            return host.EndsWith(".nodes.example", StringComparison.Ordinal) &&
                   host.Split('.').All(p => Regex.IsMatch(p, @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\z"));
        }

        public override bool Equals(object value)
        {
            var other = value as DirectoryEndpoint;
            return other != null && Host == other.Host && Port == other.Port && TlsName == other.TlsName;
        }

        /// <summary>
        /// Hashes only Host, which stays consistent with Equals because equal endpoints always
        /// share a Host.
        /// </summary>
        public override int GetHashCode() { return Host.GetHashCode(); }
    }
}
