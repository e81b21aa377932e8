using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarneNia;
using Xunit;

// The byte counts per process from the trace session, as the main window starts and samples them.
public class TraceTests
{
    static void Move(NetworkStream from, NetworkStream to, int n)
    {
        var buf = new byte[n];
        from.Write(buf, 0, n);
        for (int got = 0; got < n; ) got += to.Read(buf, got, n - got);
    }

    // Job 1: loopback traffic of the test's own shows up under its pid; Stop ends the pump and frees the name.
    [Fact]
    public void CountsOwnLoopbackTrafficAndStops()
    {
        var t = new NetTrace();
        Assert.True(t.Start(), t.Error);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using (var c = new TcpClient())
        {
            c.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            using (var s = l.AcceptTcpClient())
            {
                const int n = 200 * 1024;
                Move(c.GetStream(), s.GetStream(), n);
                Move(s.GetStream(), c.GetStream(), n);
                int pid = Process.GetCurrentProcess().Id;
                long sent = 0, recv = 0;
                var sw = Stopwatch.StartNew();
                while ((sent < n || recv < n) && sw.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(100);
                    long[] v;
                    if (t.Take().TryGetValue(pid, out v)) { sent += v[0]; recv += v[1]; }
                }
                Assert.True(sent >= n && recv >= n, $"sent {sent} received {recv}");
                Assert.True(t.Events > 0);
            }
        }
        l.Stop();
        var pump = TestEnv.Field<Thread>(t, "pump");
        t.Stop();
        Assert.False(t.Running);
        Assert.True(pump.Join(1000), "pump thread still running");
        var t2 = new NetTrace();
        Assert.True(t2.Start(), t2.Error);
        t2.Stop();
    }

    // Job 2: without root the session cannot start, and the error says administrator rights are needed.
    [Fact]
    public void NonRootStartNeedsAdmin()
    {
        Localizer.Init(new[] { "--lang", "zh" });
        var t = new NetTrace();
        bool ok = TestEnv.AsNobody(() => t.Start());
        Assert.False(ok);
        Assert.False(t.Running);
        Assert.Equal("需要管理员权限", t.Error);
    }
}
