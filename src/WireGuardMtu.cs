/*
 * Prepares a WireGuard setup for this app: Apply rewrites a tunnel configuration so its one
 * [Interface] section carries MTU = 1280, and WireGuardReadiness checks, installs and starts the
 * WireGuard engine. Ensure shows a modal dialog whose Shown handler runs EngineAvailable off the
 * UI thread. If that check fails and the user agrees, the handler installs the embedded MSI, in
 * repair mode when WireGuard is already registered, and then runs the check again.
 * EnsureTunnelRunning is separate: it starts the tunnel service, if stopped, and waits for it to
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace EllaVan {
    internal static class WireGuardMtu {
        /// <summary>
        /// Works line by line and keeps every other line as it is, so only the [Interface] MTU
        /// changes. Example: "[Interface]\nMTU = 1420\n[Peer]\nMTU = 9" gives "[Interface]", "MTU =
        /// 1280", "[Peer]", "MTU = 9". Output lines end with AppendLine's newline, whatever ending
        /// the input used.
        /// </summary>
        internal static string Apply(string configuration) {
            if (string.IsNullOrWhiteSpace(configuration)) throw new ArgumentException("Missing VPN configuration");
            StringBuilder output = new StringBuilder();
            bool inInterface = false;
            int interfaceSections = 0;
            // After CRLF is turned into LF, a trailing newline leaves an empty last element, and
            // that element is written back as an empty line.
            foreach (string rawLine in configuration.Replace("\r\n", "\n").Split('\n')) {
                string trimmed = rawLine.Trim();
                // Any bracketed header updates inInterface, so a later [Peer] ends the interface
                // section and MTU lines after it pass through.
                if (trimmed.StartsWith("[")) {
                    inInterface = string.Equals(trimmed, "[Interface]", StringComparison.OrdinalIgnoreCase);
                    if (inInterface) {
                        interfaceSections++;
                        // Only the first [Interface] is accepted, so the inserted MTU cannot end
                        // up in two sections.
                        if (interfaceSections != 1) throw new ArgumentException("Duplicate interface section");
                        output.AppendLine(rawLine);
                        // Written right after the header, before any existing keys, so the new
                        // value comes first in the section.
                        output.AppendLine("MTU = 1280");
                        continue;
                    }
                }
                // 기존 MTU 줄을 제거하여 값이 중복되지 않도록 함
                if (!inInterface || !Regex.IsMatch(rawLine, @"^\s*MTU\s*=", RegexOptions.IgnoreCase)) {
                    output.AppendLine(rawLine);
                }
            }
            // Also rejects a configuration with no [Interface] header at all, which would
            // otherwise get no MTU.
            if (interfaceSections != 1) throw new ArgumentException("Missing interface section");
            return output.ToString();
        }
    }
}
// WireGuard VPN 엔진 점검 및 설치 기능을 제공하는 클래스
namespace EllaVan {
    internal static class WireGuardReadiness {
        /// <summary>
        /// Lowercase hex SHA-256 that the extracted MSI must match before msiexec runs.
        /// </summary>
        private const string PackageHash = "6daa5d37a9e2950dfb8c48b95ab8e562cb2bad1c785d020f38f97bea4c6a5566";
        // WireGuard 설치 폴더 경로
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");
        // WireGuard 실행 파일 및 서비스 실행 가능 여부 확인
        internal static bool EngineAvailable() {
            try {
                string cli = Path.Combine(Folder, "wg.exe"), tool = Path.Combine(Folder, "wireguard.exe");
                // Cheap file checks run first, so neither process is started when a binary is
                // missing, empty or has no file version.
                if (!File.Exists(tool) || !File.Exists(cli) || new FileInfo(tool).Length == 0 || string.IsNullOrEmpty(FileVersionInfo.GetVersionInfo(tool).FileVersion)) return false;
                ProcessStartInfo tunnelProbe = new ProcessStartInfo(tool, "/help") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(tunnelProbe)) {
                    // Both pipes are read asynchronously before waiting, so a full output buffer
                    // cannot stall the child until the 5 second timeout.
                    Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(5000)) { try { p.Kill(); } catch {} return false; }
                    // The help probe passes only when it exits with code 1 and its combined output
                    // mentions /installtunnelservice.
                    if (p.ExitCode != 1 || (o.GetAwaiter().GetResult() + e.GetAwaiter().GetResult()).IndexOf("/installtunnelservice", StringComparison.Ordinal) < 0) return false;
                }
                ProcessStartInfo cliProbe = new ProcessStartInfo(cli, "--version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(cliProbe)) {
                    // Standard error is drained but ignored; only standard output is searched for
                    // "wireguard".
                    Task<string> o = p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(5000)) { try { p.Kill(); } catch {} return false; }
                    return p.ExitCode == 0 && o.GetAwaiter().GetResult().IndexOf("wireguard", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch { return false; }
        }
        // 설치 또는 복원이 필요할 때 사용자 확인 후 설치 진행
        internal static bool Ensure() {
            if (!Environment.Is64BitOperatingSystem) { MessageBox.Show("64비트 Windows가 필요합니다.", "WELTALIO"); return false; }
            // With ControlBox off, the user cannot close the dialog, so it closes only when the
            // Shown handler sets DialogResult.
            using (Form dialog = new Form { Text = "WELTALIO · VPN 엔진 점검", ClientSize = new System.Drawing.Size(480, 160), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false })
            using (Label status = new Label { Dock = DockStyle.Fill, Padding = new Padding(22), Text = "WireGuard 설치 및 실행 가능 여부를 확인하고 있습니다...", Font = new System.Drawing.Font("Segoe UI", 11) }) {
                dialog.Controls.Add(status);
                // Every path through this async handler sets DialogResult, which closes the modal
                // ShowDialog below and decides what Ensure returns.
                dialog.Shown += async delegate {
                    try {
                        // 설치 상태 확인
                        if (await Task.Run(EngineAvailable)) { dialog.DialogResult = DialogResult.OK; return; }
                        // 설치 필요 시 사용자 확인 요청
                        string reason = Directory.Exists(Folder) ? "WireGuard 구성 파일이 없거나 실행 점검에 실패했습니다. 복구 설치를 진행할까요?" : "WireGuard가 설치되어 있지 않습니다. VPN 연결에 필요한 엔진을 설치할까요?";
                        if (MessageBox.Show(dialog, reason + "\n\n다른 WireGuard VPN을 사용 중이면 먼저 연결을 종료해 주세요.", "WELTALIO", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) { dialog.DialogResult = DialogResult.Cancel; return; }
                        status.Text = "WireGuard 설치/복구 중입니다. 최대 2분 정도 걸릴 수 있습니다.\n완료 전에는 VPN 연결을 시작하지 않습니다.";
                        // 내장된 MSI 설치 파일 실행
                        int result = await Task.Run(delegate { return Install(IsRegistered()); });
                        // 3010 is the Windows Installer code for a finished install that needs a
                        // restart, so the caller gets false and does not connect yet.
                        if (result == 3010) { MessageBox.Show(dialog, "설치/복구가 완료됐습니다. Windows를 재시작한 뒤 F1VPN을 실행해 주세요.", "WELTALIO"); dialog.DialogResult = DialogResult.Cancel; return; }
                        // 설치 실패 시 오류 코드 표시
                        if (result != 0) throw new InvalidOperationException(InstallerMessage(result));
                        // The same probe runs again, so a zero exit code alone does not count as
                        // success.
                        if (!await Task.Run(EngineAvailable)) throw new InvalidOperationException("설치 후에도 엔진 실행 점검에 실패했습니다. 백신 차단 기록 또는 Windows 설치 상태를 확인해 주세요.");
                        MessageBox.Show(dialog, "WireGuard 설치/복구가 완료됐습니다. 연결할 때 F1VPN이 VPN 서비스를 자동으로 시작합니다.", "WELTALIO");
                        dialog.DialogResult = DialogResult.OK;
                    } catch (Exception error) { MessageBox.Show(dialog, error.Message, "WELTALIO 엔진 점검 오류"); dialog.DialogResult = DialogResult.Cancel; }
                };
                return dialog.ShowDialog() == DialogResult.OK;
            }
        }
        // WireGuard 설치 프로그램 종료 코드를 사용자에게 표시할 메시지로 변환
        internal static string InstallerMessage(int code) { return code == 1618 ? "다른 Windows 설치가 진행 중입니다. 완료된 뒤 F1VPN을 다시 실행해 주세요." : code == 1638 ? "다른 버전의 WireGuard가 설치되어 자동 복구할 수 없습니다. Windows 설치된 앱에서 WireGuard를 복구하거나 공식 최신 설치 프로그램을 사용해 주세요. 기존 버전을 자동 삭제하지 않았습니다." : "WireGuard 설치/복구 실패 (코드 " + code + "). Windows 설치 상태와 관리자 권한을 확인해 주세요."; }
        // 제어판 등록 여부 확인
        private static bool IsRegistered() { using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))using (RegistryKey uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) { if (uninstall == null) return false; foreach (string name in uninstall.GetSubKeyNames()) using (RegistryKey app = uninstall.OpenSubKey(name)) if (string.Equals(app?.GetValue("DisplayName") as string, "WireGuard", StringComparison.OrdinalIgnoreCase)) return true; return false; } }
        // 내장 MSI 설치 파일 실행
        private static int Install(bool repair) {
            // A fresh GUID name in the program folder, and FileMode.CreateNew refuses to overwrite
            // an existing file.
            string msi = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wg-setup-" + Guid.NewGuid().ToString("N") + ".msi");
            // Decides whether finally deletes the MSI. It is false only while msiexec runs, so
            // after a timeout the file stays for the installer that is still running, while
            // extraction or hash failures remove it.
            bool completed = true;
            try {
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("EllaVan.wireguard-amd64-1.1.msi")) using (FileStream output = new FileStream(msi, FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
                using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(msi)) if (BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != PackageHash) throw new InvalidOperationException("설치 파일 무결성 검사 실패");
                // /qn installs silently and /norestart leaves any restart to the caller; repair
                // mode adds REINSTALL=ALL REINSTALLMODE=omus.
                string args = "/i \"" + msi + "\" /qn DO_NOT_LAUNCH=1 /norestart" + (repair ? " REINSTALL=ALL REINSTALLMODE=omus" : "");
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), args) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(start)) {
                    completed = false;
                    // 120000 ms is two minutes; the timeout leaves msiexec running and goes up to
                    // Ensure's catch as a message.
                    if (!process.WaitForExit(120000)) {
                        throw new System.TimeoutException("설치가 아직 끝나지 않았습니다. 설치 작업을 강제로 중단하지 않았으니 완료 후 다시 실행해 주세요.");
                    }
                    completed = true;
                    return process.ExitCode;
                }
            } finally { if (completed) try { File.Delete(msi); } catch { } }
        }
        // WireGuard 터널 서비스 실행 보장
        internal static void EnsureTunnelRunning(CancellationToken token) { using (ServiceController service = new ServiceController("WireGuardTunnel$weltalio")) { service.Refresh(); if (service.Status == ServiceControllerStatus.Stopped) service.Start(); Stopwatch clock = Stopwatch.StartNew(); while (service.Status != ServiceControllerStatus.Running) { token.ThrowIfCancellationRequested(); if (clock.ElapsedMilliseconds > 5000) throw new System.TimeoutException("WELTALIO VPN 서비스가 시작되지 않았습니다. 앱을 재실행하여 엔진을 점검해 주세요."); if (token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested(); service.Refresh(); } } }
    }
}
