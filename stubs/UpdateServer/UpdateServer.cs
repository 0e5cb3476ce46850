// スタンドイン: ここでは得られないアップデートサーバーの代わり。
// UpdateServer.exe PORT FOLDER で http://127.0.0.1:PORT/ に立ち、
// GET /applicationsrv/downloadv2?target_file=F&kind_id=K に FOLDER/K/F の中身を返す。
// ファイルまたはパスがない場合は404、停止されるまで動く。
using System;
using System.IO;
using System.Net;

namespace jp.co.braberen.EvriLio.Stubs
{
    public class UpdateServer
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    string targetFile = context.Request.QueryString["target_file"];
                    string kindId = context.Request.QueryString["kind_id"];
                    string filePath = string.Empty;
                    if (context.Request.Url.AbsolutePath == "/applicationsrv/downloadv2" && targetFile != null && kindId != null)
                    {
                        filePath = Path.Combine(folder, kindId, targetFile);
                    }
                    if (File.Exists(filePath))
                    {
                        byte[] body = File.ReadAllBytes(filePath);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception ex)
                {
                    //接続が切れた場合など、次の要求を待つ
                    Console.Error.WriteLine(ex.Message);
                }
            }
        }
    }
}
