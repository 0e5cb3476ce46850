/*
 * Starts UpdateServer.exe under mono once for the UpdateServer collection, so every test class in
 * that collection shares one server, port and folder. The constructor makes a unique temporary
 * folder with an Installer subfolder, picks a free loopback port, launches the server and blocks
 * until a TCP connect succeeds. Dispose kills the server if needed and deletes the folder with
 * everything the tests put in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace jp.co.braberen.EvriLio.Tests
{
    /// <summary>
    /// 空きループバックポートと一時フォルダでアップデートサーバーのスタンドインを起動する
    /// </summary>
    public sealed class UpdateServerFixture : IDisposable
    {
        public string Folder { get; }
        public int Port { get; }
        private readonly Process m_Server;

        public UpdateServerFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "EvriLio.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "Installer"));
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // right away so the server can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe");
            m_Server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " \"" + Folder + "\"") { UseShellExecute = false });
            // IsListening sleeps 100 ms after each refused connect, so this checks about ten times
            // a second for up to 30 s.
            Assert.True(SpinWait.SpinUntil(IsListening, 30000), "update server did not start");
        }

        private bool IsListening()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
                return false;
            }
        }

        /// <summary>
        /// Installer/ に置いたファイルのダウンロードURL
        /// </summary>
        public string Url(string fileName)
        {
            // kind_id is always Installer, matching the subfolder the constructor creates, so only
            // files placed there can be fetched.
            return "http://127.0.0.1:" + Port + "/applicationsrv/downloadv2?target_file=" + fileName + "&kind_id=Installer";
        }

        public void Dispose()
        {
            if (!m_Server.HasExited)
            {
                m_Server.Kill();
            }
            // Waits even after Kill so the server has let go of the folder before it is deleted.
            m_Server.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("UpdateServer")]
    public class UpdateServerCollection : ICollectionFixture<UpdateServerFixture>
    {
    }
}
