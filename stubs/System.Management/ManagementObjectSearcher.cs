// 替身：Windows 的 WMI 设备列表（System.Management），只有 MainForm.PnpPresent() 调用的部分。
// Win32_PnPEntity 就是 usbip 替身挂载的设备（本目录 usbip_ports.txt：端口、bus id、名称、主机）；
// Get() 返回 Name 符合查询里 LIKE 模式（% 为任意文字）的设备。
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management {
    /// <summary>
    /// The real ManagementObject exposes WMI properties through an indexer, but this one has no
    /// members.
    /// </summary>
    public sealed class ManagementObject {
    }

    public sealed class ManagementObjectCollection : List<ManagementObject> {
    }

    public sealed class ManagementObjectSearcher : IDisposable {
        private readonly string _query;

        public ManagementObjectSearcher(string query) { _query = query; }

        public ManagementObjectCollection Get() {
            Match m = Regex.Match(_query, @"FROM\s+Win32_PnPEntity\s+WHERE\s+Name\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase);
            // The real searcher runs any WQL query; this one throws for every other query.
            if (!m.Success) throw new NotSupportedException("替身只支持按 Name LIKE 查 Win32_PnPEntity：" + _query);
            var like = new Regex("^" + Regex.Escape(m.Groups[1].Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
            var found = new ManagementObjectCollection();
            string ports = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usbip_ports.txt");
            if (File.Exists(ports)) {
                foreach (string ln in File.ReadAllLines(ports)) {
                    string[] cols = ln.Split('\t');
                    if (cols.Length > 2 && like.IsMatch(cols[2])) found.Add(new ManagementObject());
                }
            }
            return found;
        }

        public void Dispose() { }
    }
}
