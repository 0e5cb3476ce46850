// スタンドイン: アップデートサーバーが配るインストーラーの代わり。
// 受け取った引数を一行ずつ作業フォルダーの installer-args.txt に書き、表示する。
using System;
using System.IO;

namespace jp.co.braberen.EvriLio.Stubs
{
    public class BraberenInstaller
    {
        public static void Main(string[] args)
        {
            File.WriteAllLines("installer-args.txt", args);
            foreach (string arg in args)
            {
                Console.WriteLine(arg);
            }
        }
    }
}
