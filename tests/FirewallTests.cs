using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GarneNia;
using Xunit;

// Jobs 3, 10, 11, 15, 16: blocking through FirewallBlocker and the program's start, kept by the
// fwpuclnt stand-in in a fresh store file per test; plus rights and transaction abort.
public class FirewallTests : IDisposable
{
    static readonly Guid Key = new Guid("7A0C6B1E-5D2F-4E8A-9B31-AC07E0B10C25");   // FirewallBlocker's sublayer
    static readonly string[] ProxyVars = { "http_proxy", "https_proxy", "all_proxy" };
    readonly string[] saved = Array.ConvertAll(ProxyVars, Environment.GetEnvironmentVariable);
    readonly string dir = Path.Combine(Path.GetTempPath(), "fwt-" + Guid.NewGuid().ToString("N"));
    readonly string store = TestEnv.FreshStore();

    public FirewallTests() { Directory.CreateDirectory(dir); Proxy(null); }
    public void Dispose()
    {
        for (int i = 0; i < ProxyVars.Length; i++) Environment.SetEnvironmentVariable(ProxyVars[i], saved[i]);
        Directory.Delete(dir, true); File.Delete(store);
    }

    static void Proxy(string url)
    {
        foreach (var v in ProxyVars) Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("http_proxy", url);
    }
    string Exe(string name) { string p = Path.Combine(dir, name); File.WriteAllText(p, "MZ"); return p; }
    static nint Engine() { nint e; Assert.Equal(0u, NativeMethods.FwpmEngineOpen0(IntPtr.Zero, 0x0A, IntPtr.Zero, IntPtr.Zero, out e)); return e; }
    static uint AddSubLayer(nint engine, int weight)
    {
        nint s = NativeMethods.Alloc(NativeOffsets.SubSize);
        NativeMethods.PutGuid(s, 0, Key);
        Marshal.WriteInt16(s, NativeOffsets.SubWeight, unchecked((short)weight));
        try { return NativeMethods.FwpmSubLayerAdd0(engine, s, IntPtr.Zero); } finally { Marshal.FreeHGlobal(s); }
    }

    [Fact]  // Job 3
    public void BlockListUnblockAndBlockTwice()
    {
        string a = Exe("my app (测试): 1.exe");
        FirewallBlocker.Block(a);
        var ids = FirewallBlocker.List()[a].Ids;
        Assert.Equal(4, ids.Count);
        FirewallBlocker.Block(a);
        Assert.Equal(ids, FirewallBlocker.List()[a].Ids);
        Assert.Equal(4, FirewallBlocker.Unblock(a));
        Assert.Empty(FirewallBlocker.List());
    }

    [Fact]  // Job 10
    public void ProxyPortFiltersAreAddedAndReadBack()
    {
        Proxy("http://127.0.0.1:7890");
        string a = Exe("p.exe");
        FirewallBlocker.Block(a);
        var e = FirewallBlocker.List()[a];
        Assert.Equal(new[] { 7890 }, e.Ports);
        Assert.Equal(6, e.Ids.Count);
    }

    [Fact]  // Job 11
    public void UpgradeRaisesOldWeightAndKeepsBlocks()
    {
        Proxy("http://127.0.0.1:7890");
        string a = Exe("old.exe");
        FirewallBlocker.Block(a);
        Proxy(null);
        nint eng = Engine();   // rewrite the sublayer as an old version left it
        var key = Key;
        Assert.Equal(0u, NativeMethods.FwpmSubLayerDeleteByKey0(eng, ref key));
        Assert.Equal(0u, AddSubLayer(eng, 0x8000));
        NativeMethods.FwpmEngineClose0(eng);
        var old = FirewallBlocker.List()[a].Ids;
        Assert.Equal(0x8000, FirewallBlocker.OwnWeight());
        FirewallBlocker.Upgrade();
        Assert.Equal(0xFFFF, FirewallBlocker.OwnWeight());
        var e = FirewallBlocker.List()[a];
        Assert.Equal(new[] { 7890 }, e.Ports);
        Assert.Equal(6, e.Ids.Count);
        Assert.Empty(e.Ids.Intersect(old));
    }

    [Fact]  // Job 15, in a child process sharing the store
    public void UnblockAllFromTheStartFreesEveryProgram()
    {
        FirewallBlocker.Block(Exe("a.exe"));
        FirewallBlocker.Block(Exe("b.exe"));
        using (var p = TestEnv.Start("--unblock-all"))
        {
            bool done = p.WaitForExit(60000);
            if (!done) p.Kill();
            Assert.True(done);
            Assert.Equal(0, p.ExitCode);
            Assert.Equal("2", p.StandardOutput.ReadToEnd().Trim());
        }
        Assert.Empty(FirewallBlocker.List());
        Assert.Equal(-1, FirewallBlocker.OwnWeight());
    }

    [Fact]  // Job 16
    public void MissingFileGivesTranslatedMessage()
    {
        Localizer.Init(new[] { "--lang", "en" });
        try
        {
            var ex = Assert.Throws<NetException>(() => FirewallBlocker.Block(Path.Combine(dir, "x.exe")));
            Assert.Equal("Identifying the program x.exe failed (the program file was not found)", ex.Message);
        }
        finally { Localizer.Init(new[] { "--lang", "zh" }); }
    }

    [Fact]  // Rights: a non-root caller reads the blocks but cannot change them
    public void NonRootChangeIsDenied()
    {
        string a = Exe("r.exe");
        FirewallBlocker.Block(a);
        var ex = TestEnv.AsNobody(() =>
        {
            Assert.True(FirewallBlocker.List().ContainsKey(a));
            return Assert.Throws<NetException>(() => FirewallBlocker.Unblock(a));
        });
        Assert.Equal(5u, ex.Code);
        Assert.Equal(4, FirewallBlocker.List()[a].Ids.Count);
    }
}
