/*
 * Installs the running executable and its embedded support files into a folder named by the
 * executable's SHA-256 hash, and checks every file against its source before the folder is used.
 * Install first rejects any reparse point in the path or its parents. It then reuses an existing
 * build folder after verifying it, or writes a uniquely named stage folder, verifies that, and
 * renames it into place. If another process creates the build folder first, the rename fails and
 * the existing folder is verified instead. VerifyInstalled checks the folder the running assembly
 * sits in, and PackageSelfTest runs Install and reports the result on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EllaVan
{
    internal static class AppPackage
    {
        /// <summary>
        /// Each name is read from the embedded resource "EllaVan.TcpPackage." plus the name,
        /// written beside the executable, and checked again by Verify. A name with no matching
        /// resource makes Install throw.
        /// </summary>
        private static readonly string[] Files =
        {"libf1vpn_tcp.dll","libc++.dll","libunwind.dll","wintun.dll","WINTUN-LICENSE.txt","THIRD-PARTY-NOTICES.txt","LICENSE-OpenVPN-MPL2.txt","LICENSE-MbedTLS.txt","LICENSE-fmt.txt","LICENSE-Asio.txt","LICENSE-LLVM.txt","LICENSE-MinGW.txt","LICENSE-TAP-header.txt"};
        /// <summary>
        /// Returns the digest as lowercase hex without separators (64 characters), so it can be
        /// compared as a string and used directly in a folder name.
        /// </summary>
        private static string Hash(Stream stream)
        {
            using (SHA256 hasher = SHA256.Create())
            { return BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        }
        private static string FileHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            { return Hash(stream); }
        }
        /// <summary>
        /// Walks from the full path up through every parent and throws if any existing one is a
        /// reparse point. Parts that do not exist yet are skipped, so this can run before the
        /// folder is created.
        /// </summary>
        private static void NoReparse(string path)
        {
            DirectoryInfo item = new DirectoryInfo(Path.GetFullPath(path));
            while (item != null)
            {
                if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                { throw new IOException("설치 경로에 연결 폴더가 있습니다."); }
                item = item.Parent;
            }
        }
        internal static string Install(System.Reflection.Assembly assembly, string root)
        {
            string source = assembly.Location;
            string digest = FileHash(source);
            root = Path.GetFullPath(root);
            NoReparse(root);
            Directory.CreateDirectory(root);
            // Keying the folder by the executable's hash gives a changed executable its own folder
            // and lets an identical one reuse the old folder.
            string build = Path.Combine(root, "build-" + digest);
            // An existing build folder is not accepted as is: Verify throws if any file is
            // missing, linked or different.
            if (Directory.Exists(build))
            {
                Verify(assembly, build, digest);
                return Path.Combine(build, "WELTALIO.exe");
            }
            // The random stage name lets concurrent installers each write their own copy without
            // touching the others' files.
            string stage = Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stage);
                File.Copy(source, Path.Combine(stage, "WELTALIO.exe"), false);
                foreach (string file in Files)
                {
                    using (Stream input = assembly.GetManifestResourceStream("EllaVan.TcpPackage." + file))
                    {
                        if (input == null)
                        { throw new InvalidDataException("TCP 설치 파일이 누락됐습니다."); }
                        // CreateNew makes the write fail rather than overwrite if a file with that
                        // name is already in the stage folder.
                        using (FileStream output = new FileStream(Path.Combine(stage, file),
                            FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        { input.CopyTo(output); }
                    }
                }
                // Verifying before the move means the build folder only ever appears with content
                // that has already passed the checks.
                Verify(assembly, stage, digest);
                try
                { Directory.Move(stage, build); }
                catch (IOException)
                {
                    // The move fails when the build folder already exists, for example after
                    // another process won the race. Only then is that folder verified and used;
                    // any other move failure is rethrown.
                    if (!Directory.Exists(build)) { throw; }
                    Verify(assembly, build, digest);
                }
                return Path.Combine(build, "WELTALIO.exe");
            }
            finally
            {
                // Left behind only when the move did not take it: a failed copy or check, or a
                // build folder that another process made first.
                if (Directory.Exists(stage)) { Directory.Delete(stage, true); }
            }
        }
        /// <summary>
        /// Recomputes the running assembly's own hash and requires its folder to hold a matching
        /// WELTALIO.exe plus every listed resource, which holds only when the assembly runs from an
        /// installed build folder.
        /// </summary>
        internal static void VerifyInstalled(System.Reflection.Assembly assembly)
        { Verify(assembly, Path.GetDirectoryName(assembly.Location), FileHash(assembly.Location)); }
        private static void Verify(System.Reflection.Assembly assembly, string folder, string digest)
        {
            NoReparse(folder);
            string executable = Path.Combine(folder, "WELTALIO.exe");
            // NoReparse checks only folders, so the executable file itself is checked separately
            // here for being a link.
            if ((File.GetAttributes(executable) & FileAttributes.ReparsePoint) != 0
                || FileHash(executable) != digest)
            { throw new InvalidDataException("설치 파일 검증 실패"); }
            foreach (string file in Files)
            {
                string target = Path.Combine(folder, file);
                using (Stream input = assembly.GetManifestResourceStream("EllaVan.TcpPackage." + file))
                {
                    // A missing resource, a linked file and a content mismatch all raise the same
                    // error. A missing target file makes File.GetAttributes throw, and that
                    // exception propagates.
                    if (input == null || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0
                        || FileHash(target) != Hash(input))
                    { throw new InvalidDataException("TCP 설치 파일 검증 실패"); }
                }
            }
        }
    }
    /// <summary>
    /// --tcp-package-test FOLDER: installs and verifies the package there and prints the installed
    /// executable. Any failure prints its message and leaves a non-zero exit code.
    /// </summary>
    internal static class PackageSelfTest
    {
        /// <summary>
        /// Reports through the exit code instead of throwing, so a failed install yields a message
        /// on standard error and exit code 1.
        /// </summary>
        internal static void Run(string folder)
        {
            try { Console.WriteLine(AppPackage.Install(Assembly.GetExecutingAssembly(), folder)); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
        }
    }
}
