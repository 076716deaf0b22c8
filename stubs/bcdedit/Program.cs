// 替身：Windows 的 bcdedit.exe（启动配置），只有 MainForm 用到的两条命令：
// /enum {current} 和 /set testsigning on|off。测试模式开关存在本目录 bcdedit_state.txt（Yes / No，起初 No）。
using System;
using System.IO;

internal static class Program {
    private static int Main(string[] args) {
        string state = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bcdedit_state.txt");
        string cmd = string.Join(" ", args);
        if (cmd == "/enum {current}") {
            string on = File.Exists(state) ? File.ReadAllText(state).Trim() : "No";
            Console.WriteLine("Windows Boot Loader");
            Console.WriteLine("-------------------");
            Console.WriteLine("identifier              {current}");
            // The description is fixed here, and only these lines are printed. Real bcdedit prints
            // the entry's own values and many more fields.
            Console.WriteLine("description             Windows 10");
            Console.WriteLine("testsigning             " + on);
            return 0;
        }
        if (cmd == "/set testsigning on" || cmd == "/set testsigning off") {
            File.WriteAllText(state, args[2] == "on" ? "Yes" : "No");
            Console.WriteLine("testsigning 已设为 " + args[2] + "，重启后生效。");
            return 0;
        }
        Console.Error.WriteLine("参数错误：" + cmd);
        return 1;
    }
}
