using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests : IDisposable {
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    private Process _device;

    // 每个测试从干净的替身状态开始，设备替身未运行
    public MainFormTests() {
        foreach (string f in new[] { "usbdap_target.txt", "usbip_ports.txt" }) File.Delete(Path.Combine(Dir, f));
    }

    public void Dispose() { Device(false); }

    // 启停调试器替身（127.0.0.1:3241）
    private void Device(bool on) {
        if (!on) {
            if (_device != null) { _device.Kill(); _device.WaitForExit(); _device = null; }
            return;
        }
        _device = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "device.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        Assert.True(Pump(() => Reachable(), 10000), "设备替身没起来");
    }

    private static bool Reachable() {
        try { using (new TcpClient("127.0.0.1", 3241)) return true; } catch (SocketException) { return false; }
    }

    // 与 Program.cs 一样创建窗口，并显示出来
    private static MainForm Open() {
        var f = new MainForm();
        f.Show();
        return f;
    }

    // 关窗口前停掉它的守护定时器，免得它在后面的测试里继续跑
    private static void Close(MainForm f) {
        Get<System.Windows.Forms.Timer>(f, "_watch").Stop();
        f.Dispose();
    }

    private static T Get<T>(MainForm f, string name) {
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    private static string Log(MainForm f) { return Get<TextBox>(f, "_log").Text; }
    private static string State(MainForm f) { return Get<Label>(f, "_state").Text; }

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

    private static void Click(MainForm f, string button) { Get<Button>(f, button).PerformClick(); }

    private static void Connect(MainForm f) {
        Get<TextBox>(f, "_ip").Text = "127.0.0.1";
        Click(f, "_connect");
        Assert.True(Pump(() => State(f) == "已连接 ✓", 30000), Log(f));
    }

    private static string Usbip(string args) {
        var si = new ProcessStartInfo(Path.Combine(Dir, "usbip.exe"), args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(si)) {
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }

    [Fact]
    public void StartShowsLastIpOrDefault() {
        File.WriteAllText(Path.Combine(Dir, "usbdap_target.txt"), "127.0.0.1\n");
        MainForm f = Open();
        Assert.Equal("127.0.0.1", Get<TextBox>(f, "_ip").Text);
        Assert.StartsWith("[i] 首次使用会自动安装驱动", Log(f));
        Close(f);
        File.Delete(Path.Combine(Dir, "usbdap_target.txt"));
        f = Open();
        Assert.Equal("192.168.1.35", Get<TextBox>(f, "_ip").Text);
        Close(f);
    }

    [Fact]
    public void ConnectAttachesDeviceOrSaysWhyNot() {
        MainForm f = Open();
        Get<TextBox>(f, "_ip").Text = " ";
        Click(f, "_connect");
        Assert.Contains("[x] 请先填调试器 IP", Log(f));
        Get<TextBox>(f, "_ip").Text = "127.0.0.1";
        Click(f, "_connect");
        Assert.True(Pump(() => State(f) == "设备不可达（会自动重试）", 10000), Log(f));
        Assert.Contains("[x] 127.0.0.1:3241 连不上", Log(f));
        Close(f);

        Device(true);
        Usbip("--tcp-port 3241 attach -r 127.0.0.1 -b 1-1");   // 上次留下的挂载
        f = Open();
        Connect(f);
        Assert.Contains("[ok] 127.0.0.1:3241 可达", Log(f));
        Assert.Contains("[i] usbip: attached 1-1", Log(f));
        Assert.Contains("[ok] 已连接", Log(f));
        Assert.Single(File.ReadAllLines(Path.Combine(Dir, "usbip_ports.txt")));
        Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(Dir, "usbdap_target.txt")));
        Close(f);
    }

    [Fact]
    public void StatusShowsDeviceAndPorts() {
        Device(true);
        MainForm f = Open();
        Connect(f);
        Click(f, "_status");
        Assert.True(Pump(() => Log(f).Contains("Port 00: 1-1"), 10000), Log(f));
        Assert.Contains("[*] 设备树：有 CMSIS-DAP ✓", Log(f));
        Close(f);
    }

    [Fact]
    public void DetachDropsPortsAndStopsReattach() {
        Device(true);
        MainForm f = Open();
        Connect(f);
        Click(f, "_detach");
        Assert.True(Pump(() => State(f) == "空闲", 20000), Log(f));
        Pump(() => false, 4000);
        Assert.DoesNotContain("自动重连", Log(f));
        Assert.Equal("空闲", State(f));
        Click(f, "_status");
        Assert.True(Pump(() => Log(f).Contains("没有 CMSIS-DAP"), 10000), Log(f));
        Assert.DoesNotContain("Port 0", Usbip("--tcp-port 3241 port"));
        Close(f);
    }

    [Fact]
    public void AutoReconnectFollowsDevicePower() {
        Device(true);
        MainForm f = Open();
        Connect(f);
        Device(false);
        Assert.True(Pump(() => State(f) == "设备离线，等待重连…", 20000), Log(f));
        Assert.Contains("[!] 调试器已断电或离线", Log(f));
        Assert.Contains("[!] 自动清理挂载", Log(f));
        Assert.DoesNotContain("Port 0", Usbip("--tcp-port 3241 port"));

        Get<CheckBox>(f, "_auto").Checked = false;
        Device(true);
        Pump(() => false, 4000);
        Assert.DoesNotContain("自动重连", Log(f));

        Get<CheckBox>(f, "_auto").Checked = true;
        Assert.True(Pump(() => State(f) == "已连接 ✓", 20000), Log(f));
        Assert.Contains("[*] 自动重连 127.0.0.1 …", Log(f));
        Assert.Contains("[ok] 设备在线", Log(f));
        Close(f);
    }
}
