/*
 * Row holds what the main list shows for one program: its grouping key, path and display name, the
 * pids behind it, live download and upload rates, its connection count and its blocked and running
 * flags.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace GarneNia
{
    internal class Row
    {
        public string Key = "";
        public string Path = "";
        public string Name = "";
        public List<int> Pids = new List<int>();
        public double Down, Up;     // 字节/秒
        public int Conns;           // 活动连接
        public bool Blocked, Running; // Running：本次扫描里进程在不在
        public bool CanBlock { get { return Path.Length > 0; } }  // 拿不到进程路径的屏蔽不了
    }
}
