/*
 * Drives MainForm end to end with xUnit, reaching its private controls and watch timer through
 * reflection. The usbip, bcdedit and certutil stub executables and a separate device process
 * imitate the system, and all of their state lives in text files in the base directory. Every test
 * shares those files and TCP port 3241, so parallel runs are switched off. The constructor deletes
 * the files, and Dispose stops the device process. Work the form does on timers or callbacks only
 * advances while Pump runs the message loop, so each check after a click waits through Pump.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests : IDisposable {
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// This is the running device stub, or null when none was started. Device(false) is the only
    /// place that ends it.
    /// </summary>
    private Process _device;

    // 每个测试从干净的替身状态开始，设备替身未运行；和启动命令一样在程序目录里跑（bcdedit、certutil 从这里找）
    public MainFormTests() {
        Environment.CurrentDirectory = Dir;
        // File.Delete raises no error for a missing file, so this works on a fresh directory.
        // usbdap_target.txt holds the IP the form remembers between starts.
        foreach (string f in new[] { "usbdap_target.txt", "usbip_ports.txt", "usbip_driver.txt", "bcdedit_state.txt", "certutil_state.txt" }) File.Delete(Path.Combine(Dir, f));
    }

    // 驱动已装好、测试模式已开（用替身自己的命令）
    private static void Installed() {
        // With usbip_driver.txt present and bcdedit_state.txt set to Yes, the usbip stub's
        // DriverProblem returns null, so attach and port succeed.
        Run("usbip.exe", "install");
        Run("bcdedit.exe", "/set testsigning on");
    }

    /// <summary>
    /// xUnit calls this after every test, even a failing one. This keeps a device process from
    /// holding port 3241 into the next test.
    /// </summary>
    public void Dispose() { Device(false); }

    // 启停调试器替身（127.0.0.1:3241）
    private void Device(bool on) {
        if (!on) {
            // WaitForExit makes sure the port is released before another Device(true) starts a new
            // listener.
            if (_device != null) { _device.Kill(); _device.WaitForExit(); _device = null; }
            return;
        }
        _device = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "device.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
        // Each Reachable probe connects and closes without sending a line. The device stub reads
        // null for that and drops the connection.
        Assert.True(Pump(() => Reachable(), 10000), "设备替身没起来");
    }

    private static bool Reachable() {
        // Until the stub's listener starts, the connect is refused with a SocketException, so Pump
        // keeps polling.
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
        // If MainForm renames one of these private fields, GetField returns null and the call
        // throws NullReferenceException. The names here must follow the form.
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    private static string Log(MainForm f) { return Get<TextBox>(f, "_log").Text; }
    private static string State(MainForm f) { return Get<Label>(f, "_state").Text; }

    // 跑消息循环，直到条件成立或超时
    private static bool Pump(Func<bool> until, int ms) {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) {
            // DoEvents handles queued messages, including Timer ticks, so the form's background
            // steps can finish between the 20 ms sleeps.
            Application.DoEvents();
            if (until()) return true;
            Thread.Sleep(20);
        }
        // The condition is checked once more after the timeout. For example, with ms 10000 it gets
        // roughly 500 polls plus this final one.
        return until();
    }

    /// <summary>
    /// PerformClick only raises Click when the button can be selected, which needs a shown form and
    /// an enabled button. That is why Open calls Show.
    /// </summary>
    private static void Click(MainForm f, string button) { Get<Button>(f, button).PerformClick(); }

    // 填 127.0.0.1，点「连接」，等到状态变成 state
    private static void Connect(MainForm f, string state = "已连接 ✓") {
        Get<TextBox>(f, "_ip").Text = "127.0.0.1";
        Click(f, "_connect");
        // The log is the failure message, so a timed-out connect shows every step the form wrote.
        Assert.True(Pump(() => State(f) == state, 30000), Log(f));
    }

    private static string Run(string exe, string args) {
        var si = new ProcessStartInfo(Path.Combine(Dir, exe), args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(si)) {
            // Output is read to the end before WaitForExit. Otherwise a child that fills the pipe
            // buffer would block while the test waits for it to exit.
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return o;
        }
    }

    // 点测试模式链接；弹出的消息框由定时器按下 button（找不到就关掉它）
    private static void ClickTestLink(MainForm f, string button) {
        bool pressed = false;
        var t = new System.Windows.Forms.Timer { Interval = 200 };
        t.Tick += delegate {
            // Any open form other than MainForm is taken to be the box. If it has no top-level
            // button with that text, it is closed and pressed stays false.
            foreach (Form box in Application.OpenForms) {
                if (box is MainForm) continue;
                foreach (Control c in box.Controls) if (c is Button && c.Text == button) { t.Stop(); pressed = true; ((Button)c).PerformClick(); return; }
                box.Close();
                return;
            }
        };
        t.Start();
        LinkLabel link = Get<LinkLabel>(f, "_testLink");
        // LinkLabel has no public way to raise LinkClicked, so the protected OnLinkClicked is
        // invoked. The call returns only after the handler and its modal box are done, while the
        // timer keeps ticking in the box's loop.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        t.Stop();
        Assert.True(pressed, "没有弹出带「" + button + "」的消息框");
    }

    /// <summary>
    /// This returns the bcdedit stub's stored Yes or No. It throws if test signing was never set.
    /// </summary>
    private static string TestSigning() { return File.ReadAllText(Path.Combine(Dir, "bcdedit_state.txt")); }

    [Fact]
    public void StartShowsLastIpOrDefault() {
        // The trailing newline checks that the form trims the stored IP.
        File.WriteAllText(Path.Combine(Dir, "usbdap_target.txt"), "127.0.0.1\n");
        MainForm f = Open();
        Assert.Equal("127.0.0.1", Get<TextBox>(f, "_ip").Text);
        Assert.StartsWith("[i] 首次使用会自动安装驱动", Log(f));
        Close(f);
        File.Delete(Path.Combine(Dir, "usbdap_target.txt"));
        f = Open();
        Assert.Equal("192.168.1.35", Get<TextBox>(f, "_ip").Text);
        Assert.True(Pump(() => Get<LinkLabel>(f, "_testLink").Text == "测试模式：未开启（多数机器不需要）", 10000), Log(f));
        Assert.Contains("[i] Windows 测试模式：未开启", Log(f));
        Close(f);
        // This changes only bcdedit_state.txt, so the reopened form must read the state again at
        // start.
        Run("bcdedit.exe", "/set testsigning on");
        f = Open();
        Assert.True(Pump(() => Get<LinkLabel>(f, "_testLink").Text == "测试模式：已开启（点此退出）", 10000), Log(f));
        Assert.Contains("[i] Windows 测试模式：已开启", Log(f));
        Close(f);
    }

    [Fact]
    public void FirstConnectInstallsDriverThenAsksForReboot() {
        Device(true);
        MainForm f = Open();
        // Without Installed there is no driver file. Connect therefore goes through install,
        // certificate import and enabling test signing, and still ends with the install-failed
        // state.
        Connect(f, "驱动安装失败");
        Assert.Contains("[*] 驱动未就绪，开始安装…", Log(f));
        Assert.Contains("[*] 安装 usbip VHCI 驱动…", Log(f));
        Assert.Contains("[!] 驱动未加载", Log(f));
        Assert.Contains("[!] 已开启测试模式，**请重启电脑**", Log(f));
        Assert.Equal("Yes", TestSigning());
        // 两个存储都只加了测试证书的公开部分（certutil 替身不认带私钥的 pfx 导入）
        string thumb = new X509Certificate2(Path.Combine(Dir, "usbip_test.pfx"), "usbip").Thumbprint;
        // The order is checked as well: Root is written before TrustedPublisher, both with the
        // same thumbprint.
        Assert.Equal(new[] { "Root\t" + thumb, "TrustedPublisher\t" + thumb }, File.ReadAllLines(Path.Combine(Dir, "certutil_state.txt")));
        // The stubs need no restart. Once the driver file exists and test signing is Yes, this
        // second connect attaches.
        Connect(f);
        Close(f);
    }

    [Fact]
    public void TestModeLinkTurnsTestSigningOff() {
        MainForm f = Open();
        // There is no bcdedit_state.txt yet, so the form reports test signing as off and must not
        // write the file.
        ClickTestLink(f, "OK");            // 没开：只提示
        Assert.False(File.Exists(Path.Combine(Dir, "bcdedit_state.txt")));
        Installed();
        // Answering No must leave test signing on. Only the Yes answer below writes No.
        ClickTestLink(f, "No");
        Assert.Equal("Yes", TestSigning());
        ClickTestLink(f, "Yes");
        Assert.True(Pump(() => Get<LinkLabel>(f, "_testLink").Text == "测试模式：已关闭（重启生效）", 10000), Log(f));
        Assert.Contains("[ok] 已关闭测试模式 —— **重启后生效**", Log(f));
        Assert.Equal("No", TestSigning());

        Device(true);                      // 驱动装了但没加载：连接时重新开测试模式
        Connect(f, "驱动安装失败");
        Assert.Equal("Yes", TestSigning());
        Close(f);
    }

    [Fact]
    public void ConnectAttachesDeviceOrSaysWhyNot() {
        MainForm f = Open();
        // Input that is only a space counts as empty and must be rejected before any connect
        // starts.
        Get<TextBox>(f, "_ip").Text = " ";
        Click(f, "_connect");
        Assert.Contains("[x] 请先填调试器 IP", Log(f));
        Get<TextBox>(f, "_ip").Text = "127.0.0.1";
        Click(f, "_connect");
        Assert.True(Pump(() => State(f) == "设备不可达（会自动重试）", 10000), Log(f));
        Assert.Contains("[x] 127.0.0.1:3241 连不上", Log(f));
        Close(f);

        Installed();
        Device(true);
        // This attaches port 0 before the form opens. It uses port 3241, the device stub's port,
        // because the usbip stub defaults to 3240.
        Run("usbip.exe", "--tcp-port 3241 attach -r 127.0.0.1 -b 1-1");   // 上次留下的挂载
        f = Open();
        Connect(f);
        Assert.Contains("[ok] 127.0.0.1:3241 可达", Log(f));
        Assert.Contains("[i] usbip: attached 1-1", Log(f));
        Assert.Contains("[ok] 已连接", Log(f));
        // The connect must end with exactly one port line, so the earlier attach is not left
        // beside a new one.
        Assert.Single(File.ReadAllLines(Path.Combine(Dir, "usbip_ports.txt")));
        // The form saves the IP without a trailing newline after a successful connect.
        Assert.Equal("127.0.0.1", File.ReadAllText(Path.Combine(Dir, "usbdap_target.txt")));
        Close(f);
    }

    [Fact]
    public void StatusShowsDeviceAndPorts() {
        Installed();
        Device(true);
        MainForm f = Open();
        Connect(f);
        Click(f, "_status");
        // This text comes from the usbip stub's port listing, which formats the port number as two
        // digits.
        Assert.True(Pump(() => Log(f).Contains("Port 00: 1-1"), 10000), Log(f));
        // The device-tree check goes through the ManagementObjectSearcher stub, which matches
        // names in usbip_ports.txt.
        Assert.Contains("[*] 设备树：有 CMSIS-DAP ✓", Log(f));
        Close(f);
    }

    [Fact]
    public void DetachDropsPortsAndStopsReattach() {
        Installed();
        Device(true);
        MainForm f = Open();
        Connect(f);
        Click(f, "_detach");
        Assert.True(Pump(() => State(f) == "空闲", 20000), Log(f));
        // This only runs the message loop for four seconds, giving the watch timer time to
        // reconnect if it wrongly would.
        Pump(() => false, 4000);
        Assert.DoesNotContain("自动重连", Log(f));
        Assert.Equal("空闲", State(f));
        Click(f, "_status");
        Assert.True(Pump(() => Log(f).Contains("没有 CMSIS-DAP"), 10000), Log(f));
        Assert.DoesNotContain("Port 0", Run("usbip.exe", "--tcp-port 3241 port"));
        Close(f);
    }

    [Fact]
    public void AutoReconnectFollowsDevicePower() {
        Installed();
        Device(true);
        MainForm f = Open();
        Connect(f);
        // Killing the stub makes the device unreachable. The form's watch timer must then notice
        // and detach on its own.
        Device(false);
        Assert.True(Pump(() => State(f) == "设备离线，等待重连…", 20000), Log(f));
        Assert.Contains("[!] 调试器已断电或离线", Log(f));
        Assert.Contains("[!] 自动清理挂载", Log(f));
        Assert.DoesNotContain("Port 0", Run("usbip.exe", "--tcp-port 3241 port"));

        // With auto unchecked, the device coming back must not trigger a reconnect. Checking it
        // again below must trigger one.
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
