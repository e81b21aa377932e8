using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Tests share the filtering-engine store, Localizer.Lang and one X display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestEnv
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Bin = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/bin"));

    /// <summary>Points the fwpuclnt stand-in at a new, empty store file and returns its path.</summary>
    public static string FreshStore()
    {
        string f = Path.Combine(Path.GetTempPath(), "wfp-" + Guid.NewGuid().ToString("N") + ".store");
        Environment.SetEnvironmentVariable("WFP_STORE", f);
        return f;
    }

    /// <summary>Starts Security.exe the way stubs/run does: the stand-ins beside it, stubs/bin first on PATH.</summary>
    public static Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "Security.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Dir,
        };
        psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Dir;
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["PATH"] = Bin + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi);
    }

    /// <summary>Lets the window messages run for ms milliseconds.</summary>
    public static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>Once a form that match accepts opens (a modal dialog), runs act on it.</summary>
    public static System.Windows.Forms.Timer WhenShown(Func<Form, bool> match, Action<Form> act)
    {
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
                if (f.Visible && match(f)) { t.Stop(); act(f); return; }
        };
        t.Start();
        return t;
    }

    /// <summary>Closes the next message box and hands back its text.</summary>
    public static Func<string> NextMessage()
    {
        string text = null;
        WhenShown(f => f.GetType().Name == "MessageBoxForm", f => { text = Field<string>(f, "msgbox_text"); f.Close(); });
        return () => text;
    }

    [DllImport("libc")] static extern int seteuid(uint uid);

    /// <summary>Runs body as the user nobody: only the effective uid changes, so root comes back after.</summary>
    public static T AsNobody<T>(Func<T> body)
    {
        Assert.Equal(0, seteuid(65534));
        try { return body(); }
        finally { seteuid(0); }
    }

    public static T Field<T>(object o, string name)
    {
        return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
    }

    /// <summary>A shortcut whose LinkInfo holds target as its local base path.</summary>
    public static void Lnk(string lnk, string target)
    {
        var b = new byte[76 + 28 + target.Length + 2];
        BitConverter.GetBytes(76).CopyTo(b, 0);
        BitConverter.GetBytes(0x02).CopyTo(b, 20);                      // HasLinkInfo
        BitConverter.GetBytes(b.Length - 76).CopyTo(b, 76);
        BitConverter.GetBytes(28).CopyTo(b, 80);                        // header size
        BitConverter.GetBytes(1).CopyTo(b, 84);                         // VolumeIDAndLocalBasePath
        BitConverter.GetBytes(28).CopyTo(b, 92);                        // LocalBasePathOffset
        BitConverter.GetBytes(28 + target.Length + 1).CopyTo(b, 100);   // CommonPathSuffixOffset: ""
        Encoding.ASCII.GetBytes(target).CopyTo(b, 104);
        File.WriteAllBytes(lnk, b);
    }

    /// <summary>A fake program: a copy of sleep under dir, so it exists and can run.</summary>
    public static string Exe(string dir, string name)
    {
        Directory.CreateDirectory(dir);
        string p = Path.Combine(dir, name);
        File.Copy("/bin/sleep", p, true);
        return p;
    }

    /// <summary>A bash process holding one TCP connection to port until killed.</summary>
    public static Process Holder(int port)
    {
        return Process.Start(new ProcessStartInfo("bash", "-c 'exec 3<>/dev/tcp/127.0.0.1/" + port + "; read -t 60 <&3'") { UseShellExecute = false });
    }
}
