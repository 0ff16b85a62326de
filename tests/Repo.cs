/*
 * Test helper: the repository's root (where example/ lies) and a runner for the built programs,
 * which the test project's references copy beside the tests.
 */
using System.Diagnostics;

namespace splg;

internal static class Repo
{
    /// <summary>
    /// Computed once, when Repo is first used.
    /// </summary>
    public static readonly string Root = FindRoot();

    public static string Path(string relative)
    {
        return System.IO.Path.Combine(Root, relative);
    }

    /// <summary>
    /// Climbs from the directory of the test binaries until it reaches the folder that holds
    /// splg.slnx.
    /// </summary>
    private static string FindRoot()
    {
        DirectoryInfo dir = new(AppContext.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(dir.FullName, "splg.slnx")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    public static Process Start(string program, string workdir, params string[] args)
    {
        // Runs the built dll through the dotnet host with only standard output redirected. Callers
        // must read that output, or the child can block on a full pipe.
        ProcessStartInfo psi = new("dotnet")
        {
            WorkingDirectory = workdir,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument as one unsplit item, so paths containing spaces need
        // no quoting.
        psi.ArgumentList.Add(System.IO.Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (string arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        return Process.Start(psi)!;
    }

    public static (int code, string output) Run(string program, string workdir, params string[] args)
    {
        using Process p = Start(program, workdir, args);
        // Reading all output before waiting keeps a child that fills the pipe from stalling the
        // wait. After that, the exit must come within 60 seconds.
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output);
    }
}
