using System;
using System.IO;
using Xunit;

// The program's registry and data folder are per machine, so the tests run one at a time in a
// scratch working directory (where the data folder resolves under Mono) and registry store.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestEnv
{
    public static readonly string Root = Setup();
    // The checkout, for the stand-ins in stubs/: tests/bin/Debug/net48 is four levels down.
    public static readonly string Repo = Path.GetFullPath(Path.Combine(Paths.ExeDir, "..", "..", "..", ".."));

    static string Setup()
    {
        string root = Path.Combine(Path.GetTempPath(), "windowslock-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // Mono reads this once, at the first registry access of the process.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
        Environment.CurrentDirectory = root;
        return root;
    }

    // Runs the CLI as Program does and returns its exit code and what it printed.
    public static int Run(out string output, params string[] args)
    {
        TextWriter old = Console.Out;
        StringWriter sw = new StringWriter();
        Console.SetOut(sw);
        try { return Cli.Run(args); }
        finally { Console.SetOut(old); output = sw.ToString(); }
    }
}
