/*
 * Unit tests of the client's decision classes, each fed hand-made input: directory documents,
 * tcp-connect replies, saved logins, network and notice policies, allocation replies and
 * deadlines, connection budgets, node fallback, version and expiry rules, the notice feed,
 * recovery waits and TCP end history. Several inputs copy the shape of the ApiServer's replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EllaVan.Tests
{
    /// <summary>The rules the jobs rest on, class by class.</summary>
    public class RuleTests
    {
        /// <summary>
        /// One online node in the shape the ApiServer's server-directory route returns; Busan has
        /// the same shape but is offline.
        /// </summary>
        private const string Seoul = "{\"id\":\"kr-seoul-1\",\"name\":\"서울 #01\",\"country\":\"KR\",\"transports\":{\"openvpn\":{\"host\":\"seoul1.nodes.example\",\"port\":443,\"tlsName\":\"seoul1.nodes.example\"}},\"online\":true}";
        private const string Busan = "{\"id\":\"kr-busan-1\",\"name\":\"부산 #01\",\"country\":\"KR\",\"transports\":{\"openvpn\":{\"host\":\"busan1.nodes.example\",\"port\":443,\"tlsName\":\"busan1.nodes.example\"}},\"online\":false}";

        private static string Directory(long revision, long generated, string refresh = "30", params string[] servers)
        {
            // The refresh interval goes in as raw JSON text, so a test can put any token there;
            // maxCacheAgeSeconds stays fixed at 300.
            return "{\"schemaVersion\":1,\"revision\":" + revision + ",\"generatedAt\":" + generated + ",\"refreshAfterSeconds\":" + refresh + ",\"maxCacheAgeSeconds\":300,\"servers\":[" + string.Join(",", servers) + "]}";
        }

        [Fact]
        public void DirectoryDecoder_keeps_online_nodes_and_rejects_bad_documents_without_touching_the_state()
        {
            var state = new DirectoryState(true);
            DirectoryDecoder.Accept(state, Directory(2, 100, "30", Seoul, Busan), 0);
            // Revision 2 is accepted at time 0, and Visible keeps only the online node, so Busan
            // drops out.
            DirectoryState.Node node = state.Visible(0).Single();
            Assert.Equal("kr-seoul-1", node.Id);
            Assert.Equal(443, node.OvEndpoint.Port);
            // Each refused document differs from the accepted one in one way: another refresh
            // interval under the same revision, a second node with the same id, an IPv4 literal as
            // the host, an unknown field, an older revision, or a renamed node under the same
            // revision.
            string[] refused =
            {
                Directory(2, 100, "60", Seoul),
                Directory(2, 100, "30", Seoul, Seoul.Replace("서울", "서울2")),
                Directory(2, 100, "30", Seoul.Replace("seoul1.nodes.example\",\"port", "203.0.113.10\",\"port")),
                Directory(2, 100, "30", Seoul.Replace("\"online\":true", "\"online\":true,\"extra\":1")),
                Directory(1, 100, "30", Seoul),
                Directory(2, 100, "30", Seoul.Replace("서울 #01", "서울 #09")),
            };
            foreach (string json in refused)
                Assert.Throws<ArgumentException>(() => DirectoryDecoder.Accept(state, json, 5));
            // After all the refusals the state must still hold the revision-2 document, so a
            // rejected document leaves nothing behind.
            Assert.Equal("서울 #01", state.Visible(5).Single().Name);
        }

        private static string Pem(string label)
        {
            // InsertLineBreaks splits the 128 base64 characters of 96 bytes after 76 with CRLF;
            // dropping the CR leaves LF line ends, as in the ApiServer's key.
            return "-----BEGIN " + label + "-----\n" + Convert.ToBase64String(new byte[96], Base64FormattingOptions.InsertLineBreaks).Replace("\r", "") + "\n-----END " + label + "-----\n";
        }

        /// <summary>
        /// A tcp-connect reply in the ApiServer's shape; each optional argument changes a single
        /// field, so a test can make the reply disagree in just that field.
        /// </summary>
        private static string Material(string ticket, string session, string host = "seoul1.nodes.example", int valid = 60, string keyLabel = "OpenVPN tls-crypt-v2 client key")
        {
            var json = new System.Web.Script.Serialization.JavaScriptSerializer();
            return json.Serialize(new Dictionary<string, object>
            {
                { "serverId", "kr-seoul-1" }, { "transport", "openvpn-tcp" }, { "validForSeconds", valid }, { "ticket", ticket }, { "sessionName", session },
                { "connection", new Dictionary<string, object> { { "serverId", "kr-seoul-1" }, { "transport", "openvpn-tcp" }, { "host", host }, { "port", 443 },
                    { "tlsServerName", "seoul1.nodes.example" }, { "ca", Pem("CERTIFICATE") }, { "tlsCryptV2", Pem(keyLabel) } } }
            });
        }

        [Fact]
        public void TcpConnectClient_builds_the_profile_from_the_directory_and_refuses_a_reply_that_disagrees()
        {
            var node = new DirectoryState.Node("kr-seoul-1", "서울 #01", new DirectoryEndpoint("openvpn", "seoul1.nodes.example", 443, "seoul1.nodes.example"), null);
            // 43 characters is what the ApiServer makes from 32 random bytes: 44 base64
            // characters, one trailing = removed by TrimEnd.
            string ticket = new string('A', 42) + "Q";
            string session;
            using (var sha = SHA256.Create())
                session = "f1tcp-" + BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(ticket))).Replace("-", "").ToLowerInvariant().Substring(0, 32);
            TcpConnectMaterial material = TcpConnectClient.Parse(Material(ticket, session), node);
            Assert.Equal(session, material.SessionName);
            Assert.Contains("remote seoul1.nodes.example 443\n", material.Profile);
            Assert.Contains("verify-x509-name seoul1.nodes.example name\n", material.Profile);
            // Refused replies: a host other than the directory node's, a session name not derived
            // from the ticket, a validity of 91 seconds where the ApiServer sends 60, and a key
            // block with another label.
            Assert.Throws<InvalidDataException>(() => TcpConnectClient.Parse(Material(ticket, session, host: "seoul2.nodes.example"), node));
            Assert.Throws<InvalidDataException>(() => TcpConnectClient.Parse(Material(ticket, "f1tcp-" + new string('0', 32)), node));
            Assert.Throws<InvalidDataException>(() => TcpConnectClient.Parse(Material(ticket, session, valid: 91), node));
            Assert.Throws<InvalidDataException>(() => TcpConnectClient.Parse(Material(ticket, session, keyLabel: "PRIVATE KEY"), node));
        }

        [Fact]
        public void SavedLoginStore_round_trips_a_login_and_reads_anything_else_as_none()
        {
            string folder = Path.Combine(Path.GetTempPath(), "weltalio-login-" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "login.dat");
            SavedLoginStore.Save(path, "ann", "pw\nwith a line break");
            string account, secret;
            Assert.True(SavedLoginStore.TryLoad(path, out account, out secret));
            Assert.Equal("ann", account);
            Assert.Equal("pw\nwith a line break", secret);
            // A line break in the account name is refused, though the secret above keeps one.
            Assert.Throws<ArgumentException>(() => SavedLoginStore.Save(path, "a\nb", "pw"));
            // Unreadable bytes and a missing file both load as no login, and a failed load sets
            // account to null.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            Assert.False(SavedLoginStore.TryLoad(path, out account, out secret));
            Assert.Null(account);
            Assert.False(SavedLoginStore.TryLoad(Path.Combine(folder, "missing"), out account, out secret));
        }

        [Fact]
        public async Task InternetNoticePolicy_notifies_once_for_a_missing_link()
        {
            var policy = new InternetNoticePolicy();
            // An unknown state (null) does not notify, the first false does, and a repeated false
            // does not.
            Assert.False(policy.Observe(null, 0));
            Assert.True(policy.Observe(false, 1));
            Assert.False(policy.Observe(false, 2));
            var polls = new InternetNoticePolicy();
            // A check that never reports true before the token fires gives None, the first true
            // gives Show, and a later poll on the same policy that sees true again gives None, so
            // one policy shows the notice once.
            Assert.Equal(InternetNoticePolicy.None, await polls.PollAsync(() => false, 10, new CancellationTokenSource(200).Token));
            Assert.Equal(InternetNoticePolicy.Show, await polls.PollAsync(() => true, 10, new CancellationTokenSource(100).Token));
            Assert.Equal(InternetNoticePolicy.None, await polls.PollAsync(() => true, 10, new CancellationTokenSource(100).Token));
        }

        [Fact]
        public void PcAllocationDeadline_accepts_only_a_reply_that_fits_the_request()
        {
            var visible = new HashSet<string> { "a", "b", "c" };
            var attempted = new HashSet<string> { "c" };
            // Visible a, b and c with c already tried: the first candidate is returned, and an
            // empty list with wait set gives null.
            Assert.Equal("a", PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "a", "b" }, false, visible, attempted));
            Assert.Null(PcAllocationDeadline.ValidateSelection("r1", "r1", new string[0], true, visible, attempted));
            // Each refused reply breaks one rule: another request id, wait set beside candidates,
            // five candidates after one try (the ApiServer caps the list at 5 − 1 = 4), a node not
            // visible, a node already tried, or a duplicate.
            var refused = new Func<string>[]
            {
                () => PcAllocationDeadline.ValidateSelection("r1", "r2", new[] { "a" }, false, visible, attempted),
                () => PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "a" }, true, visible, attempted),
                () => PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "a", "b", "x", "y", "z" }, false, visible, attempted),
                () => PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "x" }, false, visible, attempted),
                () => PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "c" }, false, visible, attempted),
                () => PcAllocationDeadline.ValidateSelection("r1", "r1", new[] { "a", "a" }, false, visible, attempted),
            };
            foreach (var reply in refused) Assert.Throws<PcAllocationDeadline.Unavailable>(() => reply());
            // With a tried, b is the only choice left; with five tries made, null comes back even
            // though a, b and c remain visible.
            Assert.Equal("b", PcAllocationDeadline.SelectCachedRandom(new HashSet<string> { "a", "b" }, new HashSet<string> { "a" }));
            Assert.Null(PcAllocationDeadline.SelectCachedRandom(visible, new HashSet<string> { "1", "2", "3", "4", "5" }));
        }

        [Fact]
        public async Task PcAllocationDeadline_falls_back_only_when_the_service_is_unavailable_or_late()
        {
            Func<bool> current = () => true;
            // A service that throws Unavailable, or one that never answers, yields the fallback's
            // value.
            Assert.Equal("random", await PcAllocationDeadline.SelectForTestAsync(token => { throw new PcAllocationDeadline.Unavailable(); }, () => "random", current, CancellationToken.None, 500));
            Assert.Equal("random", await PcAllocationDeadline.SelectForTestAsync(async token => { await Task.Delay(Timeout.Infinite, token); return "late"; }, () => "random", current, CancellationToken.None, 50));
            var gate = new PcAllocationDeadline.ResponseGate();
            // Once the gate has observed 500, AllowsFallback keeps the fallback out, so the late
            // service ends in UnauthorizedAccessException; a service that throws that exception
            // itself is never replaced either.
            gate.Observe(500);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PcAllocationDeadline.SelectForTestAsync(async token => { await Task.Delay(Timeout.Infinite, token); return "late"; }, () => "random", current, CancellationToken.None, 50, gate.AllowsFallback));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => PcAllocationDeadline.SelectForTestAsync(token => { throw new UnauthorizedAccessException(); }, () => "random", current, CancellationToken.None, 500));
        }

        [Fact]
        public async Task PcHandoverPendingBudget_waits_out_a_pending_reply_and_gives_up_before_its_deadline()
        {
            long now = 1000;
            var waits = new List<int>();
            bool pending = false;
            // A fake clock that starts at 1000 ms: each wait is recorded and moves the clock
            // forward by its length, so no real time passes.
            var budget = new PcHandoverPendingBudget(() => now, (ms, token) => { waits.Add(ms); now += ms; return Task.CompletedTask; }, () => pending = true);
            int calls = 0;
            string chosen = await budget.SelectAsync((timeout, fallback) =>
            {
                if (++calls == 1) throw new PcAllocationTransport.PreviousConnectionPending(4000);
                return Task.FromResult("kr-seoul-1");
            }, 2000, () => "random", () => true, CancellationToken.None);
            // The first call answers pending with a 4000 ms hint, the budget waits that long once,
            // and the second call's node comes back; the pending callback has run, and Stopped
            // reads 1000, the clock's value at the start.
            Assert.Equal("kr-seoul-1", chosen);
            Assert.True(pending);
            Assert.Equal(1000L, budget.Stopped);
            Assert.Equal(new[] { 4000 }, waits);
            var stuck = new PcHandoverPendingBudget(() => now, (ms, token) => { now += ms; return Task.CompletedTask; });
            long started = now;
            await Assert.ThrowsAsync<PcAllocationTransport.PreviousConnectionPending>(() => stuck.SelectAsync((timeout, fallback) => { throw new PcAllocationTransport.PreviousConnectionPending(); }, 2000, () => null, () => true, CancellationToken.None));
            // A service that stays pending with no hint makes the budget throw
            // PreviousConnectionPending after 70 to 84 seconds of fake time.
            Assert.InRange(now - started, 70000, 84000);
        }

        [Fact]
        public async Task ConnectionAttemptBudget_cleans_up_after_its_deadline_and_lets_a_user_cancel_through()
        {
            int cleanups = 0;
            Func<CancellationToken, Task<bool>> slow = async token => { await Task.Delay(Timeout.Infinite, token); return true; };
            // When the 50 ms budget runs out first, RunAsync returns false and runs the cleanup
            // once.
            Assert.False(await ConnectionAttemptBudget.RunAsync(slow, () => { cleanups++; return Task.CompletedTask; }, CancellationToken.None, 50));
            Assert.Equal(1, cleanups);
            var user = new CancellationTokenSource(50);
            // A cancel from the caller's token inside the 5000 ms budget surfaces as
            // OperationCanceledException and runs no further cleanup.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ConnectionAttemptBudget.RunAsync(slow, () => { cleanups++; return Task.CompletedTask; }, user.Token, 5000));
            Assert.Equal(1, cleanups);
        }

        [Fact]
        public async Task TransportFallback_moves_past_a_failed_node_but_stops_at_a_refusal()
        {
            var tried = new List<string>();
            // The fake connect fails node a with the connection error, refuses node x with
            // UnauthorizedAccessException, succeeds on any other node and records each node it
            // tries.
            Func<string, int, CancellationToken, Task<bool>> connect = (node, protocol, token) =>
            {
                tried.Add(node);
                if (node == "a") throw new InvalidOperationException("TCP 서버에 연결하지 못했습니다.");
                if (node == "x") throw new UnauthorizedAccessException();
                return Task.FromResult(true);
            };
            // After a fails, b is tried and succeeds, and the call returns 0; a refusal on x stops
            // at once, so b is never tried.
            Assert.Equal(0, await TransportFallback.ConnectNodeFirstAsync(new[] { "a", "b" }, 0, connect, () => Task.CompletedTask, CancellationToken.None));
            Assert.Equal(new[] { "a", "b" }, tried);
            tried.Clear();
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => TransportFallback.ConnectNodeFirstAsync(new[] { "x", "b" }, 0, connect, () => Task.CompletedTask, CancellationToken.None));
            Assert.Equal(new[] { "x" }, tried);
            tried.Clear();
            // An AuthenticationException from the first TCP node also ends the round after that
            // node.
            await Assert.ThrowsAsync<System.Security.Authentication.AuthenticationException>(() => TransportFallback.ConnectTcpAsync(new[] { "seoul-01", "seoul-02" }, "seoul-01",
                (node, token) => { tried.Add(node); throw new System.Security.Authentication.AuthenticationException(); }, () => Task.CompletedTask, CancellationToken.None));
            Assert.Equal(new[] { "seoul-01" }, tried);
        }

        [Fact]
        public void UpdateNoticePolicy_offers_only_a_newer_well_formed_version()
        {
            // 3.10.0 counts as newer than 3.9.9, so the parts compare as numbers, not text; an
            // equal version, a disabled offer and a part with a leading zero all give null.
            Assert.Equal("3.10.0", UpdateNoticePolicy.NewVersion("{\"schema\":1,\"enabled\":true,\"pc\":\"3.10.0\"}", "3.9.9"));
            Assert.Null(UpdateNoticePolicy.NewVersion("{\"schema\":1,\"enabled\":true,\"pc\":\"3.0.0\"}", "3.0.0"));
            Assert.Null(UpdateNoticePolicy.NewVersion("{\"schema\":1,\"enabled\":false,\"pc\":\"4.0.0\"}", "3.0.0"));
            Assert.Null(UpdateNoticePolicy.NewVersion("{\"schema\":1,\"enabled\":true,\"pc\":\"04.0.0\"}", "3.0.0"));
        }

        [Fact]
        public void ExpiryNotice_speaks_for_the_last_three_days_and_after_the_end()
        {
            // Three days left and zero both give a message; four days gives none.
            Assert.Equal("이용 가능일 3일 남음", ExpiryNotice.Message(3));
            Assert.Equal("이용권이 만료되었습니다", ExpiryNotice.Message(0));
            Assert.Null(ExpiryNotice.Message(4));
        }

        [Fact]
        public void NoticeFeed_reads_a_page_and_refuses_any_other_shape()
        {
            NoticeFeed.Page page = NoticeFeed.Parse("{\"items\":[{\"id\":\"n1\",\"title\":\"t\",\"date\":\"2026-12-01\",\"content\":\"c\"}],\"hasMore\":false}");
            Assert.Equal("n1", page.Items.Single().Id);
            Assert.False(page.HasMore);
            string item = "{\"id\":\"n\",\"title\":\"t\",\"date\":\"d\",\"content\":\"c\"}";
            // Refused pages: a numeric id, 21 items where the ApiServer sends at most 20 a page, a
            // string for hasMore, and an unknown field.
            foreach (string json in new[]
            {
                "{\"items\":[{\"id\":1,\"title\":\"t\",\"date\":\"d\",\"content\":\"c\"}],\"hasMore\":false}",
                "{\"items\":[" + string.Join(",", Enumerable.Repeat(item, 21)) + "],\"hasMore\":true}",
                "{\"items\":[],\"hasMore\":\"no\"}",
                "{\"items\":[],\"hasMore\":false,\"more\":1}",
            })
                Assert.Throws<InvalidDataException>(() => NoticeFeed.Parse(json));
        }

        [Fact]
        public async Task PhysicalNetworkPath_holds_after_a_loss_and_waits_for_link_and_service()
        {
            // No loss time gives 0; a loss at 1000 seen at 5000 leaves 6000; at 60000 nothing is
            // left.
            Assert.Equal(0, PhysicalNetworkPath.ReceiptHoldRemaining(null, 5000));
            Assert.Equal(6000, PhysicalNetworkPath.ReceiptHoldRemaining(1000, 5000));
            Assert.Equal(0, PhysicalNetworkPath.ReceiptHoldRemaining(1000, 60000));
            var links = new Queue<string>(new[] { "", "eth0", "eth0" });
            int checks = 0, pauses = 0;
            // The link source yields an empty name, then eth0 twice, and the service check answers
            // unavailable once and then ready; exactly two checks and two pauses must follow.
            await PhysicalNetworkPath.WaitForRecoveryAsync(() => links.Dequeue(),
                token => Task.FromResult(++checks == 1 ? StartupNetworkResult.ServiceUnavailable : StartupNetworkResult.Ready),
                (ms, token) => { pauses++; return Task.CompletedTask; }, CancellationToken.None, null);
            Assert.Equal(2, checks);
            Assert.Equal(2, pauses);
        }

        [Fact]
        public void TcpEndHistory_reports_an_ended_session_only_for_its_own_registration()
        {
            var history = new TcpEndHistory();
            // Registration 7 runs session f1tcp-1 and no end is reported while it runs; after
            // Stopped(false) the end is reported for 7 but not for 8, and a new session stopped
            // with true reports none.
            history.Established(7, "kr-seoul-1", "f1tcp-1");
            Assert.Null(history.GetEnded(7));
            history.Stopped(false);
            Assert.Equal("f1tcp-1", history.GetEnded(7).SessionName);
            Assert.Null(history.GetEnded(8));
            history.Established(7, "kr-seoul-1", "f1tcp-2");
            history.Stopped(true);
            Assert.Null(history.GetEnded(7));
        }
    }
}
