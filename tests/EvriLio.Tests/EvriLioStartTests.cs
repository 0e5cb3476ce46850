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

        [Fact]
        public void Main_DownloadsTheInstallerFilesAndStartsTheInstaller()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] files = typeof(EvriLio).GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.Name.StartsWith("FILE_")).Select(f => (string)f.GetRawConstantValue()).ToArray();
            Assert.Equal(18, files.Length);
            foreach (string file in files)
            {
                string served = Path.Combine(m_Server.Folder, "Installer", file);
                if (file.StartsWith("BraberenInstaller.exe"))
                {
                    File.Copy(Path.Combine(baseDir, file), served, true);
                }
                else
                {
                    File.WriteAllText(served, "served " + file);
                }
            }

            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(baseDir, "EvriLio.exe") + "\" /SERVER=127.0.0.1:" + m_Server.Port + " /OFFSECURE");
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = m_Server.Folder;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process evriLio = Process.Start(startInfo))
            {
                Assert.True(evriLio.WaitForExit(120000), "EvriLio did not end");
            }

            foreach (string file in files)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(m_Server.Folder, "Installer", file)), File.ReadAllBytes(Path.Combine("/Braberen/Install", file)));
            }
            string argsFile = "/Braberen/Install/installer-args.txt";
            Assert.True(SpinWait.SpinUntil(() => File.Exists(argsFile) && File.ReadAllLines(argsFile).Length == 4, 30000), "the installer did not start");
            Assert.Equal(new[] { "/RunAs", "/Logoutput", "/server=127.0.0.1:" + m_Server.Port, "/OFFSECURE" }, File.ReadAllLines(argsFile));
        }
    }
}
