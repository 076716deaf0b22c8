/*
 * A WinForms window that makes a networked CMSIS-DAP debug probe appear in Windows by running
 * usbip.exe as a child process. Clicking Connect saves the address and probes TCP port 3241. It
 * installs the VHCI driver when the usbip "port" query reports a problem, detaches ports 0–3,
 * starts an attach, and polls WMI for a PnP device whose name contains CMSIS-DAP. Once the user
 * has asked to connect, a one-second timer re-probes in the background: it clears ports after two
 * failed probes and re-attaches when the network answers but the device is gone. The shared flags
 * (_busy, _watching, _present, _attached, _netFail) coordinate the UI thread, the Busy task and
 * the watch task, and worker threads reach the controls only through Append and SetState.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
/// <summary>调试器一键连接器。
///
/// 目标：把「ADB / USB 转发 / 驱动安装」这些对电工很恐怖的词，全部藏在一个按钮后面。
/// 电工只需要：打开 USB调试器一键连接.exe，填 IP（默认 192.168.1.35），点「连接」。
/// 拔插调试器后，程序会自动重连（最多等 3 秒），电工基本无感。
///
/// 首次使用会自动：装 usbip VHCI 驱动（必要时开测试模式，要求重启一次）。
/// </summary>


internal sealed class MainForm : Form {
    /// <summary>
    /// Remote bus id passed as "-b" to every attach command, both from DoConnect and from the
    /// watcher.
    /// </summary>
    private const string BusId = "1-1";
    /// <summary>
    /// Used both as the "--tcp-port" argument on every usbip call and as the port TcpProbe connects
    /// to.
    /// </summary>
    private const int Port = 3241;
    /// <summary>
    /// Plain-text file in the program directory that holds only the last address the user connected
    /// to.
    /// </summary>
    private const string IniName = "usbdap_target.txt";

    private string _usbip;
    /// <summary>
    /// Set by Busy and cleared on the UI thread after the work finishes; while it is set, Watch
    /// does nothing and further Busy calls are dropped.
    /// </summary>
    private bool _busy;
    private bool _wantConnected;   // 电工是否点击过「连接」
    private bool _present;         // 设备是否在线（probe 可达）
    private bool _attached;        // 是否已把设备挂载进来
    /// <summary>
    /// Written only by the watch task. It resets to 0 on any successful probe, so cleanup needs two
    /// consecutive failures, roughly two timer ticks.
    /// </summary>
    private int _netFail;          // 连续探测失败次数
    private bool _watching;        // 上一轮守护探测还没跑完

    private readonly TextBox _ip = new TextBox();
    private readonly Button _connect = new Button();
    private readonly Button _detach = new Button();
    private readonly Button _status = new Button();
    private readonly CheckBox _auto = new CheckBox();
    private readonly TextBox _log = new TextBox();
    private readonly Label _state = new Label();
    private readonly LinkLabel _testLink = new LinkLabel();
    private readonly System.Windows.Forms.Timer _watch = new System.Windows.Forms.Timer();
    /// <summary>
    /// Starts at MinValue so the first 3-second debounce check in Watch always passes.
    /// </summary>
    private DateTime _lastAttach = DateTime.MinValue;

    public MainForm() {
        Text = "AI 无线调试器 · 一键连接";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 516);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Font = new Font("Microsoft YaHei UI", 9.5f);

        var lbl = new Label { Text = "调试器 IP：", Location = new Point(18, 22), AutoSize = true };
        _ip.Location = new Point(110, 18);
        _ip.Size = new Size(180, 28);
        // The default is used only when the file is missing or unreadable; an existing empty file
        // yields "" and leaves the box blank.
        _ip.Text = LoadLastIp() ?? "192.168.1.35";

        _connect.Text = "连接";
        _connect.Location = new Point(300, 16);
        _connect.Size = new Size(76, 32);
        _connect.Click += (s, e) => DoConnect();

        _detach.Text = "断开";
        _detach.Location = new Point(382, 16);
        _detach.Size = new Size(76, 32);
        _detach.Click += (s, e) => DoDetach();

        _status.Text = "查看状态";
        _status.Location = new Point(464, 16);
        _status.Size = new Size(88, 32);
        _status.Click += (s, e) => DoStatus();

        _auto.Text = "自动重连";
        _auto.Checked = true;
        _auto.Location = new Point(560, 20);
        _auto.AutoSize = true;

        _state.Text = "空闲";
        _state.Location = new Point(18, 56);
        _state.Size = new Size(604, 24);
        _state.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
        _state.ForeColor = Color.SteelBlue;

        _log.Location = new Point(18, 84);
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Size = new Size(604, 368);
        _log.BackColor = Color.White;
        _log.Font = new Font("Consolas", 9f);
        _log.Text = "[i] 首次使用会自动安装驱动（弹一次 UAC，可能要求重启一次）" + Environment.NewLine;

        _testLink.Text = "测试模式：检测中…";
        _testLink.Location = new Point(18, 462);
        _testLink.AutoSize = true;
        _testLink.LinkColor = Color.SteelBlue;
        _testLink.LinkClicked += (s, e) => DoTestMode();

        Controls.AddRange(new Control[] { lbl, _ip, _connect, _detach, _status, _auto, _state, _log, _testLink });

        // When usbip.exe is not found, only Connect is disabled; the other buttons stay clickable.
        _usbip = FindUsbip();
        if (_usbip == null) {
            Append("[x] 找不到 usbip.exe —— 请把它放在本程序同目录（或子目录 usbip-win\\）");
            _connect.Enabled = false;
        }
        else Append("[i] usbip = " + _usbip);

        // 初始化时检测测试模式状态（给状态链接赋值）
        Task.Run(() => { bool on = TestSigningOn(); BeginInvoke(new Action(delegate { _testLink.Text = on ? "测试模式：已开启（点此退出）" : "测试模式：未开启（多数机器不需要）"; Append(on ? "[i] Windows 测试模式：已开启" : "[i] Windows 测试模式：未开启（多数机器不需要；驱动加载失败时才需要开）"); })); });

        // A WinForms timer ticks on the UI thread, so Watch can read _ip and _auto directly before
        // it hands work to a pool thread.
        _watch.Interval = 1000;
        _watch.Tick += (s, e) => Watch();
        _watch.Start();
    }

    // 自动守护：每 1s 探测一次设备，离线就清理挂载，在线但未挂载就重连；后台任务，绝不弹 UAC
    private void Watch() {
        if (_watching) return;             // 一次只跑一轮，免得几轮同时改标志和计数
        if (_busy) return;                 // 正在连接/安装，让那边干
        if (!_wantConnected) return;       // 只有电工点过「连接」才守护
        if (!_auto.Checked) return;
        // The address is read here on the UI thread because the background delegate below must not
        // touch controls.
        string ip = (_ip.Text ?? "").Trim();
        if (ip.Length == 0) return;
        if (!SafeHost(ip)) return;
        // Cleared by the ContinueWith whether the delegate returns early or finishes, so the next
        // tick can run.
        _watching = true;
        Task.Run(delegate {
            // An 800 ms timeout keeps a failed probe within about one timer interval.
            if (!TcpProbe(ip, Port, 800)) {   // 设备断电 / 拔了
                _netFail++;
                // Testing for exactly 2 logs the offline message once per outage instead of on
                // every later failed tick.
                if (_netFail == 2) Append(string.Format("[!] 调试器已断电或离线（{0} 不可达）", Port));
                if (_netFail >= 2 && (_attached || _present)) {   // 彻底离线才清残留，短暂抖动不动
                    _present = false; _attached = false;
                    Append("[!] 自动清理挂载，等待设备重新上电…");
                    // Ports 0 to 3 are detached one after another with 3 s each, so this can take
                    // up to 12 s; _watching stays set meanwhile, so rounds never overlap.
                    for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);
                }
                if (_netFail >= 2) SetState("设备离线，等待重连…", Color.DarkOrange);
                return;
            }
            _netFail = 0;
            // The network is up; what remains is whether Windows sees the device. Transitioning
            // from absent to present logs once and flips the state label.
            if (PnpPresent()) {
                // _attached is set from the PnP check alone, because the attach result is never
                // checked.
                if (!_present) { _present = true; _attached = true; Append("[ok] 设备在线"); SetState("已连接 ✓", Color.SeaGreen); }
            } else {
                _present = false;
                // Example: with an attach started at t=0, the ticks at t=1 and t=2 return here,
                // and a retry can first happen at t≥3. Because the attach is fire-and-forget, this
                // is what spaces out attempts.
                if ((DateTime.Now - _lastAttach).TotalSeconds < 3) return;   // 防抖：刚挂过
                if (!_wantConnected || _busy) return;   // 探测期间电工点了「断开」或「连接」
                _lastAttach = DateTime.Now;
                SetState("检测到设备，自动重连…", Color.SteelBlue);
                Append("[*] 自动重连 " + ip + " …");
                // The StringBuilder is discarded; the attach output reaches the user only through
                // the log lines StartCaptured appends.
                StartCaptured("--tcp-port " + Port + " attach -r " + ip + " -b " + BusId, new StringBuilder());
            }
        }).ContinueWith(t => _watching = false);
    }

    // PnP 实际判据（不依赖 usbip port 输出）
    private static bool PnpPresent() {
        try {
            // WQL LIKE with % on both sides matches the name anywhere; the first returned row is
            // enough to answer true.
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%CMSIS-DAP%'")) {
                foreach (ManagementObject _ in s.Get()) return true;
            }
        } catch { }
        return false;
    }

    // 地址会拼进 usbip 的命令行参数，不能含空白或引号
    private static bool SafeHost(string ip) {
        foreach (char ch in ip) if (char.IsWhiteSpace(ch) || ch == '"') return false;
        return true;
    }

    /// <summary>
    /// Runs the whole sequence on a pool thread through Busy: network probe, driver check and
    /// install, port cleanup, attach, then a 10-second PnP poll.
    /// </summary>
    private void DoConnect() {
        string ip = (_ip.Text ?? "").Trim();
        if (ip.Length == 0) { Append("[x] 请先填调试器 IP"); return; }
        if (!SafeHost(ip)) { Append("[x] 调试器 IP 格式不对"); return; }
        // Saved before probing, so an address that is currently unreachable is still remembered
        // for next start.
        SaveLastIp(ip);
        // Set before the probe so that, if this attempt fails on the network, the watcher keeps
        // retrying once Busy releases.
        _wantConnected = true;
        Busy("连接中…", delegate {
            // 1) 先探一下网络
            SetState("检查网络…", Color.SteelBlue);
            if (!TcpProbe(ip, Port, 1500)) {
                Append("[x] " + ip + ":" + Port + " 连不上（1.5 秒内无响应）");
                Append("     1) 浏览器 http://" + ip + "/ 能否打开  2) IP 是否正确  3) 防火墙放行 " + Port);
                SetState("设备不可达（会自动重试）", Color.Firebrick);
                return;
            }
            Append("[ok] " + ip + ":" + Port + " 可达");
            // 2) 驱动 ready？没有→装（内联，弹一次 UAC，可能要重启）
            if (!DriverReady()) {
                SetState("安装驱动…（可能 1-2 分钟）", Color.DarkOrange);
                Append("[*] 驱动未就绪，开始安装…");
                if (!InstallDriver(Path.GetDirectoryName(_usbip))) {
                    Append("[x] 驱动未就绪（见上面的提示；若已开启测试模式，请重启后再点「连接」）");
                    SetState("驱动安装失败", Color.Firebrick);
                    // Cleared so the watcher does not keep attaching without a working driver; the
                    // user must click Connect again.
                    _wantConnected = false;
                    return;
                }
                Append("[ok] 驱动安装完成（若要求重启，请重启一次）");
            }
            // 3) 先清残留 → attach
            Append("[*] 清理残留挂载…");
            // Stale attachments on ports 0–3 are removed first, the same sweep used by the watcher
            // and DoDetach.
            for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);
            Append("[*] 正在连接 " + ip + " …");
            // Stamping the time here makes the watcher's 3 s debounce skip a second attach while
            // this one is still settling.
            _lastAttach = DateTime.Now;
            StartCaptured("--tcp-port " + Port + " attach -r " + ip + " -b " + BusId, new StringBuilder());
            // 4) 等 PnP 出现
            for (int i = 0; i < 25; i++) {
                Thread.Sleep(400);
                if (PnpPresent()) {
                    _present = true; _attached = true;
                    Append("[ok] 已连接 —— 设备已出现在 Windows 中，打开 Keil / pyOCD 即可");
                    SetState("已连接 ✓", Color.SeaGreen);
                    return;
                }
            }
            Append("[!] 10 秒内没看到设备出现；后台会继续自动重试（每 5 秒）");
            SetState("等待设备…", Color.DarkOrange);
        });
    }

    private void DoDetach() {
        // Cleared before Busy is asked, so the watcher stops at once even when Busy drops the
        // detach work because another action is running.
        _wantConnected = false;
        Busy("断开中…", delegate {
            Append("[*] 断开并清理…");
            for (int p = 0; p <= 3; p++) Run("--tcp-port " + Port + " detach -p " + p, 3000);
            _present = false; _attached = false;
            Append("[ok] 已断开（如需再连，点「连接」）");
            SetState("空闲", Color.SteelBlue);
        });
    }

    private void DoStatus() {
        Busy("读取状态…", delegate {
            // Reports only the WMI device check and the raw "port" output; no flags are changed
            // here.
            Append("[*] 设备树：" + (PnpPresent() ? "有 CMSIS-DAP ✓" : "没有 CMSIS-DAP"));
            Append("[*] usbip port：");
            Append(Run("--tcp-port " + Port + " port", 4000).Trim());
        });
    }

    private static bool TestSigningOn() {
        // A line counts as enabled only if it contains both "testsigning" and "Yes", compared
        // case-insensitively.
        string o = RunCapture("bcdedit.exe", "/enum {current}");
        foreach (string ln in o.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            if (ln.IndexOf("testsigning", StringComparison.OrdinalIgnoreCase) >= 0 &&
                ln.IndexOf("Yes", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    private void DoTestMode() {
        // Re-queries bcdedit rather than trusting the link text, which may be stale.
        if (!TestSigningOn()) {
            MessageBox.Show("当前没有开启测试模式。\r\n\r\n首次点「连接」时，程序会自动开启（需要重启一次）。",
                "测试模式", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DialogResult r = MessageBox.Show(
            "关闭 Windows 测试模式后：\r\n\r\n" +
            "  · 桌面右下角的“测试模式”水印消失\r\n" +
            "  · 但 USB/IP 的驱动是**测试签名**，重启后将**无法加载**\r\n" +
            "    ⇒ 无线调试器（USB 模式）会连不上，Keil 也看不到它\r\n\r\n" +
            "什么时候该关：不再用无线 USB 调试、要把电脑交回公司/客户时。\r\n" +
            "关掉后想再用：重新点「连接」即可自动开回来（仍需重启一次）。\r\n\r\n" +
            "确定现在关闭？",
            "退出测试模式", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r != DialogResult.Yes) return;
        Busy("关闭测试模式…", delegate {
            // The result is judged by re-reading the boot setting afterwards, not by parsing this
            // command's output.
            string o = RunCapture("bcdedit.exe", "/set testsigning off");
            if (o.Length > 0) Append(o.Trim());
            if (!TestSigningOn()) {
                Append("[ok] 已关闭测试模式 —— **重启后生效**");
                Append("     重启后 USB/IP 不可用；需要时点「连接」会自动开回来。");
                SetState("测试模式已关闭（重启生效）", Color.SteelBlue);
                BeginInvoke(new Action(delegate { _testLink.Text = "测试模式：已关闭（重启生效）"; }));
            } else Append("[!] 命令执行了但状态未变，请用管理员命令行确认：bcdedit /enum {current}");
        });
    }

    /// <summary>
    /// Runs one action at a time. A call made while another is running returns without doing
    /// anything, and the three buttons stay disabled until the finally block runs on the UI thread.
    /// Exceptions from the work are logged and shown as the error state instead of escaping the
    /// task.
    /// </summary>
    private void Busy(string stateText, Action work) {
        if (_busy) return;
        _busy = true;
        _connect.Enabled = _detach.Enabled = _status.Enabled = false;
        SetState(stateText, Color.SteelBlue);
        Task.Run(() => {
            try { work(); }
            catch (Exception ex) { Append("[x] " + ex.Message); SetState("出错", Color.Firebrick); }
            finally { BeginInvoke(new Action(delegate { _connect.Enabled = _detach.Enabled = _status.Enabled = true; _busy = false; })); }
        });
    }

    private void SetState(string s, Color c) {
        // Lets worker threads call this freely by re-posting the call to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action<string, Color>(SetState), s, c); return; }
        _state.Text = s; _state.ForeColor = c;
    }

    /// <summary>
    /// Checks only that a TCP connection can be opened. A timeout returns false without waiting for
    /// the connect to finish, and any socket exception also returns false.
    /// </summary>
    private static bool TcpProbe(string host, int port, int timeoutMs) {
        try {
            using (TcpClient c = new TcpClient()) {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                c.EndConnect(ar);
                return c.Connected;
            }
        } catch { return false; }
    }

    /// <summary>
    /// Runs an arbitrary program and returns stdout and stderr interleaved. The handlers fire on
    /// pool threads, hence the lock. The process is killed after 15 s, and the second parameterless
    /// WaitForExit lets the redirected streams finish before the text is read.
    /// </summary>
    private static string RunCapture(string exe, string args) {
        StringBuilder sb = new StringBuilder();
        try {
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process p = new Process()) {
                p.StartInfo = si;
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } }
                else p.WaitForExit();
            }
        } catch (Exception ex) { lock (sb) sb.AppendLine("error: " + ex.Message); }
        lock (sb) return sb.ToString();
    }

    /// <summary>
    /// Same capture scheme as RunCapture but always runs usbip.exe with a caller-chosen timeout,
    /// and appends an "error: timeout" line when killed. That line is what DriverReady treats as
    /// not ready.
    /// </summary>
    private string Run(string args, int timeoutMs) {
        StringBuilder sb = new StringBuilder();
        try {
            ProcessStartInfo si = new ProcessStartInfo(_usbip, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process p = new Process()) {
                p.StartInfo = si;
                p.OutputDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs)) {
                    try { p.Kill(); } catch { }
                    lock (sb) sb.AppendLine("error: timeout " + timeoutMs + " ms");
                }
                else p.WaitForExit();
            }
        } catch (Exception ex) { lock (sb) sb.AppendLine("error: " + ex.Message); }
        lock (sb) return sb.ToString();
    }

    /// <summary>
    /// Fire-and-forget start. The process object is owned by the task below, which disposes it, and
    /// each output line is also echoed to the log as it arrives.
    /// </summary>
    private void StartCaptured(string args, StringBuilder sink) {
        try {
            var si = new ProcessStartInfo(_usbip, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            var p = new Process { StartInfo = si };
            p.OutputDataReceived += (o, e) => { if (e.Data != null) { lock (sink) sink.AppendLine(e.Data); Append("[i] " + e.Data); } };
            p.ErrorDataReceived += (o, e) => { if (e.Data != null) { lock (sink) sink.AppendLine(e.Data); Append("[i] " + e.Data); } };
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            Task.Run(() => { using (p) p.WaitForExit(); });   // 退出、输出读完后释放进程句柄和管道
        } catch (Exception ex) { Append("[x] 启动 usbip 失败：" + ex.Message); }
    }

    // 驱动 ready 判据：port 输出不含「未安装/错误」即认为驱动可用
    private bool DriverReady() {
        // Any "error" anywhere in the text fails the check, including Run's own exception or
        // timeout lines, so a usbip that cannot start also counts as driver not ready.
        string o = Run("--tcp-port " + Port + " port", 4000);
        if (o.IndexOf("not installed", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (o.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    private bool InstallDriver(string workDir) {
        // The certificate file is looked up next to usbip.exe, because the caller passes the usbip
        // directory.
        string pfx = Path.Combine(workDir, "usbip_test.pfx");
        if (File.Exists(pfx)) {
            Append("[*] 信任测试证书（Root / TrustedPublisher）…");
            // Only the public certificate goes into the stores; the pfx's private key is not
            // imported. An unreadable pfx skips the import.
            string cer = Path.Combine(Path.GetTempPath(), "usbip_test.cer");
            try {
                File.WriteAllBytes(cer, new X509Certificate2(pfx, "usbip", X509KeyStorageFlags.EphemeralKeySet).Export(X509ContentType.Cert));
                // certutil's results are not checked; each call is capped at 30 s, and the
                // temporary .cer is removed afterwards.
                RunExternal("certutil.exe", "-f -addstore Root \"" + cer + "\"", 30000);
                RunExternal("certutil.exe", "-f -addstore TrustedPublisher \"" + cer + "\"", 30000);
                File.Delete(cer);
            } catch { }
        }
        Append("[*] 安装 usbip VHCI 驱动…");
        // Installation gets a two-minute timeout; any output it prints is copied into the log.
        string o = Run("install", 120000);
        if (o.Trim().Length > 0) Append(o.Trim());
        // A short pause before asking usbip again whether the driver is now usable.
        Thread.Sleep(500);
        if (DriverReady()) return true;
        return EnableTestSigning();   // 未 ready → 尝试开测试模式（调用处会提示重启）
    }

    // 静默开启 Windows 测试模式（USB/IP 驱动为测试签名，必需）；本轮总是返回 false
    private bool EnableTestSigning() {
        Append("[!] 驱动未加载 —— 需要开启 Windows 测试模式（USB/IP 驱动为测试签名）");
        // Success is decided by re-reading the boot setting, so a failure caused by missing rights
        // still shows up below.
        string o = RunCapture("bcdedit.exe", "/set testsigning on");
        if (o.Length > 0) Append(o.Trim());
        if (TestSigningOn()) {
            Append("[!] 已开启测试模式，**请重启电脑**，重启后再点「连接」；");
            Append("    Keil 里就能看到调试器。之后不想用可以点左下角退出测试模式。");
            SetState("需要重启一次（已开启测试模式）", Color.DarkOrange);
            return false;   // 本轮需重启
        }
        Append("[x] 开启测试模式失败（请用管理员命令行执行：bcdedit /set testsigning on）");
        return false;
    }

    // 静默起外部进程
    private static void RunExternal(string exe, string args, int timeoutMs) {
        try {
            var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process p = Process.Start(si)) {
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
            }
        } catch { }
    }

    private static string AppDir() {
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Candidates are tried in order (program directory, then usbip-win subfolders, then Program
    /// Files), and the first file that exists wins.
    /// </summary>
    private static string FindUsbip() {
        string d = AppDir();
        string[] paths = new[] { Path.Combine(d, "usbip.exe"), Path.Combine(d, "usbip-win", "usbip.exe"), Path.Combine(d, "usbip-win", "0.3.6-dev", "usbip.exe"), @"C:\Program Files\usbip-win\usbip.exe" };
        foreach (string p in paths) if (File.Exists(p)) return p;
        return null;
    }

    private static string IniPath() { return Path.Combine(AppDir(), IniName); }
    private static string LoadLastIp() {
        // The whole trimmed file content is taken as the address.
        try { string p = IniPath(); return File.Exists(p) ? File.ReadAllText(p).Trim() : null; } catch { return null; }
    }
    /// <summary>
    /// Write failures are ignored; connecting proceeds without the address being remembered.
    /// </summary>
    private static void SaveLastIp(string ip) { try { File.WriteAllText(IniPath(), ip); } catch { } }

    private void Append(string s) {
        // Same marshalling as SetState, so background code can log directly.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Append), s); return; }
        _log.AppendText(s + Environment.NewLine);
    }
}
