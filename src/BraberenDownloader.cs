/*
 * Downloads one file from a server URI to a local path through a single WebClient, either blocking
 * (DownloadFileSync) or in the background (DownloadFile), with the background result delivered
 * through caller-set delegates. The two-argument overloads store the URI and path in the same
 * fields the ServerUri and DownloadFilePath properties expose, then call the parameterless
 * versions, so the properties and overloads share state. The constructor creates the client and
 * hooks its completion and progress events, and those handlers forward to the caller's callbacks,
 * tagging progress with Index. DownloadEnd disposes the client, after which download calls hit the
 * catch and return 3.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace jp.co.braberen.EvriLio
{
    /// <summary>
    /// サーバーからファイルをＤＬします。
    /// </summary>
    public class BraberenDownloader
    {
        /// <summary>
        /// ＤＬ完了時のコールバックメソッド
        /// </summary>
        /// <param name="isError">完了時のエラーフラグ</param>
        /// <param name="message">完了時のメッセージ</param>
        public delegate void DownloadFileCompleted(bool isError, string message);
        /// <summary>
        /// Write-only; the completion handler calls it with (error flag, message), and if it is
        /// never set the completion handler does nothing at all.
        /// </summary>
        public DownloadFileCompleted CallBackCompleted { set => m_CallBackCompleted = value; }

        /// <summary>
        /// ＤＬ進捗時のコ－ルバックメソッド
        /// </summary>
        /// <param name="index">進捗表示のプロパティＮｏ</param>
        /// <param name="bytesReceived">受信したバイト数</param>
        /// <param name="totalBytesToReceive">受信データのサイズ</param>
        /// <param name="progressPercentage">進捗</param>
        public delegate void DownloadProgressChanged(int index, long bytesReceived, long totalBytesToReceive, int progressPercentage);
        /// <summary>
        /// Write-only; if left unset, progress events from the client are silently dropped.
        /// </summary>
        public DownloadProgressChanged CallBackProgressChanged { set => m_CallBackProgressChanged = value; }

        /// <summary>
        /// コ－ルバックメソッド時のプロパティＮｏ
        /// </summary>
        public int Index { set => m_Index = value; }

        /// <summary>
        /// リトライ確認
        /// </summary>
        public bool RetryMode { set => m_RetryMode = value; }

        /// <summary>
        /// サーバーから指定したファイルを指定したパスにＤＬする
        /// ＤＬ結果はコールバックで返す
        /// </summary>
        /// <param name="serverUri">サーバー上のファイルパス</param>
        /// <param name="downloadFilePath">ＤＬするファイルパス</param>
        /// <returns>０：成功、１：サーバーパスなし、２：ＤＬファイルパスなし、３：その他のエラー</returns>
        public int DownloadFile(string serverUri, string downloadFilePath)
        {
            // These values stay in the fields afterwards, so ServerUri and DownloadFilePath read
            // back what was passed here.
            m_ServerUri = serverUri;
            m_DownloadFilePath = downloadFilePath;
            return DownloadFile();
        }

        /// <summary>
        /// サーバーから指定したファイルを指定したパスにＤＬする
        /// ＤＬ結果はコールバックで返す
        /// </summary>
        /// <returns>０：成功、１：サーバーパスなし、２：ＤＬファイルパスなし、３：その他のエラー</returns>
        public int DownloadFile()
        {
            int ret;
            try
            {
                // Only an empty string gives 1; a null URI makes Equals throw, and the catch turns
                // that into 3.
                if (m_ServerUri.Equals(string.Empty))
                {
                    ret = 1; //サーバーパスなし
                    return ret;
                }
                if (m_DownloadFilePath.Equals(string.Empty))
                {
                    ret = 2; //ＤＬファイルパスなし
                    return ret;
                }
                // Both flags are cleared before starting so Completed and Cancel describe this
                // download; the completion handler sets them later.
                m_CompletedFlg = false;
                m_CancelFlg = false;
                // Returns at once, so 0 only means the download was started; the outcome arrives
                // through the completion callback. A malformed URI, or a client still busy with
                // another operation, throws here and yields 3.
                m_WebClient.DownloadFileAsync(new Uri(m_ServerUri), m_DownloadFilePath);
                ret = 0;
            }
            catch (Exception ex)
            {
                //httpエラー
                ret = 3; //その他のエラー
            }
            return ret;

        }


        /// <summary>
        /// サーバーから指定したファイルを指定したパスにＤＬする
        /// 戻り値でＤＬ状況を返す
        /// </summary>
        /// <param name="serverUri">サーバー上のファイルパス</param>
        /// <param name="downloadFilePath">ＤＬするファイルパス</param>
        /// <returns>０：成功、１：サーバーパスなし、２：ＤＬファイルパスなし、３：その他のエラー</returns>
        public int DownloadFileSync(string serverUri, string downloadFilePath)
        {
            m_ServerUri = serverUri;
            m_DownloadFilePath = downloadFilePath;
            return DownloadFileSync();
        }


        /// <summary>
        /// サーバーから指定したファイルを指定したパスにＤＬする
        /// 戻り値でＤＬ状況を返す
        /// </summary>
        /// <returns>０：成功、１：サーバーパスなし、２：ＤＬファイルパスなし、３：その他のエラー</returns>
        public int DownloadFileSync()
        {
            int ret;
            try
            {
                if (m_ServerUri.Equals(string.Empty))
                {
                    ret = 1; //サーバーパスなし
                    return ret;
                }
                if (m_DownloadFilePath.Equals(string.Empty))
                {
                    ret = 2; //ＤＬファイルパスなし
                    return ret;
                }
                // Blocks until the file is written; an HTTP error status surfaces as a
                // WebException, so any failure becomes 3 through the catch.
                m_WebClient.DownloadFile(new Uri(m_ServerUri), m_DownloadFilePath);
                ret = 0;
            }
            catch (Exception ex)
            {
                //httpエラー
                ret = 3; //その他のエラー
            }
            return ret;

        }

        /// <summary>
        /// サーバー上のファイルパス
        /// http形式で必ずIndexまで記入
        /// </summary>
        public string ServerUri
        {
            get
            {
                return m_ServerUri;
            }
            set
            {
                m_ServerUri = value;
            }
        }

        /// <summary>
        /// ＤＬするファイルパス
        /// ダウンロードまたは参照できる有効なディレクトリパス。 File クラスのパス形式を使用します。
        /// </summary>
        public string DownloadFilePath
        {
            get
            {
                return m_DownloadFilePath;
            }
            set
            {
                m_DownloadFilePath = value;
            }
        }

        /// <summary>
        /// サーバー上のファイルパス
        /// </summary>
        private string m_ServerUri;
        /// <summary>
        /// ＤＬするファイルパス
        /// </summary>
        private string m_DownloadFilePath;

        /// <summary>
        /// クライアント
        /// </summary>
        private WebClient m_WebClient;

        /// <summary>
        /// ＤＬ完了時のフラグ
        /// </summary>
        private bool m_CompletedFlg;

        /// <summary>
        /// ＤＬ中断時のフラグ
        /// </summary>
        private bool m_CancelFlg;

        /// <summary>
        /// ＤＬ完了時のコールバックメソッド
        /// </summary>
        private DownloadFileCompleted m_CallBackCompleted;

        /// <summary>
        /// ＤＬ進捗時のコ－ルバックメソッド
        /// </summary>
        private DownloadProgressChanged m_CallBackProgressChanged;

        /// <summary>
        /// コ－ルバックメソッド時のプロパティＮｏ
        /// </summary>
        private int m_Index;

        /// <summary>
        /// リトライ確認
        /// </summary>
        private bool m_RetryMode;

        /// <summary>
        /// クラスのコンストラクタ
        /// </summary>
        public BraberenDownloader()
        {
            m_CompletedFlg = false;
            m_CancelFlg = false;
            m_Index = 0;
            m_RetryMode = false;

            m_WebClient = new System.Net.WebClient();
            // These two handlers are the only route from the client's events to the caller's
            // callbacks.
            m_WebClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(m_WebClient_DownloadFileCompleted);
            m_WebClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(m_WebClient_DownloadProgressChanged);
        }

        /// <summary>
        /// ＤＬ完了イベント
        /// </summary>
        private void m_WebClient_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // With no completion callback, m_CompletedFlg is never set, so Completed stays false
            // even after a finished download.
            if (m_CallBackCompleted != null)
            {
                string msg = string.Empty;
                if (e.Error == null)
                {
                    msg = "ダウンロードが完了しました";
                }
                else
                {
                    // In retry mode the first error is swallowed: the flag is cleared and the
                    // handler returns without calling back or setting Completed, so a second
                    // failure is the first one reported.
                    if (m_RetryMode)
                    {
                        m_RetryMode = false;
                        return;
                    }
                    else
                    {
                        msg = e.Error.Message;
                        // m_CancelFlg doubles as the error flag passed to the callback, so after a
                        // failed download Cancel reads true.
                        m_CancelFlg = true;
                    }
                }
                // On success this passes the current flag, which is false unless Cancel was set
                // true after the download started.
                m_CallBackCompleted(m_CancelFlg, msg);
                m_CompletedFlg = true;
            }
        }


        /// <summary>
        /// DL進行状況
        /// </summary>
        private void m_WebClient_DownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            if (m_CallBackProgressChanged != null)
            {
                // m_Index is passed along so one progress callback can tell several downloaders
                // apart.
                m_CallBackProgressChanged(m_Index, e.BytesReceived, e.TotalBytesToReceive, e.ProgressPercentage);
            }
        }
        /// <summary>
        /// DLを中断する
        /// </summary>
        private void DownloadCancel()
        {
            if (m_WebClient != null)
            {
                // Cancels only a pending background download; the completion handler still runs
                // afterwards.
                m_WebClient.CancelAsync();
            }
        }
        /// <summary>
        /// True only once the completion handler has reported through the callback.
        /// </summary>
        public bool Completed
        {
            get
            {
                return m_CompletedFlg;
            }
        }

        public bool Cancel
        {
            get
            {
                return m_CancelFlg;
            }
            set
            {
                // Setting false only changes the flag; setting true also asks the client to
                // cancel.
                m_CancelFlg = value;
                if (value == true)
                {
                    DownloadCancel();
                }
            }
        }

        /// <summary>
        /// ＤＬ終了時のお掃除処理
        /// </summary>
        public void DownloadEnd()
        {
            if (m_WebClient != null)
            {
                // Nulling the field after disposing makes repeated DownloadEnd calls do nothing.
                m_WebClient.Dispose();
                m_WebClient = null;
            }
        }
    }
}
