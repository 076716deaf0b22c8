// 替身：Windows 的 certutil.exe，只有 MainForm 用到的 -f -addstore 存储 证书文件。
// 读出证书，记到本目录 certutil_state.txt，一行一个：存储、证书指纹（Tab 分隔）。
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

internal static class Program {
    private static int Main(string[] args) {
        int k = Array.IndexOf(args, "-addstore");
        if (k < 0 || k + 2 >= args.Length) { Console.Error.WriteLine("certutil: 参数错误"); return 1; }
        string store = args[k + 1], file = args[k + 2];
        X509Certificate2 cert;
        try { cert = new X509Certificate2(file); } catch (Exception ex) { Console.Error.WriteLine("certutil: -addstore 失败：" + ex.Message); return 2; }
        // The store is only written to a text file here. Real certutil adds the certificate to
        // that system certificate store.
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certutil_state.txt"), store + "\t" + cert.Thumbprint + Environment.NewLine);
        Console.WriteLine("certutil: 已把 " + cert.Subject + " 加入 " + store);
        return 0;
    }
}
