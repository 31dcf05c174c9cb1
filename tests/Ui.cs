using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// Every form lives on the one UI thread below, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EllaVan.Tests
{
    /// <summary>
    /// One STA thread with a message loop for all forms of the test run. Message boxes are read and
    /// answered Yes/OK; other modal dialogs go to Dialog.
    /// </summary>
    internal static class Ui
    {
        private static Control invoker;
        private static readonly List<string> messages = new List<string>();
        private static readonly HashSet<Form> handled = new HashSet<Form>();
        internal static Func<Form, bool> Dialog;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control made = null;
            // The thread touches no static of this class before the constructor has returned.
            var thread = new Thread(() =>
            {
                // The first control of the process makes the posting control of Mono's
                // synchronization context, so await continuations come back to this thread.
                made = new Control();
                made.CreateControl();
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += delegate { Answer(); };
                answer.Start();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The thread ends without a word if the X display refuses it.
            if (!ready.Wait(TimeSpan.FromSeconds(60))) throw new InvalidOperationException("The UI thread did not start on DISPLAY " + Environment.GetEnvironmentVariable("DISPLAY"));
            invoker = made;
            // Child processes of this mono run WELTALIO.exe, so the TCP worker re-entry is the
            // program's own.
            Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", typeof(MainForm).Assembly.Location);
        }

        internal static T Run<T>(Func<T> body) { return invoker.InvokeRequired ? (T)invoker.Invoke(body) : body(); }
        internal static void Run(Action body) { Run(() => { body(); return true; }); }

        internal static void Until(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!Run(condition))
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Condition not reached in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        /// <summary>The message box texts shown since the last call.</summary>
        internal static string[] TakeMessages()
        {
            lock (messages) { var all = messages.ToArray(); messages.Clear(); return all; }
        }

        internal static string WaitMessage(int seconds = 30)
        {
            string[] seen = null;
            Until(() => (seen = TakeMessages()).Length > 0, seconds);
            return seen[0];
        }

        private static void Answer()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!open.Visible || !handled.Add(open)) continue;
                FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null)
                {
                    lock (messages) messages.Add((string)text.GetValue(open));
                    open.DialogResult = DialogResult.Yes;
                }
                // Posted, so a dialog's own modal message box does not open inside this tick.
                else open.BeginInvoke((Action)(() => { if (Dialog == null || !Dialog(open)) handled.Remove(open); }));
            }
        }

        internal static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T typed && match(typed)) return typed;
                T inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        internal static void Click(Control root, string text)
        {
            Run(() => Find<Button>(root, b => b.Text == text && b.Visible).PerformClick());
        }
    }

    /// <summary>
    /// A MainForm with its own login directory, shown on the UI thread and closed on Dispose.
    /// </summary>
    internal sealed class App : IDisposable
    {
        internal const string Tester = "tester", TesterPassword = "weltalio-test";
        internal readonly string Folder;
        internal readonly MainForm Form;
        /// <summary>Every text the dashboard header showed, in order.</summary>
        internal readonly List<string> Headers = new List<string>();

        internal App(string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "weltalio-test-" + Guid.NewGuid().ToString("N"));
            Ui.TakeMessages();
            Form = Ui.Run(() => { var form = new MainForm(Folder); form.Show(); return form; });
            Ui.Run(() => { Label header = Get<Label>("connectionHeader"); header.TextChanged += delegate { Headers.Add(header.Text); }; });
        }

        /// <summary>A POST to the service as another client would send it: status and body.</summary>
        internal static Tuple<int, string> Post(string url, object body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }

        internal T Get<T>(string name)
        {
            const BindingFlags member = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = typeof(MainForm).GetField(name, member);
            return Ui.Run(() => (T)(field != null ? field.GetValue(Form) : typeof(MainForm).GetProperty(name, member).GetValue(Form)));
        }

        internal void Set(string name, object value)
        {
            Ui.Run(() => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value));
        }

        /// <summary>Starts a private method on the UI thread; an async one keeps running there.</summary>
        internal object Call(string name, params object[] args)
        {
            return Ui.Run(() => typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args));
        }

        internal string Text(string labelField) { return Ui.Run(() => Get<Control>(labelField).Text); }
        internal bool OnLogin { get { return Ui.Run(() => Get<Panel>("loginPage").Visible && !Get<Panel>("vpnPage").Visible); } }
        internal bool OnDashboard { get { return Ui.Run(() => Get<Panel>("vpnPage").Visible && !Get<Panel>("loginPage").Visible); } }
        internal void Click(string text) { Ui.Click(Form, text); }

        internal void Type(string user, string password)
        {
            Ui.Run(() =>
            {
                Ui.Find<TextBox>(Form, t => t.AccessibleName == "아이디").Text = user;
                Ui.Find<TextBox>(Form, t => t.AccessibleName == "비밀번호").Text = password;
            });
        }

        /// <summary>Signs in with the login button and waits for the server list.</summary>
        internal void SignIn(string user = Tester, string password = TesterPassword)
        {
            Type(user, password);
            Click("로그인");
            Ui.Until(() => OnDashboard && Text("connectionHeader") == "연결 대기");
        }

        internal void Power() { Ui.Run(() => Get<Button>("compactPower").PerformClick()); }

        public void Dispose()
        {
            Ui.Dialog = null;
            Ui.Run(() => { if (!Form.IsDisposed) Form.ExitApplication(); });
            Ui.TakeMessages();
        }
    }
}
