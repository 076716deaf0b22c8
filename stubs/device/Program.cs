// 替身：网络 CMSIS-DAP 调试器（本机上没有这台设备）。在 127.0.0.1:3241 上导出一个 USB 设备，
// bus id 1-1。usbip 替身连上来发一行 bus id，这里回一行设备名；未知 bus id 回 error:；
// 只连一下就断（TcpProbe）的连接直接关掉。一直运行，直到被结束。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal static class Program {
    private const string BusId = "1-1";
    private const int Port = 3241;
    private const string Name = "CMSIS-DAP v2 (USB/IP 替身)";

    private static void Main() {
        var l = new TcpListener(IPAddress.Loopback, Port);
        l.Start();
        Console.WriteLine("device: 127.0.0.1:" + Port + " 导出 " + BusId + " " + Name);
        while (true) {
            TcpClient c = l.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
        }
    }

    private static void Serve(TcpClient c) {
        using (c) {
            try {
                NetworkStream s = c.GetStream();
                // Here the bus id arrives as one text line. Real USB/IP servers exchange binary
                // import request and reply messages.
                string busId = new StreamReader(s).ReadLine();
                if (busId == null) return;   // 探测：连上就断
                var w = new StreamWriter(s) { AutoFlush = true };
                w.WriteLine(busId == BusId ? Name : "error: no device on bus id " + busId);
            } catch (IOException) { }
        }
    }
}
