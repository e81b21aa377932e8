using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using GarneNia;
using Microsoft.Win32;
using Xunit;

// The main window's jobs, on a MainForm made the way Main makes it and driven through its controls.
public class WindowTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "win-" + Guid.NewGuid().ToString("N"));
    readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
    readonly List<IDisposable> held = new List<IDisposable>();
    readonly List<Process> procs = new List<Process>();
    readonly int pid = Process.GetCurrentProcess().Id;

    public WindowTests()
    {
        TestEnv.FreshStore();
        Localizer.Init(new[] { "--lang", "zh" });
        server.Start();
        var c = new TcpClient();
        c.Connect(IPAddress.Loopback, Port);
        held.Add(c);
        held.Add(server.AcceptTcpClient());
    }

    public void Dispose()
    {
        foreach (var p in procs) { try { p.Kill(); } catch { } }
        foreach (var d in Enumerable.Reverse(held)) if (d is Form) ((Form)d).Close(); else d.Dispose();
        server.Stop();
        try { Directory.Delete(dir, true); } catch { }
    }

    int Port { get { return ((IPEndPoint)server.LocalEndpoint).Port; } }

    Process Holder()
    {
        var p = TestEnv.Holder(Port);
        procs.Add(p);
        held.Add(server.AcceptTcpClient());
        return p;
    }

    MainForm Open(bool admin)
    {
        var f = new MainForm(admin, null, null);
        held.Add(f);
        f.Show();
        TestEnv.Pump(200);
        return f;
    }

    static List<Row> Rows(MainForm f) { return TestEnv.Field<List<Row>>(f, "rows"); }
    static DataGridView Grid(MainForm f) { return TestEnv.Field<DataGridView>(f, "grid"); }
    int Own(MainForm f) { return Rows(f).FindIndex(r => r.Pids.Contains(pid)); }

    static void Raise(object o, string on, EventArgs e)
    {
        for (var t = o.GetType(); ; t = t.BaseType)
        {
            var m = t.GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { e.GetType() }, null);
            if (m != null) { m.Invoke(o, new object[] { e }); return; }
        }
    }

    static void Click(MainForm f, int row, int col) { Raise(Grid(f), "OnCellClick", new DataGridViewCellEventArgs(col, row)); }

    static void HeaderClick(MainForm f, int col)
    {
        Raise(Grid(f), "OnColumnHeaderMouseClick", new DataGridViewCellMouseEventArgs(col, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
    }

    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(All(k))); }
    static Button ButtonOf(Control c, string text) { return All(c).OfType<Button>().Single(b => b.Text == text); }

    [Fact]
    public void LiveListMergesTheProcessesOfOneProgram()   // job 1
    {
        var a = Holder();
        var b = Holder();
        var f = Open(true);
        var rows = Rows(f);
        Assert.True(rows[Own(f)].Conns >= 2);
        var sh = rows.Single(r => r.Pids.Contains(a.Id));
        Assert.Contains(b.Id, sh.Pids);
        Assert.Equal("bash", sh.Name);
        Assert.True(sh.Conns >= 2);
        Assert.Equal(sh.Conns.ToString(), Grid(f).Rows[rows.IndexOf(sh)].Cells[3].Value);
        Assert.StartsWith("下载总速度:  ↓ ", TestEnv.Field<Label>(f, "lblDown").Text);
    }

    [Fact]
    public void ReadOnlyWithoutAdminRights()   // job 2
    {
        var f = Open(false);
        Assert.Equal(MainForm.Title + " (只读, 未以管理员身份运行)", f.Text);
        Assert.Equal("只读模式: 以管理员身份运行才能屏蔽", TestEnv.Field<Label>(f, "lblHint").Text);
        Assert.Equal("流量统计未开启: 需要管理员权限", TestEnv.Field<Label>(f, "lblDown").Text);
        var msg = TestEnv.NextMessage();
        Click(f, Own(f), 5);
        Assert.StartsWith("屏蔽联网需要管理员权限。", msg());
        Assert.Empty(FirewallBlocker.List());
    }

    [Fact]
    public void ActionColumnBlocksAndRestores()   // job 3
    {
        string idle = TestEnv.Exe(dir, "idle.exe"), me = Procs.PathOf(pid);
        FirewallBlocker.Block(idle);
        var f = Open(true);
        Click(f, Own(f), 5);
        Assert.True(FirewallBlocker.List().ContainsKey(me));
        Assert.Equal("已屏蔽", Grid(f).Rows[Own(f)].Cells[4].Value);
        var tab = TestEnv.Field<Label>(f, "tabBlocked");
        Raise(tab, "OnClick", EventArgs.Empty);
        Assert.Equal("已屏蔽 (2)", tab.Text);
        Assert.False(Rows(f).Single(r => r.Path == idle).Running);
        Click(f, Own(f), 5);
        Assert.False(FirewallBlocker.List().ContainsKey(me));
        Assert.Equal("已屏蔽 (1)", tab.Text);
        Assert.Equal(idle, Rows(f).Single().Path);
    }

    [Fact]
    public void AddedProgramIsBlockedAndSelected()   // job 4
    {
        string exe = TestEnv.Exe(dir, "tool.exe");
        var f = Open(true);
        TestEnv.WhenShown(d => d.Text == "选择要屏蔽联网的程序", d =>
        {
            All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = exe;
            ((Button)d.AcceptButton).PerformClick();
        });
        ButtonOf(f, "添加要屏蔽的程序…").PerformClick();
        Assert.True(FirewallBlocker.List().ContainsKey(exe));
        Assert.True(TestEnv.Field<bool>(f, "showBlocked"));
        Assert.Equal(exe, Rows(f)[Grid(f).SelectedRows[0].Index].Path);
    }

    [Fact]
    public void ScanFindsDesignProgramsAndBlocksTheTickedOnes()   // job 6
    {
        const string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Rhino.exe";
        string rhino = TestEnv.Exe(Path.Combine(dir, "Rhino 7", "System"), "Rhino.exe");
        string ai = TestEnv.Exe(Path.Combine(dir, "Ai"), "Illustrator.exe");
        string ps = TestEnv.Exe(Path.Combine(dir, "Adobe Photoshop 2024"), "Photoshop.exe");
        string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desk);
        string lnk = Path.Combine(desk, "illustrator-" + Guid.NewGuid().ToString("N") + ".lnk");
        procs.Add(Process.Start(ps, "60"));
        try
        {
            using (var k = Registry.CurrentUser.CreateSubKey(appPaths)) k.SetValue("", rhino);
            TestEnv.Lnk(lnk, ai);
            TestEnv.Pump(200);
            Assert.Equal(new[] { "Illustrator", "Adobe Photoshop 2024", "Rhino 7" },
                DesignScan.Scan().Where(a => a.Path.StartsWith(dir)).Select(a => a.Name));
            FirewallBlocker.Block(ps);
            var f = Open(true);
            bool[] ticked = null;
            Color grey = Color.Empty;
            TestEnv.WhenShown(d => d is ScanForm, d =>
            {
                var items = TestEnv.Field<ListView>(d, "lv").Items.Cast<ListViewItem>().Where(i => ((DesignApp)i.Tag).Path.StartsWith(dir)).ToList();
                ticked = items.Select(i => i.Checked).ToArray();
                grey = items[1].ForeColor;
                TestEnv.Field<Button>(d, "btnBlock").PerformClick();
            });
            ButtonOf(f, "扫描设计软件…").PerformClick();
            Assert.Equal(new[] { true, false, false }, ticked);
            Assert.Equal(Color.FromArgb(153, 153, 153), grey);
            var list = FirewallBlocker.List();
            Assert.True(list.ContainsKey(ai));
            Assert.False(list.ContainsKey(rhino));
        }
        finally
        {
            File.Delete(lnk);
            Registry.CurrentUser.DeleteSubKeyTree(appPaths, false);
        }
    }

    [Fact]
    public void SearchNarrowsAndHeaderClicksReverse()   // job 8
    {
        var sh = Holder();
        var f = Open(true);
        var search = TestEnv.Field<TextBox>(f, "search");
        search.Text = "BAS";
        Assert.Contains(Rows(f), r => r.Pids.Contains(sh.Id));
        Assert.All(Rows(f), r => Assert.True(r.Name.Contains("bas") || r.Path.Contains("bas")));
        search.Text = "";
        var names = Rows(f).Select(r => r.Name).ToList();
        Assert.True(names.Count >= 2);
        HeaderClick(f, 0);
        Assert.Equal(Enumerable.Reverse(names), Rows(f).Select(r => r.Name));
        HeaderClick(f, 0);
        Assert.Equal(names, Rows(f).Select(r => r.Name));
    }

    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int to);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    [Fact]
    public void MenuCopiesThePathAndOpensItsLocation()   // job 9
    {
        string me = Procs.PathOf(pid), log = Path.Combine(dir, "explorer.log"), path = Environment.GetEnvironmentVariable("PATH");
        Directory.CreateDirectory(dir);
        var f = Open(true);
        Grid(f).Rows[Own(f)].Selected = true;
        var menu = TestEnv.Field<ContextMenuStrip>(f, "menu");
        menu.Items[4].PerformClick();
        Assert.Equal(me, Clipboard.GetText());
        // The tracked stand-in, first on PATH as stubs/run puts it, prints to the stdout it inherits: this file.
        Environment.SetEnvironmentVariable("PATH", TestEnv.Bin + ":" + path);
        int stdout = dup(1), file = open(log, 0x241, 420);   // O_WRONLY | O_CREAT | O_TRUNC, 0644
        dup2(file, 1);
        close(file);
        try
        {
            menu.Items[3].PerformClick();
            for (int i = 0; i < 50 && new FileInfo(log).Length == 0; i++) TestEnv.Pump(100);
        }
        finally { dup2(stdout, 1); close(stdout); Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("explorer.exe /select," + me + ": ", File.ReadAllText(log));
    }

    [Fact]
    public void DroppedFilesAreBlockedOrNamed()   // job 5
    {
        string a = TestEnv.Exe(dir, "a.exe"), b = TestEnv.Exe(dir, "b.exe"), lnk = Path.Combine(dir, "b.lnk"), txt = Path.Combine(dir, "notes.txt");
        TestEnv.Lnk(lnk, b);
        File.WriteAllText(txt, "");
        var names = Encoding.Unicode.GetBytes(a + "\0" + lnk + "\0" + txt + "\0\0");
        IntPtr drop = Marshal.AllocHGlobal(20 + names.Length);
        for (int i = 0; i < 20; i += 4) Marshal.WriteInt32(drop, i, 0);
        Marshal.WriteInt32(drop, 0, 20);
        Marshal.WriteInt32(drop, 16, 1);
        Marshal.Copy(names, 0, drop + 20, names.Length);
        var f = Open(true);
        var msg = TestEnv.NextMessage();
        var m = Message.Create(f.Handle, 0x0233, drop, IntPtr.Zero);
        Assert.True(f.PreFilterMessage(ref m));
        for (int i = 0; i < 100 && msg() == null; i++) TestEnv.Pump(100);
        Assert.Contains("\n\nnotes\n\n", msg());
        var list = FirewallBlocker.List();
        Assert.True(list.ContainsKey(a));
        Assert.True(list.ContainsKey(b));
    }
}
