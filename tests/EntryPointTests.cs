/*
 * Runs the built program under mono with each command-line switch and checks its exit code, output
 * and files: the UI render writes its pages and check file, and the TCP package step installs once
 * and then reuses that build. A last test runs the TCP engine in process and requires that it fail
 * twice the same way without blocking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EllaVan.Tests
{
    /// <summary>The program's command-line entry points, run as their own processes.</summary>
    public class EntryPointTests
    {
        /// <summary>
        /// The assembly that holds MainForm is the program, so its path is what mono is given to
        /// run.
        /// </summary>
        private static readonly string Program = typeof(MainForm).Assembly.Location;

        private static Tuple<int, string, string> Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Program + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Set by the UI tests for the TCP worker; it would run the program twice over here.
            start.EnvironmentVariables.Remove("MONO_ENV_OPTIONS");
            using (Process process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to its
                // end, so a full pipe cannot stall the child; the child gets three minutes to
                // exit.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(180000));
                return Tuple.Create(process.ExitCode, output.Trim(), error.Result.Trim());
            }
        }

        /// <summary>
        /// A fresh name under the temp path for each test; the folder itself is not created here.
        /// </summary>
        private static string Folder() { return Path.Combine(Path.GetTempPath(), "weltalio-entry-" + Guid.NewGuid().ToString("N")); }

        [Fact]
        public void Render_ui_writes_every_page_and_passes_its_checks()
        {
            string folder = Folder();
            // Exit code 0 is not enough: the check file must begin with the PASS line and every
            // named page must be a non-empty PNG.
            Assert.Equal(0, Run("--render-ui", folder).Item1);
            Assert.StartsWith("NATIVE_UI_PAGES_LEGACY_50_CYCLES_NAMES_FOOTER_DPI=PASS", File.ReadAllText(Path.Combine(folder, "checks.txt")));
            foreach (string page in new[] { "login", "home", "tcp-selected", "connecting-preview", "server-selection", "server-selection-changed", "page-0", "page-4", "connected-preview", "dpi150-preview" })
                Assert.True(new FileInfo(Path.Combine(folder, page + ".png")).Length > 0, page);
        }

        [Fact]
        public void Tcp_package_test_installs_once_reuses_the_verified_build_and_reports_a_bad_folder()
        {
            string folder = Folder();
            var first = Run("--tcp-package-test", folder);
            Assert.Equal(0, first.Item1);
            // The run prints the path of the installed program, which must sit in a build- folder
            // under the given one.
            Assert.Equal("WELTALIO.exe", Path.GetFileName(first.Item2));
            Assert.StartsWith(Path.Combine(folder, "build-"), first.Item2);
            Assert.Equal("Stand-in file for the Windows TCP engine package: libf1vpn_tcp.dll, the native OpenVPN-based TCP tunnel engine (Windows DLL).",
                File.ReadAllLines(Path.Combine(Path.GetDirectoryName(first.Item2), "libf1vpn_tcp.dll"))[0]);
            var second = Run("--tcp-package-test", folder);
            // A second run into the same folder must print the same path and leave one build
            // folder, so the verified build is reused rather than installed again.
            Assert.Equal(Tuple.Create(0, first.Item2), Tuple.Create(second.Item1, second.Item2));
            Assert.Single(Directory.GetDirectories(folder));
            string file = Path.Combine(folder, "not-a-folder");
            File.WriteAllText(file, "");
            // A path that names a file rather than a folder must give a non-zero exit and text on
            // standard error.
            var bad = Run("--tcp-package-test", file);
            Assert.NotEqual(0, bad.Item1);
            Assert.NotEqual("", bad.Item3);
        }

        [Fact]
        public async Task The_tcp_worker_answers_the_engine_and_ends_cleanly_when_the_native_engine_is_missing()
        {
            Ui.TakeMessages();
            var engine = new TcpEngine();
            // The same engine is tried twice, and each try must fail with the same message;
            // afterwards the engine must count as ended.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.ConnectAsync("client\n", "f1tcp-" + new string('0', 32), new string('A', 43), CancellationToken.None));
                // A worker that did not end cleanly would leave the engine blocked on the second try.
                Assert.Equal("TCP 서버에 연결하지 못했습니다.", error.Message);
            }
            Assert.True(engine.HasEnded);
        }
    }
}
