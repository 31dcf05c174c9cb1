/*
 * UI tests that sign in, click through the compact window and check what its info panel shows: the
 * paged notice feed, the expiry notice for an account near its end, payment prices, the update
 * check and the tray menu.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace EllaVan.Tests
{
    public class AccountTests
    {
        /// <summary>
        /// Gathers the text of every control on compactInfo and of each one's direct children, one
        /// level deep, so labels inside a card count; deeper nesting is not searched.
        /// </summary>
        private static string[] Texts(App app)
        {
            return Ui.Run(() => app.Get<Panel>("compactInfo").Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).Select(c => c.Text).ToArray());
        }

        [Fact]
        public void The_notices_tab_pages_through_the_feed_and_opens_a_notice()
        {
            using (var app = new App())
            {
                app.SignIn();
                app.Click("알림");
                Ui.Until(() => Texts(app).Contains("더 보기"));
                // With 23 notices in the feed, the first page holds 20 and more are reported: the
                // ApiServer takes 20 from offset 0 and sets hasMore because 0 + 20 < 23.
                Assert.Equal(20, app.Get<System.Collections.IList>("notices").Count);
                Assert.Equal("서비스 점검 안내 #23", Texts(app).First(t => t.Contains(" #")));
                app.Click("더 보기");
                // The second page starts at offset 20 and brings the last 3, and since 20 + 20 is
                // not below 23 the load-more control must disappear.
                Ui.Until(() => app.Get<System.Collections.IList>("notices").Count == 23 && !app.Get<bool>("noticesLoading"));
                Assert.DoesNotContain("더 보기", Texts(app));
                app.Click("앱 업데이트 안내 #1");
                // Opening a notice sets compactPage to 6, and the back control returns it to 2,
                // the notice list.
                Assert.Equal(6, app.Get<int>("compactPage"));
                Assert.Contains("PC 앱 새 버전이 준비되었습니다. 공식 사이트에서 받아 주세요.", Texts(app));
                app.Click("‹ 공지사항");
                Assert.Equal(2, app.Get<int>("compactPage"));
                // A refresh starts again from offset 0, so the list drops back to 20 and the
                // load-more control comes back.
                app.Click("새로고침");
                Ui.Until(() => !app.Get<bool>("noticesLoading") && app.Get<System.Collections.IList>("notices").Count == 20);
                Assert.Contains("더 보기", Texts(app));
            }
        }

        [Fact]
        public void An_account_near_its_end_is_told_once_and_the_account_tab_shows_it()
        {
            using (var app = new App())
            {
                int shown = 0;
                // The handler acts only on the expiry dialog, counting each one it sees and
                // pressing its payment button.
                Ui.Dialog = form =>
                {
                    if (form.Text != "이용권 만료 안내") return false;
                    Assert.Equal("이용 가능일 2일 남음", form.Controls[0].Text);
                    shown++;
                    Ui.Find<Button>(form, b => b.Text == "결제 페이지").PerformClick();
                    return true;
                };
                app.SignIn("soon", "weltalio-demo");
                // No browser opens here, so the program shows the address instead.
                Assert.Equal("브라우저에서 https://vpn-service.example/#support 을 열어 주세요.", Ui.WaitMessage());
                // A later profile refresh shows no second notice.
                Task refresh = Ui.Run(() => (Task)app.Call("RefreshCompactProfileAsync"));
                Ui.Until(() => refresh.IsCompleted);
                app.Click("내 계정");
                // The ApiServer reports remainingDays as (Expires − Today).Days, so an expiry two
                // days ahead must appear as 2 days left with that date.
                string expiry = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
                Ui.Until(() => Texts(app).Contains("사용 가능일  2일\n만료일  " + expiry));
                Assert.Contains("soon", Texts(app));
                Assert.Equal(1, shown);
                app.Click("결제·연장 안내");
                Assert.Equal(3, app.Get<int>("compactPage"));
            }
        }

        [Fact]
        public void The_payment_tab_prices_the_chosen_devices_and_term()
        {
            using (var app = new App())
            {
                app.SignIn();
                app.Click("결제");
                app.Click("3대");
                app.Click("○ 3대 · 6개월   93,000원");
                // Choosing 3 devices and then the six-month option turns its empty ring into a
                // filled dot, and the purchase address must carry devices=3 and months=6.
                Assert.Contains("● 3대 · 6개월   93,000원", Texts(app));
                Assert.Contains("480元", Texts(app));
                app.Click("구매하기");
                Assert.Equal("브라우저에서 https://vpn-service.example/?devices=3&months=6#plans 을 열어 주세요.", Ui.WaitMessage());
            }
        }

        [Fact]
        public void An_offered_version_equal_to_the_program_shows_no_prompt()
        {
            using (var app = new App())
            {
                Task check = Ui.Run(() => (Task)app.Call("CheckUpdateNoticeAsync"));
                Ui.Until(() => check.IsCompleted);
                // The offered version is the data file's appVersion; when it equals the program's
                // own version, the check must leave no message at all.
                Assert.Empty(Ui.TakeMessages());
            }
        }

        [Fact]
        public void Closing_the_window_hides_it_to_the_tray_and_the_tray_menu_opens_and_exits()
        {
            using (var app = new App())
            {
                // The menu is read before closing because it is needed once the window is hidden;
                // closing must neither show nor dispose the form, and only the exit item disposes
                // it.
                ContextMenuStrip menu = Ui.Run(() => app.Get<NotifyIcon>("trayIcon").ContextMenuStrip);
                Ui.Run(() => app.Form.Close());
                Assert.False(Ui.Run(() => app.Form.Visible || app.Form.IsDisposed));
                Ui.Run(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "열기").PerformClick());
                Assert.True(Ui.Run(() => app.Form.Visible));
                Ui.Run(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "종료").PerformClick());
                Ui.Until(() => app.Form.IsDisposed);
            }
        }
    }
}
