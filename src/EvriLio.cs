/*
 * Bootstraps an installer: reads command-line switches, builds a server base URL, empties and
 * recreates a local install folder, downloads a fixed list of library and installer files into it
 * one after another, then launches the installer elevated with switches derived from the same
 * arguments. GetCmdLine must run before GetParamValue, because it fills the myCmdLine table that
 * lookups read. Each file goes through DownloadFile, which builds the request URL from the file
 * name and a kind id and records any failure in m_DownloadFailed; one failure anywhere keeps the
 * installer from being launched. A separate timeout-bounded start-and-wait helper shares static
 * state with its exit handler.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace jp.co.braberen.EvriLio
{
    public class EvriLio
    {
        //ツール用の設定
        private const string BRAVARIA_URL = "https://www.update-server.example";
        /// <summary>
        /// Keys are matched against the upper-cased keys GetCmdLine stores, so these constants must
        /// stay upper case.
        /// </summary>
        private const string ARG_SERVER_NAME = "/SERVER";
        private const string ARG_OFFSECURE = "/OFFSECURE";
        /// <summary>
        /// Combined with the two query names below, a request looks like base +
        /// "/applicationsrv/downloadv2?target_file=BraberenSystemDb.dll&amp;kind_id=Installer".
        /// </summary>
        private const string DOWNLOAD_V2_URL = "/applicationsrv/downloadv2";
        private const string TARGET_FILE_PARAM = "target_file=";
        private const string KIND_ID_FULL_PARAM = "kind_id=";
        private const string ID_BRABEREN_LIBRARY = "BraberenLibraryDll";
        private const string ID_BRABEREN_SYSTEM = "BraberenSystemDll";
        private const string ID_MYSQL_DATA = "MySqlDataDll";
        private const string ID_ZIP_DLL = "ZipDll";
        private const string ID_NET_LIB = "NetLibDll";
        private const string ID_INSTALLER = "Installer";
        /// <summary>
        /// Each name is used both as the target_file value on the server and as the local file
        /// name.
        /// </summary>
        private const string FILE_BRABEREN_LIBRARY = "BraberenClassLibrary.dll";
        private const string FILE_BRABEREN_SYSTEM = "BraberenSystemDb.dll";
        private const string FILE_MYSQL_DATA = "MySql.Data.dll";
        private const string FILE_ZIP_DLL = "Ionic.Zip.dll";
        private const string FILE_NET_LIB = "Interop.NetFwTypeLib.dll";
        private const string FILE_MS_BCL = "Microsoft.Bcl.AsyncInterfaces.dll";
        private const string FILE_MS_EDA = "Microsoft.Extensions.DependencyInjection.Abstractions.dll";
        private const string FILE_MS_ELA = "Microsoft.Extensions.Logging.Abstractions.dll";
        private const string FILE_MYSQL_CONNECTOR = "MySqlConnector.dll";
        private const string FILE_SYS_BUFF = "System.Buffers.dll";
        private const string FILE_SYS_DDS = "System.Diagnostics.DiagnosticSource.dll";
        private const string FILE_SYS_MEMORY = "System.Memory.dll";
        private const string FILE_SYS_NV = "System.Numerics.Vectors.dll";
        private const string FILE_SYS_RCU = "System.Runtime.CompilerServices.Unsafe.dll";
        private const string FILE_SYS_TTE = "System.Threading.Tasks.Extensions.dll";
        private const string FILE_INSTALLER_CONFIG = "BraberenInstaller.exe.config";
        private const string FILE_UNINSTALLER = "BraberenUnInstaller.exe";
        private const string FILE_INSTALLER = "BraberenInstaller.exe";

        public EvriLio()
        {
        }
        /// <summary>
        /// コマンドライン
        /// </summary>
        private System.Collections.Hashtable myCmdLine = null;
        /// <summary>
        /// ダウンロード失敗フラグ
        /// </summary>
        private bool m_DownloadFailed = false;

        [STAThread]
        public static void Main(string[] args)  //プロジェクトのプロパティのスタートアップでMain(Sub Main)を使用する必要がある
        {
            EvriLio EvriLio = new EvriLio();

            //親第二引数からアップデートファイルのサーバーを取得
            EvriLio.GetCmdLine();
            // GetParamValue returns an empty string when the switch is absent, so ToLower is safe
            // here; the lower-cased value feeds both the URL and the installer arguments.
            string server = EvriLio.GetParamValue(ARG_SERVER_NAME).ToLower();
            string offsecureString = EvriLio.GetParamValue(ARG_OFFSECURE);
            bool offsecure;
            string serverUrl;
            string downloadPath;
            string installerArgs;

            //パラメータの解析
            bool offsecurebl = false;
            // Only a value that parses as true enables it; a bare "/OFFSECURE" is stored by
            // GetCmdLine as "True", so it enables it, while "/OFFSECURE=no" does not.
            offsecure = bool.TryParse(offsecureString, out offsecurebl) && offsecurebl;
            serverUrl = string.Empty;
            if (server.Length == 0)
            {
                serverUrl = BRAVARIA_URL;
            }
            else
            {
                //サーバーのプロトコルを設定
                serverUrl = "https://" + server.Replace("https://", "");
            }
            //SSLを使用しない場合はhttpプロトコルを設定する
            if (offsecure)
            {
                // Applies to the default URL as well as a supplied server.
                serverUrl = serverUrl.Replace("https://", "http://");
            }

            //ダウンロード先を設定する
            downloadPath = "\\Braberen\\Install";
            if (Directory.Exists(downloadPath))
            {
                try
                {
                    // A failed delete is ignored; the folder is then kept, and DownloadFile skips
                    // any file already present in it.
                    Directory.Delete(downloadPath, true);
                }
                catch (Exception ex)
                {
                }
            }
            System.Threading.Thread.Sleep(300);
            if (!Directory.Exists(downloadPath))
            {
                try
                {
                    Directory.CreateDirectory(downloadPath);
                }
                catch (Exception ex)
                {
                    // Reached only when the folder is missing and cannot be created; an existing
                    // folder is reused.
                    System.Windows.Forms.MessageBox.Show("Ｍｂｎサービスのインストールに失敗しました。");
                    return;
                }
            }

            //ダウンロード実施
            //Ｍｂｎに係わるモジュールと、イントーラーのプログラムのダウンロード
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_BRABEREN_LIBRARY);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_BRABEREN_SYSTEM);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_MYSQL_DATA);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_ZIP_DLL);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_NET_LIB );

            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_MS_BCL);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_MS_EDA);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_MS_ELA);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_MYSQL_CONNECTOR);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_BUFF);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_DDS);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_MEMORY);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_NV);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_RCU);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_SYS_TTE);

            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_INSTALLER_CONFIG);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_UNINSTALLER);
            EvriLio.DownloadFile(serverUrl, ID_INSTALLER, downloadPath, FILE_INSTALLER);

            //ダウンロードに失敗した場合はインストーラーを起動しない
            if (EvriLio.m_DownloadFailed)
            {
                System.Windows.Forms.MessageBox.Show("Ｍｂｎサービスのインストールに失敗しました。");
                return;
            }

            //BraberenInstaller.exeを起動する。
            installerArgs = "/RunAs" + " /Logoutput";
            if (server.Length > 0)
            {
                installerArgs += " /server=\"" + server.Replace("https://", "").Replace("\"", "") + "\"";
            }
            if (offsecure)
            {
                installerArgs += " /OFFSECURE";
            }
            // authority true makes ProcessExec use the RunAs verb, so an elevation prompt may
            // appear; the returned process is not kept and Main ends right after.
            EvriLio.ProcessExec(downloadPath, FILE_INSTALLER, installerArgs, true, ProcessWindowStyle.Normal);

            return;
        }

        //ファイルのダウンロード
        private void DownloadFile(string server, string softwareId, string downloadPath, string fileName)
        {
            string outPath = Path.Combine(downloadPath, fileName);
            // Only missing files are fetched; an existing file is taken as is without checking its
            // content.
            if (File.Exists(outPath) == false)
            {
                //同期要求の場合
                BraberenDownloader braberenDownloader = new BraberenDownloader();
                string outServerUrl = server;
                outServerUrl += DOWNLOAD_V2_URL;
                outServerUrl += "?" + TARGET_FILE_PARAM + fileName;
                int majorVersion = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(Application.ProductVersion.Split('.')[0]);
                // With major 4, "Installer" becomes kind_id=InstallerV4; with major 3 or less, or
                // an id already containing "V4", the id is sent unchanged.
                if (majorVersion > 3 & !softwareId.Contains("V" + majorVersion.ToString()))
                {
                    outServerUrl += "&" + KIND_ID_FULL_PARAM + softwareId + "V" + majorVersion.ToString();
                }
                else
                {
                    outServerUrl += "&" + KIND_ID_FULL_PARAM + softwareId;
                }
                braberenDownloader.ServerUri = outServerUrl;
                braberenDownloader.DownloadFilePath = outPath;
                // Any nonzero code, meaning empty URI or path or any exception, marks the whole
                // run as failed.
                if (braberenDownloader.DownloadFileSync() != 0)
                {
                    m_DownloadFailed = true;
                }
                // A fresh downloader is used and disposed per file, with a one-second pause after
                // each fetched file; skipped files add no pause.
                braberenDownloader.DownloadEnd();
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 起動引数を解析しコレクションに格納する、一行目のファイル名を除外
        /// </summary>
        /// <returns>０：成功、１００１：引数なし</returns>
        public int GetCmdLine()
        {
            int retCode;
            string[] args = null;
            args = Environment.GetCommandLineArgs();
            // The first element is normally the program path, which the loop below skips by
            // assembly name.
            if (args.Length < 1)
            {
                retCode = 1001;
            }
            else
            {
                myCmdLine = new System.Collections.Hashtable();

                //最初の引数はアプリケーション
                string wkKey;
                string wkValue;
                int ind;
                for (int i = 0; i <= args.Length - 1; i++)
                {
                    // Any argument whose text contains the assembly name is skipped, not just the
                    // first one.
                    if (args[i].Contains(jp.co.braberen.EvriLio.My.MyProject.Application.Info.AssemblyName))
                    {
                        //無視する
                    }
                    else
                    {
                        //引数の解析
                        ind = args[i].IndexOf("=");
                        // Splits at the first "=": "/SERVER=host" gives key "/SERVER" and value
                        // "host"; "/OFFSECURE", "/X=" and "=abc" keep the whole text as key with
                        // value "True".
                        if (ind > 0 & (ind + 1) < args[i].Length)
                        {
                            //'= があり後に文字がある
                            wkKey = args[i].Substring(0, ind);
                            wkValue = args[i].Substring(ind + 1);
                        }
                        else
                        {
                            //'=がない場合もしくは最終文字の場合はデフォルト
                            wkKey = args[i];
                            wkValue = "True";
                        }

                        //配列へ格納
                        myCmdLine[wkKey.ToUpper()] = wkValue;
                    }
                }
                retCode = 0;
            }
            return retCode;
        }

        /// <summary>
        /// コレクションから値を取る
        /// </summary>
        /// <param name="key">引数のキー</param>
        /// <returns>引数の値、ない場合は空文字</returns>
        private string GetParamValue(string key)
        {
            string retValue;
            // The table lookup is case-sensitive, so callers must pass keys in upper case to match
            // the stored ones.
            if (myCmdLine == null)
            {
                retValue = string.Empty;
            }
            else if (myCmdLine[key] == null)
            {
                retValue = string.Empty;
            }
            else
            {

                retValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToString(myCmdLine[key]);
            }
            return retValue;

        }

        //プロセスを起動して完了を待たない場合
        private Process ProcessExec(string filePath, string fileName, string args, bool authority, ProcessWindowStyle windowStyle)
        {
            ProcessStartInfo startInfo;
            startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(filePath, fileName);
            // Shell execute is needed for the RunAs verb to take effect.
            startInfo.UseShellExecute = true;
            if (authority)
            {
                startInfo.Verb = "RunAs";
            }
            if (args != null)
            {
                startInfo.Arguments = args;
            }
            //ウインドウの状態を設定
            startInfo.WindowStyle = windowStyle;
            if (!filePath.Equals(string.Empty))
            {
                startInfo.WorkingDirectory = filePath;
            }

            try
            {
                Process proc = System.Diagnostics.Process.Start(startInfo);
                if (proc != null)
                {
                    proc.Refresh();
                    // WaitForInputIdle blocks until the new process is idle, and throws for a
                    // process without a message loop; the catch then returns null even though the
                    // process started.
                    proc.WaitForInputIdle();
                }
                return proc;
            }
            catch (Exception ex)
            {
                // Any failure to start, including a declined elevation prompt, gives null instead
                // of an exception.
                return null;
            }
        }


        /// <summary>
        /// Setter detaches the exit handler from the previous process before attaching it to the
        /// new one, so only the current process can set m_EventHandled.
        /// </summary>
        [AccessedThroughProperty("m_AsyncProcess")]
        private static Process _m_AsyncProcess;
        /// <summary>
        /// 共有プロセス
        /// 設定をスレッドセーフにする。
        /// </summary>
        private static Process m_AsyncProcess
        {
            get
            {
                return _m_AsyncProcess;
            }
            // Synchronized on a static member locks on the type, so concurrent assignments run one
            // at a time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_m_AsyncProcess != null)
                {
                    _m_AsyncProcess.Exited -= m_AsyncProcess_Exited;
                }
                _m_AsyncProcess = value;
                if (_m_AsyncProcess != null)
                {
                    _m_AsyncProcess.Exited += m_AsyncProcess_Exited;
                }
            }
        }

        /// <summary>
        /// プロセス終了イベント
        /// 呼び出し元に帰る為のフラグを立てる。
        /// </summary>
        private static void m_AsyncProcess_Exited(object sender, EventArgs e)
        {
            // Runs on an event thread; the wait loop in ProcessExecWaitForExitSpan polls this
            // flag.
            m_EventHandled = true;
        }

        //プロセスを起動して完了を待つ（タイムアウトあり）場合
        public void ProcessExecWaitForExitSpan(string filePath, string fileName, string args, bool authority, ProcessWindowStyle windowStyle, long timeOutSec)
        {
            ProcessStartInfo startInfo;
            startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(filePath, fileName);
            startInfo.UseShellExecute = true;
            if (authority)
            {
                startInfo.Verb = "RunAs";
            }
            // Unlike ProcessExec, an empty argument string is left unset here.
            if (args != null && args.Length > 0)
            {
                startInfo.Arguments = args;
            }
            //ウインドウの状態を設定
            startInfo.WindowStyle = windowStyle;
            if (!filePath.Equals(string.Empty))
            {
                startInfo.WorkingDirectory = filePath;
            }

            try
            {
                m_AsyncProcess = new System.Diagnostics.Process();
                m_AsyncProcess.StartInfo = startInfo;
                // Without this the Exited event is never raised and the loop runs until the
                // timeout.
                m_AsyncProcess.EnableRaisingEvents = true;
                m_AsyncProcess.Start();

                int sleepTime = 1000;
                m_EventHandled = false;
                m_ElapsedTime = 0;

                // Polls once a second: with timeOutSec 3 the elapsed count reaches 1000, 2000 and
                // 3000 with a sleep each, then 4000 exceeds 3000 and the loop breaks after about
                // three seconds; with 0 it breaks before sleeping. The process is not stopped on
                // timeout, only the wait ends.
                while (m_EventHandled == false)
                {
                    //プロセスが終わるまで繰り返し
                    m_ElapsedTime += sleepTime;
                    if (m_ElapsedTime > timeOutSec * 1000)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(sleepTime);
                }
                return;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Clearing through the property also detaches the exit handler from the disposed
                // process.
                if (m_AsyncProcess != null)
                {
                    m_AsyncProcess.Dispose();
                    m_AsyncProcess = null;
                }
            }
            return;

        }

        /// <summary>
        /// Static, so it is shared by every instance and every call of the wait helper.
        /// </summary>
        private static bool m_EventHandled = false;   //呼び出し元に帰る為のフラグ
        private static long m_ElapsedTime;      //経過時間（ミリ秒）

    }
}
