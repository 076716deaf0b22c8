// 替身：Windows 的 certutil.exe，只有 MainForm 用到的 -f -p 密码 -importpfx 存储 文件。
// 导入记录存在本目录 certutil_state.txt，一行一个：存储、文件（Tab 分隔）。
using System;
using System.IO;

internal static class Program {
    private static int Main(string[] args) {
        int k = Array.IndexOf(args, "-importpfx");
        if (k < 0 || k + 2 >= args.Length) { Console.Error.WriteLine("certutil: 参数错误"); return 1; }
        string store = args[k + 1], file = args[k + 2];
        if (!File.Exists(file)) { Console.Error.WriteLine("certutil: -importpfx 失败：找不到文件 " + file); return 2; }
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certutil_state.txt"), store + "\t" + Path.GetFullPath(file) + Environment.NewLine);
        Console.WriteLine("certutil: 已把 " + file + " 导入 " + store);
        return 0;
    }
}
