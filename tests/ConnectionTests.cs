/*
 * UI tests of the connect path: picking a server, a full round that ends in failure because no
 * node accepts the ticket, a round cancelled by a second press, a round held up by a previous
 * session, and an expired account kept from connecting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EllaVan.Tests
{
    public class ConnectionTests
    {
        private static string[] Cards(App app)
        {
            // Only buttons whose Tag is a string count as server cards; that tag holds the node id
            // used for the pick below.
            return Ui.Run(() => app.Get<Panel>("compactInfo").Controls.OfType<Button>().Where(b => b.Tag is string).Select(b => b.Text).ToArray());
        }

        [Fact]
        public void The_server_page_lists_online_nodes_and_a_pick_returns_home_with_it()
        {
            using (var app = new App())
            {
                app.SignIn();
                Assert.Equal("자동 선택", app.Text("serverPicker"));
                app.Click("자동 선택");
                // The offline 부산 node is not listed; the login's first server carries the tick.
                Assert.Equal(new[] { "✓  대한민국 #01  ·  통신사 미등록", "○  대한민국 #02  ·  통신사 미등록" }, Cards(app));
                // The pick goes by tag rather than by text and must return to the home panel with
                // the second node shown on the picker.
                Ui.Run(() => app.Get<Panel>("compactInfo").Controls.OfType<Button>().First(b => (string)b.Tag == "kr-seoul-2").PerformClick());
                Assert.True(Ui.Run(() => app.Get<Panel>("compactHome").Visible));
                Assert.Equal("대한민국 #02", app.Text("serverPicker"));
                app.Click("대한민국 #02");
                app.Click("원터치 자동연결");
                // Choosing the automatic option again clears the manual pick, so manualServerId is
                // null.
                Assert.Equal("자동 선택", app.Text("serverPicker"));
                Assert.Null(app.Get<string>("manualServerId"));
            }
        }

        [Fact]
        public void A_connect_runs_the_round_to_the_engine_and_ends_in_a_usable_state()
        {
            using (var app = new App())
            {
                app.SignIn();
                Ui.Until(() => app.Get<bool>("subscriptionProfileReady"));
                app.Power();
                // The service hands out tickets but no VPN node accepts them, so the round can
                // only end with this failure message.
                Assert.Equal("연결 가능한 서버를 확인하지 못했습니다. 잠시 후 다시 시도하세요.\n대한민국 #02 연결 실패", Ui.WaitMessage(60));
                Ui.Until(() => !app.Get<bool>("connectingNow"));
                // The stopped workers' exits arrive after the round; they are no ended tunnel.
                Thread.Sleep(1000);
                Assert.Equal("대한민국 #02 연결 실패", app.Text("connectionHeader"));
                Assert.Equal("다시 연결하기", app.Text("connectButton"));
                Assert.True(Ui.Run(() => app.Get<Button>("compactPower").Enabled));
                Assert.False(app.Get<bool>("tcpOwned"));
                // The service chooses among the servers the program sends as eligible.
                Assert.Equal("kr-seoul-2", PcAllocationTransport.RequestAsync(App.Tester, App.TesterPassword, (string)app.Call("DeviceId"), app.Get<long>("registrationId"),
                    "eligible-only", new HashSet<string> { "kr-seoul-2" }, new HashSet<string>(), CancellationToken.None).Result);
                app.Click("내 계정");
                app.Click("로그아웃");
                Ui.Until(() => app.OnLogin);
            }
        }

        [Fact]
        public void A_press_during_the_round_cancels_it()
        {
            using (var app = new App())
            {
                // This account holds an active TCP session, so every allocation reply says to
                // wait, with reason PREVIOUS_CONNECTION_PENDING and a 3 s retry, and the round
                // runs until the second press.
                app.SignIn("pending", "weltalio-demo");
                Ui.Until(() => app.Get<bool>("subscriptionProfileReady"));
                app.Power();
                Ui.Until(() => app.Get<bool>("connectingNow") && app.Text("connectButton") == "연결 취소");
                Thread.Sleep(1000);
                app.Power();
                Ui.Until(() => !app.Get<bool>("connectingNow"));
                // A cancel by the user ends quietly: the header returns to its idle text and no
                // message is left behind.
                Assert.Equal("연결 대기", app.Text("connectionHeader"));
                Assert.Equal("연결하기", app.Text("connectButton"));
                Assert.Empty(Ui.TakeMessages());
            }
        }

        [Fact]
        public void A_previous_session_still_held_by_the_service_ends_the_round_within_its_handover_budget()
        {
            using (var app = new App())
            {
                app.SignIn("pending", "weltalio-demo");
                Ui.Until(() => app.Get<bool>("subscriptionProfileReady"));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                app.Power();
                // Nothing ever clears the held session, so the round must stop on its own with the
                // handover message.
                Assert.Equal("이전 연결 정리를 확인 중입니다. 잠시 후 다시 시도해 주세요.", Ui.WaitMessage(150));
                // The 84 s handover budget, less the last backoff it would not sleep past.
                Assert.InRange(clock.Elapsed.TotalSeconds, 60, 90);
                Assert.True(app.Get<bool>("ConnectionAttemptInvalidated"));
                Ui.Until(() => !app.Get<bool>("connectingNow") && app.Text("connectButton") == "다시 연결하기");
                app.Click("내 계정");
                app.Click("로그아웃");
                Ui.Until(() => app.OnLogin);
            }
        }

        [Fact]
        public void An_expired_account_starts_no_connection_and_is_shown_the_payment_page()
        {
            using (var app = new App())
            {
                string notice = null;
                Ui.Dialog = form =>
                {
                    if (form.Text != "이용권 만료 안내") return false;
                    notice = form.Controls[0].Text;
                    Ui.Find<Button>(form, b => b.Text == "나중에").PerformClick();
                    return true;
                };
                app.SignIn("expired", "weltalio-demo");
                Ui.Until(() => notice != null && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "이용권 만료 안내"));
                // Declining with the later button still leaves the account expired for the press
                // that follows.
                Assert.Equal("이용권이 만료되었습니다", notice);
                // Mono disables the window's controls while a dialog is open; the 1 s tick enables them again.
                Ui.Until(() => app.Get<Button>("compactPower").Enabled);
                app.Power();
                Assert.Equal("이용권이 만료되었습니다. 이용권을 연장한 뒤 연결해 주세요.", Ui.WaitMessage());
                // A press on an expired account starts no round and moves to page 3, the same page
                // the account tab's payment button opens.
                Assert.Equal(3, app.Get<int>("compactPage"));
                Assert.False(app.Get<bool>("connectingNow"));
            }
        }
    }
}
