/*
 * These tests drive the real sign-in form through App and Ui, marshalling control lookups and
 * clicks onto the UI thread and waiting on form state. They check several things: signing in with
 * the Enter key, rejecting bad input, keeping or dropping the saved login across restarts,
 * clearing a full device list, being signed out after a revoked registration, and logging out.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EllaVan.Tests
{
    public class SignInTests
    {
        [Fact]
        public void Enter_in_the_password_box_signs_in_and_loads_the_dashboard()
        {
            using (var app = new App())
            {
                app.Type(App.Tester, App.TesterPassword);
                Ui.Run(() =>
                {
                    TextBox box = Ui.Find<TextBox>(app.Form, t => t.AccessibleName == "비밀번호");
                    // OnKeyDown is protected on Control, so reflection raises a Return key press
                    // the way a user would. It runs inside Ui.Run to stay on the UI thread.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
                });
                Ui.Until(() => app.OnDashboard && app.Text("connectionHeader") == "연결 대기");
                Ui.Until(() => app.Text("memberCaption").StartsWith("사용 가능일  "));
                // The day count comes from today's date, so the expected caption shifts daily. For
                // example, with thirty days left it reads "사용 가능일  30일" followed by the expiry
                // line.
                Assert.Equal("사용 가능일  " + (new DateTime(2027, 12, 31) - DateTime.Today).Days + "일\n만료일  2027-12-31", app.Text("memberCaption"));
                // Headers records every connection header shown, so this checks that the
                // server-list loading state came before the waiting state.
                Assert.True(app.Headers.IndexOf("서버목록 불러오는중") < app.Headers.IndexOf("연결 대기"));
                Assert.Equal(App.Tester, app.Get<string>("loggedInId"));
            }
        }

        [Fact]
        public void Empty_fields_and_a_wrong_password_stay_on_the_login_page()
        {
            using (var app = new App())
            {
                app.Type(App.Tester, "");
                app.Click("로그인");
                Assert.Equal("아이디와 비밀번호를 입력해 주세요.", Ui.WaitMessage());
                app.Type(App.Tester, "wrong-password");
                app.Click("로그인");
                Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", Ui.WaitMessage());
                Ui.Until(() => !app.Get<bool>("loginOperationBusy"));
                Assert.True(app.OnLogin);
                // A rejected login leaves registrationId at zero, so no device was registered.
                Assert.Equal(0L, app.Get<long>("registrationId"));
            }
        }

        [Fact]
        public void A_checked_box_keeps_the_login_for_the_next_start_and_an_unchecked_one_drops_it()
        {
            // A fresh folder per run keeps saved logins from other runs out. Sharing it between
            // the three App instances simulates restarting the program.
            var folder = Path.Combine(Path.GetTempPath(), "weltalio-test-" + Guid.NewGuid().ToString("N"));
            using (var app = new App(folder)) app.SignIn();
            using (var app = new App(folder))
            {
                Assert.Equal(App.Tester, Ui.Run(() => Ui.Find<TextBox>(app.Form, t => t.AccessibleName == "아이디").Text));
                Assert.Equal(App.TesterPassword, Ui.Run(() => Ui.Find<TextBox>(app.Form, t => t.AccessibleName == "비밀번호").Text));
                // Unchecking remember before this login is what makes the third start show an
                // empty ID box.
                Ui.Run(() => app.Get<CheckBox>("remember").Checked = false);
                app.Click("로그인");
                Ui.Until(() => app.OnDashboard);
            }
            using (var app = new App(folder))
                Assert.Equal("", Ui.Run(() => Ui.Find<TextBox>(app.Form, t => t.AccessibleName == "아이디").Text));
        }

        [Fact]
        public void A_full_device_list_is_offered_for_removal_and_the_next_login_succeeds()
        {
            using (var app = new App())
            {
                string listed = null;
                // Returning false leaves any other dialog alone. For the device manager, the
                // handler records the count label, then presses remove-all, which raises the
                // confirmation checked below.
                Ui.Dialog = form =>
                {
                    if (form.Text != "등록기기 관리") return false;
                    listed = Ui.Find<Label>(form, l => l.Text.StartsWith("등록된 기기")).Text;
                    Ui.Find<Button>(form, b => b.Text == "전체 삭제").PerformClick();
                    return true;
                };
                app.Type("full", "weltalio-demo");
                app.Click("로그인");
                Assert.Equal("1개 기기의 등록을 삭제하시겠습니까?\n해당 기기의 VPN 연결도 종료됩니다.", Ui.WaitMessage());
                Ui.Until(() => !app.Get<bool>("loginOperationBusy"));
                Assert.Equal("등록된 기기  1대", listed);
                Assert.True(app.OnLogin);
                app.Click("로그인");
                Ui.Until(() => app.OnDashboard);
            }
        }

        [Fact]
        public void A_revoked_registration_signs_the_program_out()
        {
            using (var app = new App())
            {
                app.SignIn();
                // Revoking this app's own registrationId on the server side causes the next
                // session check to fail. Item1 holds the HTTP status.
                var revoked = App.Post("https://api.service.example/device-revoke-selected", new
                {
                    account = App.Tester, secret = App.TesterPassword, deviceId = "another-device-0001",
                    registrationId = app.Get<long>("registrationId"), confirm = true
                });
                Assert.Equal(200, revoked.Item1);
                // What the ten-second device session timer runs.
                app.Call("CheckDeviceSessionAsync");
                Assert.Equal("기기 관리 또는 이용 권한 변경으로 로그아웃되었습니다. 다시 사용하려면 로그인해 주세요.", Ui.WaitMessage());
                Assert.True(app.OnLogin);
                Assert.Null(app.Get<string>("loggedInId"));
            }
        }

        [Fact]
        public void Logout_returns_to_the_login_page_and_a_later_login_works()
        {
            using (var app = new App())
            {
                app.SignIn();
                app.Click("내 계정");
                app.Click("로그아웃");
                Ui.Until(() => app.OnLogin);
                // Logout must clear directoryCancel, leaving no directory operation pending when
                // the next sign-in starts.
                Assert.Null(app.Get<object>("directoryCancel"));
                Assert.Equal("", Ui.Run(() => Ui.Find<TextBox>(app.Form, t => t.AccessibleName == "비밀번호").Text));
                app.SignIn();
            }
        }
    }
}
