using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests {
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    // 与 Program.cs 一样创建窗口，并显示出来
    private static MainForm Open() {
        var f = new MainForm();
        f.Show();
        return f;
    }

    private static T Get<T>(MainForm f, string name) {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    private static string Log(MainForm f) { return Get<TextBox>(f, "_log").Text; }

    // 跑消息循环，直到条件成立或超时
    private static bool Pump(Func<bool> until, int ms) {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) {
            Application.DoEvents();
            if (until()) return true;
            Thread.Sleep(20);
        }
        return until();
    }

    [Fact]
    public void StartShowsLastIpOrDefault() {
        string ini = Path.Combine(Dir, "usbdap_target.txt");
        File.WriteAllText(ini, "127.0.0.1\n");
        using (var f = Open()) {
            Assert.Equal("127.0.0.1", Get<TextBox>(f, "_ip").Text);
            Assert.StartsWith("[i] 首次使用会自动安装驱动", Log(f));
            Assert.True(Pump(() => Log(f).Contains("Windows 测试模式"), 10000), Log(f));
        }
        File.Delete(ini);
        using (var f = Open()) Assert.Equal("192.168.1.35", Get<TextBox>(f, "_ip").Text);
    }
}
