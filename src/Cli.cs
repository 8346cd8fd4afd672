/*
 * Runs one command-line mode chosen by the first argument and returns it as the exit code.
 * Selftest checks native crypto, then the native probe, then QR encoding, and stops at the first
 * failure with that step's code. Each of its result lines goes to the console and to a file beside
 * the exe. Scan and status print their findings and always return 0, and an unknown command prints
 * usage and returns 1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

internal static class Cli
{
    public static int Run(string[] args)
    {
        // Lower-cased with the invariant culture, so "SelfTest" or "SCAN" match as well.
        string cmd = args[0].ToLowerInvariant();
        if (cmd == "selftest") return SelfTest();
        if (cmd == "scan") return Scan();
        if (cmd == "status") return Status();
        Console.WriteLine("Usage: windowslock.exe selftest | scan | status");
        Console.WriteLine("Double-click to open the setup window.");
        return 1;
    }

    static void Say(string line)
    {
        // Not only on the console: under Session 0 the helper's output goes
        // nowhere, so selftest also leaves a file beside the exe. Nothing in
        // it is a secret.
        Console.WriteLine(line);
        try
        {
            File.AppendAllText(Path.Combine(Paths.ExeDir, "selftest-result.txt"),
                line + Environment.NewLine, Encoding.UTF8);
        }
        catch { }
    }

    static int SelfTest()
    {
        // Say only appends, so the old file is removed first to leave just this run's lines.
        try { File.Delete(Path.Combine(Paths.ExeDir, "selftest-result.txt")); } catch { }
        // Crypto first. If this fails the next steps are pointless.
        StringBuilder buf = new StringBuilder(512);
        int rc = Native.SG_SelfTest(buf, buf.Capacity);
        Say("crypto=" + rc + " " + buf);
        if (rc != Native.Ok) return rc;
        // Then what the machine gives back with no driver.
        buf.Length = 0;
        rc = Native.SG_Probe(buf, buf.Capacity);
        Say("probe=" + rc + " " + buf);
        if (rc != Native.Ok) return rc;
        // Then the QR encoder, locally.
        Net.Codecrete.QrCodeGenerator.QrCode qr = Net.Codecrete.QrCodeGenerator.QrCode.EncodeText(
            "otpauth://totp/windowslock:TEST?secret=JBVGD3FQSBEY1QTX&issuer=windowslock",
            Net.Codecrete.QrCodeGenerator.QrCode.Ecc.Medium);
        // A QR symbol is at least 21 modules across, and module (0,0) is a dark finder-pattern
        // corner, so failing either check means encoding broke. 40 marks this step.
        if (qr.Size < 21 || !qr.GetModule(0, 0)) { Say("qr failed"); return 40; }
        Say("qr=" + qr.Size);
        Say("OK");
        return 0;
    }

    static int Scan()
    {
        List<AgentHit> hits = Hardening.Scan();
        Console.WriteLine("found=" + hits.Count);
        for (int i = 0; i < hits.Count; i++)
            Console.WriteLine(hits[i].Kind + " " + hits[i].Key + " " + hits[i].Text);
        return 0;
    }

    static int Status()
    {
        Console.WriteLine("enrolled=" + Native.SG_IsEnrolled());
        StringBuilder provider = new StringBuilder(80), filter = new StringBuilder(80);
        // Both buffers are filled, though only the filter value is printed and checked.
        Native.SG_GetGuids(provider, provider.Capacity, filter, filter.Capacity);
        Console.WriteLine("filter=" + filter);
        Console.WriteLine("installed=" + Hardening.FilterInstalled(filter.ToString()));
        Console.WriteLine("grace=" + Hardening.GracePending());
        Console.WriteLine("license=" + LicenseClient.DescribeLocal());
        Console.WriteLine("machine=" + LicenseClient.MachineId());
        return 0;
    }
}
