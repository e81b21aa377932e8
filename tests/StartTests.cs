using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GarneNia;
using Xunit;

// The program's start: self-test switches, the single instance and --unblock-all without rights.
public class StartTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"))).FullName;

    public StartTests()
    {
        TestEnv.FreshStore();
        Localizer.Init(new[] { "--lang", "zh" });
    }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    static void Run(params string[] args)
    {
        using (var p = TestEnv.Start(args))
        {
            Assert.True(p.WaitForExit(60000), "closes by itself");
            Assert.Equal(0, p.ExitCode);
        }
    }

    static void AssertPng(string f) { Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(f).Take(4)); }

    [Fact]
    public void SelfTestSwitches()   // job 13
    {
        string shot = Path.Combine(dir, "main.png"), log = Path.Combine(dir, "drop.log"), scan = Path.Combine(dir, "scan.png");
        Run("--shot", shot);
        AssertPng(shot);
        string exe = TestEnv.Exe(dir, "tool.exe"), lnk = Path.Combine(dir, "tool.lnk");
        TestEnv.Lnk(lnk, exe);
        Run("--drop-log", log, "--drop", lnk);
        Assert.Equal(lnk + " => " + exe + "\n", File.ReadAllText(log));
        Assert.Empty(FirewallBlocker.List());
        string ps = TestEnv.Exe(Path.Combine(dir, "Adobe Photoshop 2024"), "Photoshop.exe");
        using (var running = Process.Start(ps, "60"))
        {
            try { Run("--scan-shot", scan); }
            finally { running.Kill(); }
        }
        AssertPng(scan);
        Assert.Contains(ps, File.ReadAllLines(scan + ".picked.txt"));
    }

    [Fact]
    public void SecondStartBringsTheFirstForward()   // job 14
    {
        Localizer.Init(new[] { "--lang", "en" });
        using (var first = TestEnv.Start("--lang", "en"))
        {
            try
            {
                for (int i = 0; i < 300 && NativeMethods.FindWindowW(null, MainForm.Title) == IntPtr.Zero; i++) System.Threading.Thread.Sleep(100);
                Assert.True(NativeMethods.FindWindowW(null, MainForm.Title) != IntPtr.Zero);
                Run("--lang", "en");
                Assert.False(first.HasExited);
            }
            finally { first.Kill(); }
        }
    }

    [Fact]
    public void UnblockAllWithoutAdminRightsExits()   // job 15, read-only user
    {
        var msg = TestEnv.NextMessage();
        object rc = TestEnv.AsNobody(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--unblock-all", "--lang", "zh" } }));
        Assert.Equal(1, rc);
        Assert.Equal("屏蔽程序联网需要管理员权限, 没有拿到权限, 程序退出。", msg());
    }
}
