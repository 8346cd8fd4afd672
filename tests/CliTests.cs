/*
 * Drives the command line through TestEnv.Run, and Hardening directly, against the scratch
 * registry and data folder.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

public class CliTests
{
    static readonly string Root = TestEnv.Root;

    [Fact]
    public void ScanListsSeededAgentServiceOnly()
    {
        // Seeds one agent service and one unrelated service. Scan must report only the agent, with
        // its Start value of 2 as PreviousStart.
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\TeamViewer"))
            k.SetValue("Start", 2);
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Spooler"))
            k.SetValue("Start", 2);
        string output;
        Assert.Equal(0, TestEnv.Run(out output, "scan"));
        Assert.Contains("service teamviewer", output);
        Assert.DoesNotContain("spooler", output);
        Assert.Equal(2, Hardening.Scan().Find(h => h.Key == "teamviewer").PreviousStart);
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        string output;
        // An unknown command returns 1 and prints the usage line.
        Assert.Equal(1, TestEnv.Run(out output, "bogus"));
        Assert.Contains("Usage: windowslock.exe selftest | scan | status", output);
    }

    [Fact]
    public void GracePendingOnlyWhileTimeIsAhead()
    {
        Directory.CreateDirectory(Paths.DataDir);
        File.Delete(Paths.GraceFile);
        Assert.False(Hardening.GracePending());
        // A time one hour ahead keeps grace pending, and one hour behind ends it.
        File.WriteAllText(Paths.GraceFile, DateTime.UtcNow.AddHours(1).ToString("o"));
        Assert.True(Hardening.GracePending());
        File.WriteAllText(Paths.GraceFile, DateTime.UtcNow.AddHours(-1).ToString("o"));
        Assert.False(Hardening.GracePending());
    }
}
