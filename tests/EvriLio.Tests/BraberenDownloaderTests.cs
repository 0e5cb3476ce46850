using System;
using System.IO;
using System.Threading;
using Xunit;

namespace jp.co.braberen.EvriLio.Tests
{
    [Collection("UpdateServer")]
    public class BraberenDownloaderTests : IDisposable
    {
        private const int WAIT_MS = 10000;
        private readonly UpdateServerFixture m_Server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named output
        /// file and none reads another's download.
        /// </summary>
        private readonly string m_OutPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
        private readonly byte[] m_Served = { 1, 2, 3, 250, 0, 7 };

        public BraberenDownloaderTests(UpdateServerFixture server)
        {
            m_Server = server;
            // Rewritten before every test; the fixture's Url helper always asks for kind
            // Installer, so served.bin is fetched from this folder.
            File.WriteAllBytes(Path.Combine(server.Folder, "Installer", "served.bin"), m_Served);
        }

        public void Dispose()
        {
            File.Delete(m_OutPath);
        }

        [Fact]
        public void DownloadFileSync_ReturnsCodeForEachOutcome()
        {
            BraberenDownloader downloader = new BraberenDownloader();
            downloader.ServerUri = m_Server.Url("served.bin");
            downloader.DownloadFilePath = m_OutPath;
            // The parameterless overload takes ServerUri and DownloadFilePath from the properties;
            // 0 means the file arrived with the same bytes.
            Assert.Equal(0, downloader.DownloadFileSync());
            Assert.Equal(m_Served, File.ReadAllBytes(m_OutPath));

            // The return codes as these asserts pin them: 1 for an empty server URI, 2 for an
            // empty output path, 3 when the server answers 404 for a file it does not have.
            Assert.Equal(1, downloader.DownloadFileSync(string.Empty, m_OutPath));
            Assert.Equal(2, downloader.DownloadFileSync(m_Server.Url("served.bin"), string.Empty));
            Assert.Equal(3, downloader.DownloadFileSync(m_Server.Url("missing.bin"), m_OutPath));
        }

        [Fact]
        public void DownloadFile_CallsBackProgressWithIndexAndCompletion()
        {
            BraberenDownloader downloader = new BraberenDownloader();
            int progressIndex = -1;
            bool? isError = null;
            string message = null;
            downloader.Index = 7;
            downloader.CallBackProgressChanged = (index, received, total, percentage) => progressIndex = index;
            downloader.CallBackCompleted = (error, msg) => { message = msg; isError = error; };

            // DownloadFile returns 0 once the transfer has started; the outcome comes through the
            // callbacks, so the test waits for Completed and at least one progress call.
            Assert.Equal(0, downloader.DownloadFile(m_Server.Url("served.bin"), m_OutPath));

            Assert.True(SpinWait.SpinUntil(() => downloader.Completed && progressIndex != -1, WAIT_MS));
            // The progress callback passes back the Index set before the download, here 7, as its
            // first argument.
            Assert.Equal(7, progressIndex);
            Assert.False(isError.Value);
            Assert.Equal("ダウンロードが完了しました", message);
            Assert.Equal(m_Served, File.ReadAllBytes(m_OutPath));
            downloader.DownloadEnd();
        }

        [Fact]
        public void DownloadFile_FailureCallsBackErrorUnlessRetryMode()
        {
            BraberenDownloader downloader = new BraberenDownloader();
            int calls = 0;
            bool isError = false;
            string message = null;
            downloader.CallBackCompleted = (error, msg) => { message = msg; isError = error; Interlocked.Increment(ref calls); };
            downloader.RetryMode = true;

            //リトライ確認中の最初の失敗はコールバックしない
            Assert.Equal(0, downloader.DownloadFile(m_Server.Url("missing.bin"), m_OutPath));
            // With no callback expected there is nothing to poll, so a fixed 3 s wait is used;
            // Completed staying false shows the first failure was held back.
            Thread.Sleep(3000);
            Assert.Equal(0, calls);
            Assert.False(downloader.Completed);

            // The second failure in retry mode is reported: exactly one callback with isError
            // true, a message containing the 404 status, and Cancel set.
            Assert.Equal(0, downloader.DownloadFile(m_Server.Url("missing.bin"), m_OutPath));
            Assert.True(SpinWait.SpinUntil(() => downloader.Completed, WAIT_MS));
            Assert.Equal(1, calls);
            Assert.True(isError);
            Assert.Contains("404", message);
            Assert.True(downloader.Cancel);
        }
    }
}
