using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using GarneNia;
using Xunit;

// Jobs 1, 7 and 12: process paths, connection tables and the ini file, through the kernel32 and
// iphlpapi stand-ins.
public class ProcessTests
{
    static string[] Cells(ListViewItem i) { return i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray(); }

    static ListView Lv(ConnForm f) { return TestEnv.Field<ListView>(f, "lv"); }

    [Fact]
    public void Job7_OwnSocketsInConnQueryAndConnForm()
    {
        Localizer.Init(new[] { "--lang", "zh" });
        int pid = Process.GetCurrentProcess().Id;
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try
        {
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            using (var c = new TcpClient())
            {
                c.Connect(IPAddress.Loopback, port);
                using (var s = l.AcceptTcpClient())
                {
                    int cport = ((IPEndPoint)c.Client.LocalEndPoint).Port;
                    var mine = Conn.Query(true).Where(r => r.Pid == pid && r.Tcp && !r.V6).ToList();
                    var lis = mine.Single(r => r.State == 2 && r.LocalPort == port);
                    Assert.Equal("127.0.0.1:" + port, lis.LocalText);
                    Assert.Equal("监听", lis.StateText);
                    var con = mine.Single(r => r.LocalPort == cport);
                    Assert.Equal(5, con.State);
                    Assert.Equal("已连接", con.StateText);
                    Assert.Equal("127.0.0.1:" + port, con.RemoteText);
                    Assert.Contains(mine, r => r.State == 5 && r.LocalPort == port && r.RemotePort == cport);

                    using (var f = new ConnForm("x", new[] { pid }, SystemFonts.DefaultFont, 1f))
                    {
                        var rows = Lv(f).Items.Cast<ListViewItem>().Select(Cells).ToList();
                        Assert.Contains(rows, r => r[0] == "TCP" && r[1] == "127.0.0.1:" + port && r[2] == "*" && r[3] == "监听" && r[4] == pid.ToString());
                        Assert.Contains(rows, r => r[1] == "127.0.0.1:" + cport && r[2] == "127.0.0.1:" + port && r[3] == "已连接");
                    }
                    using (var f = new ConnForm("x", new[] { int.MaxValue }, SystemFonts.DefaultFont, 1f))
                    {
                        var only = Lv(f).Items.Cast<ListViewItem>().Select(Cells).Single();
                        Assert.Equal("这个程序现在没有连接", only[1]);
                    }
                }
            }
        }
        finally { l.Stop(); }
    }

    [Fact]
    public void Job1_PathOfOwnAndGonePid()
    {
        // Under Mono the running executable is mono itself (e.g. /usr/bin/mono-sgen).
        Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, Procs.PathOf(Process.GetCurrentProcess().Id));
        int gone;
        using (var p = Process.Start("true")) { p.WaitForExit(); gone = p.Id; }
        Assert.Equal("", Procs.PathOf(gone));
    }

    [Fact]
    public void Job12_IniTwoFoldersAboveExePicksJapanese()
    {
        // In the test process the executable is the SDK's testhost.net48.exe.
        string ini = Path.Combine(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "..", "..")), "ini");
        bool made = !Directory.Exists(ini);
        string file = Path.Combine(ini, "acute.ini");
        try
        {
            Directory.CreateDirectory(ini);
            File.WriteAllText(file, "[UI]\nLang=ja\n");
            Localizer.Init(new string[0]);
            Assert.Equal(2, Localizer.Lang);
        }
        finally
        {
            File.Delete(file);
            if (made) Directory.Delete(ini);
            Localizer.Init(new[] { "--lang", "zh" });
        }
    }
}
