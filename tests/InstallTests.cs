/*
 * Runs Hardening.Install and Uninstall against the scratch registry, with stubs/bin placed first
 * on PATH so that sc, netsh, manage-bde and the other tools resolve there. It checks Start values,
 * the policy file, filter registration, grace and the recovery line after install, and their
 * reversal after uninstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

// Install and Uninstall run behind the licence gate (MainForm calls EnsureLicensed first).
public class InstallTests
{
    const string Services = @"SYSTEM\CurrentControlSet\Services\";

    public InstallTests()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        string bin = Path.Combine(TestEnv.Repo, "stubs", "bin");
        // The constructor runs for each test, so the folder is prepended only once. The ':'
        // separator is the Unix PATH form.
        if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    }

    static object Start(string service)
    {
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Services + service))
            return k.GetValue("Start");
    }

    [Fact]
    public void InstallThenUninstallSetsEverythingBack()
    {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Services + "AnyDesk")) k.SetValue("Start", 2);
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Services + "WinRM")) k.SetValue("Start", 3);
        StringBuilder provider = new StringBuilder(80), filter = new StringBuilder(80);
        Native.SG_GetGuids(provider, provider.Capacity, filter, filter.Capacity);
        // Only BitLocker and DisableWinRe are set here, yet WinRM and the inactivity value are
        // asserted, so the test relies on InstallRequest's defaults turning those on.
        InstallRequest req = new InstallRequest();
        req.BitLocker = true;
        req.DisableWinRe = true;
        req.Agents = Hardening.Scan();
        List<string> lines = new List<string>();

        Hardening.Install(req, lines.Add);

        Assert.Equal(4, Start("AnyDesk"));
        Assert.Equal(4, Start("WinRM"));
        string policy = File.ReadAllText(Paths.PolicyFile);
        // The policy records the agent's key as Scan returned it, and WinRM under the name passed
        // in.
        Assert.Contains("service=anydesk,2", policy);
        Assert.Contains("service=WinRM,3", policy);
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            Assert.Equal(900, k.GetValue("InactivityTimeoutSecs"));
        Assert.True(Hardening.FilterInstalled(filter.ToString()));
        Assert.True(Hardening.GracePending());
        string recovery = lines.Find(l => l.StartsWith("RECOVERY="));
        Assert.Matches(@"^RECOVERY=\d{6}(-\d{6}){7}$", recovery);
        // The recovery digits reach the callback but must not appear in install.log.
        Assert.DoesNotContain(recovery.Substring(9), File.ReadAllText(Path.Combine(Paths.DataDir, "install.log")));

        Hardening.Uninstall(lines.Add);

        Assert.Equal(2, Start("AnyDesk"));
        Assert.Equal(3, Start("WinRM"));
        Assert.False(Hardening.FilterInstalled(filter.ToString()));
        // Uninstall removes the secret, so no authenticator remains enrolled.
        Assert.Equal(0, Native.SG_IsEnrolled());
    }

    [Fact]
    public void OptionLeftOffRunsNoTool()
    {
        // The tools found on the prepended PATH write their command lines to this file in the
        // working directory.
        File.Delete("windows-tools.log");
        // A null callback is accepted. With default options the firewall tool runs, while
        // manage-bde and reagentc do not.
        Hardening.Install(new InstallRequest(), null);
        string tools = File.ReadAllText("windows-tools.log");
        Assert.Contains("netsh advfirewall", tools);
        Assert.DoesNotContain("manage-bde", tools);
        Assert.DoesNotContain("reagentc", tools);
        Hardening.Uninstall(null);
    }
}
