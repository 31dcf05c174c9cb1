using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Web.Script.Serialization;

namespace EllaVan
{
    /// <summary>
    /// Reads one page of the service notices. Any failure throws, so the caller keeps the list it
    /// already shows.
    /// </summary>
    internal static class NoticeFeed
    {
        internal sealed class Item
        {
            internal string Id, Title, Date, Content;
        }

        internal sealed class Page
        {
            internal readonly List<Item> Items = new List<Item>();
            internal bool HasMore;
        }

        internal static Page Fetch(int offset)
        {
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            var request = (HttpWebRequest)WebRequest.Create("https://api.vpnservice.example/notices?offset=" + offset);
            request.Method = "GET"; request.AllowAutoRedirect = false; request.Accept = "application/json";
            request.Timeout = 10000; request.ReadWriteTimeout = 10000;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Notice request failed");
                byte[] buffer = new byte[4096]; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked before writing, so the buffer never holds more than 262144 bytes.
                    if (memory.Length + read > 262144) throw new InvalidDataException("Oversized notices");
                    memory.Write(buffer, 0, read);
                }
                // Invalid UTF-8 throws instead of becoming replacement characters.
                return Parse(new UTF8Encoding(false, true).GetString(memory.ToArray()));
            }
        }

        /// <summary>
        /// The body must hold exactly items and hasMore. Every item needs string id, title, date
        /// and content; a page of more than 20 items is refused.
        /// </summary>
        internal static Page Parse(string json)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 4 }.DeserializeObject(json) as Dictionary<string, object>;
            object items, more;
            if (root == null || root.Count != 2 || !root.TryGetValue("items", out items) || !root.TryGetValue("hasMore", out more) || !(more is bool))
                throw new InvalidDataException("Invalid notices");
            var rows = items as object[];
            if (rows == null || rows.Length > 20) throw new InvalidDataException("Invalid notices");
            var page = new Page { HasMore = (bool)more };
            foreach (object row in rows)
            {
                var fields = row as Dictionary<string, object>;
                if (fields == null) throw new InvalidDataException("Invalid notice");
                page.Items.Add(new Item { Id = Text(fields, "id"), Title = Text(fields, "title"), Date = Text(fields, "date"), Content = Text(fields, "content") });
            }
            return page;
        }

        private static string Text(Dictionary<string, object> fields, string name)
        {
            object value;
            if (!fields.TryGetValue(name, out value) || !(value is string)) throw new InvalidDataException("Invalid notice");
            return (string)value;
        }
    }
}
