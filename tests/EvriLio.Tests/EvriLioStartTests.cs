using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace jp.co.braberen.EvriLio.Tests
{
    [Collection("UpdateServer")]
    public class EvriLioStartTests
    {
        private readonly UpdateServerFixture m_Server;

        public EvriLioStartTests(UpdateServerFixture server)
        {
            m_Server = server;
        }

        private const string INSTALL_PATH = "/Braberen/Install";
        private static readonly string ARGS_FILE = Path.Combine(INSTALL_PATH, "installer-args.txt");
        /// <summary>
        /// Reads the file list by reflection: every non-public static const of EvriLio whose name
        /// starts with FILE_, taking its raw string value.
        /// </summary>
        private static readonly string[] FILES = typeof(EvriLio).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.Name.StartsWith("FILE_")).Select(f => (string)f.GetRawConstantValue()).ToArray();

        /// <summary>
        /// withheld 以外のファイルを配布し、EvriLio を起動する
        /// </summary>
        private Process Run(string withheld)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in FILES)
            {
                string served = Path.Combine(m_Server.Folder, "Installer", file);
                // StartsWith, so any listed name beginning with BraberenInstaller.exe is copied
                // from the build output instead of being replaced by text.
                if (file.StartsWith("BraberenInstaller.exe"))
                {
                    File.Copy(Path.Combine(baseDir, file), served, true);
                }
                else
                {
                    File.WriteAllText(served, "served " + file);
                }
            }
            if (withheld != null)
            {
                File.Delete(Path.Combine(m_Server.Folder, "Installer", withheld));
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(baseDir, "EvriLio.exe") + "\" /SERVER=127.0.0.1:" + m_Server.Port + " /OFFSECURE");
            startInfo.UseShellExecute = false;
            // The working folder is the server's temporary folder, so nothing EvriLio writes with
            // a relative path lands in the test output.
            startInfo.WorkingDirectory = m_Server.Folder;
            // MONO_IOMAP=all makes Mono map Windows-style backslashes and letter-case differences
            // in paths onto the real files.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        [Fact]
        public void Main_DownloadsTheInstallerFilesAndStartsTheInstaller()
        {
            // Pins the number of FILE_ constants at 18, so adding or dropping one fails here until
            // the test is updated.
            Assert.Equal(18, FILES.Length);
            using (Process evriLio = Run(null))
            {
                Assert.True(evriLio.WaitForExit(120000), "EvriLio did not end");
            }

            foreach (string file in FILES)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(m_Server.Folder, "Installer", file)), File.ReadAllBytes(Path.Combine(INSTALL_PATH, file)));
            }
            // The installer is its own process and may write after EvriLio has ended, so the file
            // is polled for up to 30 s until it holds all four lines.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(ARGS_FILE) && File.ReadAllLines(ARGS_FILE).Length == 4, 30000), "the installer did not start");
            Assert.Equal(new[] { "/RunAs", "/Logoutput", "/server=127.0.0.1:" + m_Server.Port, "/OFFSECURE" }, File.ReadAllLines(ARGS_FILE));
        }

        [Fact]
        public void Main_DoesNotStartTheInstallerWhenADownloadFails()
        {
            // Deleting MySql.Data.dll from the served folder makes that one download end in a 404.
            using (Process evriLio = Run("MySql.Data.dll"))
            {
                //画面があればメッセージボックスで止まっている
                if (!evriLio.WaitForExit(60000))
                {
                    evriLio.Kill();
                }
            }

            // The installer file itself was still downloaded, so a missing args file shows EvriLio
            // chose not to start it rather than lacking it.
            Assert.True(File.Exists(Path.Combine(INSTALL_PATH, "BraberenInstaller.exe")));
            Assert.False(SpinWait.SpinUntil(() => File.Exists(ARGS_FILE), 10000), "the installer started");
        }
    }
}
