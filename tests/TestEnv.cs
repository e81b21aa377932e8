using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Tests share the filtering-engine store, Localizer.Lang and one X display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestEnv
{
    public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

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
        psi.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/bin")) + ":" + Environment.GetEnvironmentVariable("PATH");
        return Process.Start(psi);
    }
}
