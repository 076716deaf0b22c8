// 替身：usbip-win 的 usbip.exe（USB/IP 客户端 + VHCI 虚拟 USB 主控，本机上没有）。
// 只有 MainForm 用到的命令：[--tcp-port P] attach -r HOST -b BUSID | detach -p N | port，以及 install。
// 已挂载的设备记在本目录 usbip_ports.txt，一行一个：端口、bus id、设备名、主机（Tab 分隔）；
// install 过的驱动记在 usbip_driver.txt。驱动是测试签名的：bcdedit 替身开了测试模式才加载。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

internal static class Program {
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string PortsFile = Path.Combine(Dir, "usbip_ports.txt");
    private static readonly string DriverFile = Path.Combine(Dir, "usbip_driver.txt");

    private static int Main(string[] args) {
        int tcpPort = 3240;
        int i = 0;
        if (args.Length > 1 && args[0] == "--tcp-port") { tcpPort = int.Parse(args[1]); i = 2; }
        string cmd = args.Length > i ? args[i] : "";
        SortedDictionary<int, string> ports = Load();
        string driver = DriverProblem();
        // Here, whether the driver is ready depends on two text files and applies at once. For the
        // real test-signed VHCI driver, Windows applies a test-signing change only after a
        // restart.
        if (driver != null && (cmd == "attach" || cmd == "port")) { Console.Error.WriteLine("error: " + driver); return 1; }
        switch (cmd) {
            case "install":
                File.WriteAllText(DriverFile, "installed");
                Console.WriteLine("usbip: VHCI 驱动已安装（测试签名）");
                return 0;
            case "attach": {
                string host = Option(args, "-r"), busId = Option(args, "-b");
                string name;
                try {
                    // Attaching only swaps one text line and records the reply in a file. Real
                    // usbip imports the device over the binary USB/IP protocol and plugs it into
                    // the virtual host controller.
                    using (var c = new TcpClient(host, tcpPort)) {
                        NetworkStream s = c.GetStream();
                        new StreamWriter(s) { AutoFlush = true }.WriteLine(busId);
                        name = new StreamReader(s).ReadLine();
                    }
                } catch (Exception ex) {
                    Console.Error.WriteLine("error: cannot connect to " + host + ":" + tcpPort + ": " + ex.Message);
                    return 1;
                }
                if (name == null || name.StartsWith("error")) {
                    Console.Error.WriteLine("error: " + host + " refused bus id " + busId + (name == null ? "" : " (" + name + ")"));
                    return 1;
                }
                int p = 0;
                while (ports.ContainsKey(p)) p++;
                if (p > 3) { Console.Error.WriteLine("error: no free port"); return 1; }
                ports[p] = busId + "\t" + name + "\t" + host;
                Save(ports);
                Console.WriteLine("usbip: attached " + busId + " from " + host + " to port " + p);
                return 0;
            }
            case "detach": {
                int p = int.Parse(Option(args, "-p"));
                if (!ports.Remove(p)) { Console.Error.WriteLine("error: port " + p + " is not in use"); return 1; }
                Save(ports);
                Console.WriteLine("usbip: port " + p + " detached");
                return 0;
            }
            case "port":
                Console.WriteLine("Imported USB devices");
                Console.WriteLine("====================");
                foreach (KeyValuePair<int, string> kv in ports) {
                    string[] c = kv.Value.Split('\t');
                    Console.WriteLine(string.Format("Port {0:00}: {1} \"{2}\" from {3}", kv.Key, c[0], c[1], c[2]));
                }
                return 0;
        }
        Console.Error.WriteLine("error: unknown command " + cmd);
        return 1;
    }

    private static string DriverProblem() {
        if (!File.Exists(DriverFile)) return "VHCI driver not installed";
        string bcd = Path.Combine(Dir, "bcdedit_state.txt");
        if (!File.Exists(bcd) || File.ReadAllText(bcd).Trim() != "Yes") return "VHCI driver not loaded (test-signed, test signing is off)";
        return null;
    }

    private static string Option(string[] args, string name) {
        int k = Array.IndexOf(args, name);
        return k >= 0 && k + 1 < args.Length ? args[k + 1] : null;
    }

    private static SortedDictionary<int, string> Load() {
        var ports = new SortedDictionary<int, string>();
        if (File.Exists(PortsFile)) {
            foreach (string ln in File.ReadAllLines(PortsFile)) {
                int tab = ln.IndexOf('\t');
                if (tab > 0) ports[int.Parse(ln.Substring(0, tab))] = ln.Substring(tab + 1);
            }
        }
        return ports;
    }

    private static void Save(SortedDictionary<int, string> ports) {
        var lines = new List<string>();
        foreach (KeyValuePair<int, string> kv in ports) lines.Add(kv.Key + "\t" + kv.Value);
        File.WriteAllLines(PortsFile, lines);
    }
}
