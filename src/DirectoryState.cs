/*
 * Keeps the latest accepted server list with its revision, generation time and receipt time, all
 * under one lock. Accept replaces the list only with a directory that is at least as new, and
 * records the caller's elapsed-clock value as the receipt time. Visible and Attempts read the list
 * under freshness rules, and RefreshDue reports when 30 seconds have passed. Node and Attempt are
 * immutable value records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EllaVan
{
    internal sealed class DirectoryState
    {
        /// <summary>
        /// When true, the list stays visible however old it is. Otherwise it is hidden 300000 ms
        /// after receipt.
        /// </summary>
        private readonly bool loginSession;
        private readonly object gate = new object();
        private Node[] nodes = new Node[0];
        private long revision = -1, generated = -1, received = -1;

        internal DirectoryState(bool loginSession = false) { this.loginSession = loginSession; }

        internal void Accept(long rev, long generatedAt, IEnumerable<Node> incoming, long elapsedMillis)
        {
            lock (gate)
            {
                if (incoming == null)
                    throw new ArgumentException("Invalid directory");
                // Taking 101 items bounds the enumeration while still detecting a list longer than
                // 100.
                var next = incoming.Take(101).ToArray();
                // Rejects older data: revision 5 arriving after revision 7 throws, as do duplicate
                // ids under ordinal comparison.
                if (rev < 1 || generatedAt < 0 || elapsedMillis < 0 || next.Length > 100 ||
                    rev < revision || generatedAt < generated || next.Any(n => n == null) ||
                    next.Select(n => n.Id).Distinct(StringComparer.Ordinal).Count() != next.Length)
                    throw new ArgumentException("Invalid directory");
                // A repeat of the same revision and generation time must match exactly. It leaves
                // the receipt time unchanged, so a refresh stays due.
                if (rev == revision && generatedAt == generated)
                {
                    if (!nodes.SequenceEqual(next))
                        throw new ArgumentException("Conflicting directory");
                    return;
                }
                nodes = next; revision = rev; generated = generatedAt; received = elapsedMillis;
            }
        }

        internal bool RefreshDue(long now)
        {
            // A clock reading earlier than the receipt counts as due. With receipt at 1000, a
            // refresh is due from 31000.
            lock (gate) return received < 0 || now < received || now - received >= 30000;
        }

        internal Node[] Visible(long now)
        {
            lock (gate)
                return received < 0 || now < received || (!loginSession && now - received > 300000)
                    ? new Node[0] : (Node[])nodes.Clone();
        }

        internal Attempt[] Attempts(long now, string preferred)
        {
            // OrderBy is stable, so the preferred node moves first and the rest keep directory
            // order. Each node yields OpenVPN (0) before SSTP (1): with a(ov, sstp), b(sstp) and
            // preferred "b", the result is b:1, a:0, a:1.
            return Visible(now).OrderBy(n => n.Id == preferred ? 0 : 1).SelectMany(n => new[] {
                n.Ov ? new Attempt(n.Id, 0) : null, n.Sstp ? new Attempt(n.Id, 1) : null
            }).Where(a => a != null).ToArray();
        }

        /// <summary>
        /// After Clear, any valid revision is accepted again.
        /// </summary>
        internal void Clear() { lock (gate) { nodes = new Node[0]; revision = generated = received = -1; } }

        internal sealed class Attempt
        {
            internal readonly string NodeId;
            internal readonly int Protocol;
            internal Attempt(string node, int protocol) { NodeId = node; Protocol = protocol; }
            public override string ToString() { return NodeId + ":" + Protocol; }
        }

        internal sealed class Node
        {
            internal readonly string Id, Name;
            internal readonly bool Ov, Sstp;
            internal readonly DirectoryEndpoint OvEndpoint, SstpEndpoint;

            /// <summary>
            /// Nodes built from flags alone carry no endpoints.
            /// </summary>
            internal Node(string id, string name, bool ov, bool sstp)
                : this(id, name, ov, sstp, null, null) { }

            internal Node(string id, string name, DirectoryEndpoint ov, DirectoryEndpoint sstp)
                : this(id, name, ov != null, sstp != null, ov, sstp) { }

            private Node(string id, string name, bool ov, bool sstp, DirectoryEndpoint ovEndpoint, DirectoryEndpoint sstpEndpoint)
            {
                // The id must start with a lowercase letter and be at most 50 characters, the name
                // 1 to 80 characters, and at least one protocol must be offered.
                if (id == null || !System.Text.RegularExpressions.Regex.IsMatch(id, @"\A[a-z][a-z0-9-]{0,49}\z") ||
                    string.IsNullOrEmpty(name) || name.Length > 80 || (!ov && !sstp))
                    throw new ArgumentException("Invalid directory node");
                Id = id; Name = name; Ov = ov; Sstp = sstp; OvEndpoint = ovEndpoint; SstpEndpoint = sstpEndpoint;
            }
            public override bool Equals(object value)
            {
                var other = value as Node;
                return other != null && Id == other.Id && Name == other.Name && Ov == other.Ov && Sstp == other.Sstp &&
                       Equals(OvEndpoint, other.OvEndpoint) && Equals(SstpEndpoint, other.SstpEndpoint);
            }
            /// <summary>
            /// Hashes only Id, which is consistent with Equals.
            /// </summary>
            public override int GetHashCode() { return Id.GetHashCode(); }
        }
    }
}
