/*
 * Each test starts a fresh Python server process on a free loopback port. It writes the two URL
 * files beside the exe so that licence and Telegram calls reach that process, and it clears the
 * Telegram settings and local licence first. Dispose kills the process. The tests queue sign-in
 * record files under LoginDir, call Deliver, and then check which files remain and what the server
 * printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Sign-in alerts and the licence calls against stubs/server.py, pointed at by the two .txt files
// beside the exe.
public class AlertTests : IDisposable
{
    const string Token = "123456789:AAEabcdefghijklmnopqrstuvwxyz012345";
    readonly Process server;
    readonly string address;

    public AlertTests()
    {
        // Binding to port 0 lets the system choose a free port. The listener is stopped again so
        // that the Python process can bind the same port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(TestEnv.Repo, "stubs", "server.py") + "\" " + port);
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        server = Process.Start(psi);
        // Blocks until the server prints its first line, so no request is sent before it is
        // listening.
        Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        address = "http://127.0.0.1:" + port;
        PointAt(address, address);
        TelegramSettings.Delete();
        LicenseClient.DeleteLocal();
    }

    public void Dispose()
    {
        server.Kill();
        server.Dispose();
    }

    static void PointAt(string licence, string telegram)
    {
        File.WriteAllText(Path.Combine(Paths.ExeDir, "license.api.txt"), licence);
        File.WriteAllText(Path.Combine(Paths.ExeDir, "telegram.api.txt"), telegram);
    }

    static string Queue(string name)
    {
        Directory.CreateDirectory(Paths.LoginDir);
        string path = Path.Combine(Paths.LoginDir, name + ".txt");
        // A record is key=value lines for when, kind, user and from, which the delivered message
        // turns into labelled lines.
        File.WriteAllText(path, "when=2026-12-13 10:00:00\nkind=unlock\nuser=alice\nfrom=10.0.0.7\n");
        return path;
    }

    /// <summary>
    /// Deliver sends the record to each admin in the order they were added and deletes the file.
    /// The part of the token after its first ten characters must not appear in any message.
    /// </summary>
    [Fact]
    public void DeliverSendsEachAdminTheRecordAndRemovesIt()
    {
        Assert.Contains("alerts are on", TelegramSettings.Configure(Token, "11111"));
        TelegramSettings.AddAdmin("22222");
        string record = Queue("20261213-100000");

        TelegramSettings.Deliver();

        Assert.False(File.Exists(record));
        // The stand-in prints each message before it answers, so both lines are there.
        string first = server.StandardOutput.ReadLine(), second = server.StandardOutput.ReadLine();
        Assert.StartsWith("11111 ", first);
        Assert.StartsWith("22222 ", second);
        Assert.Contains("Account: alice", first);
        Assert.Contains("Event: unlock", first);
        Assert.Contains("From: 10.0.0.7", first);
        Assert.DoesNotContain(Token.Substring(10), first);
    }

    [Fact]
    public void UndeliveredRecordsStayAndOnlyNewestThirtyAreKept()
    {
        TelegramSettings.Configure(Token, "11111");
        // Telegram calls now go to port 1 on loopback, where nothing listens, so every send fails.
        PointAt(address, "http://127.0.0.1:1");
        // Thirty-five records whose names end in seconds 00 to 34. After Deliver, 30 remain, so
        // the five oldest (00 to 04) are dropped and 05 is kept.
        for (int i = 0; i < 35; i++) Queue("20261213-1000" + i.ToString("D2"));

        TelegramSettings.Deliver();

        string[] left = Directory.GetFiles(Paths.LoginDir, "*.txt");
        Assert.Equal(30, left.Length);
        Assert.False(File.Exists(Path.Combine(Paths.LoginDir, "20261213-100004.txt")));
        Assert.True(File.Exists(Path.Combine(Paths.LoginDir, "20261213-100005.txt")));
        TelegramSettings.Delete();
    }

    [Fact]
    public void ConfigureAndAdminRules()
    {
        // Configuring with both fields empty turns alerts off and also removes queued records.
        string record = Queue("20261213-110000");
        TelegramSettings.Configure("", "");
        Assert.Equal("Telegram sign-in alerts are off.", TelegramSettings.Describe());
        Assert.False(File.Exists(record));

        Assert.Contains("must both be filled in", TelegramSettings.Configure(Token, ""));
        Assert.Contains("token format is not valid", TelegramSettings.Configure("12345:short", "11111"));
        Assert.Contains("must be a number", TelegramSettings.Configure(Token, "abc"));
        // None of the three rejected configurations writes a settings file.
        Assert.False(File.Exists(Paths.TelegramFile));

        TelegramSettings.Configure(Token, "11111");
        Assert.Equal("That admin is already on the list.", TelegramSettings.AddAdmin("11111"));
        // 11111 plus 19 more makes 20 admins, so the 21st is refused with ArgumentException.
        for (int i = 1; i < 20; i++) TelegramSettings.AddAdmin((30000 + i).ToString());
        Assert.Throws<ArgumentException>(() => TelegramSettings.AddAdmin("40000"));
        Assert.Equal("That admin is not on the list.", TelegramSettings.RemoveAdmin("40000"));
        // Replacing the token keeps the admin list, which Describe still counts as 20.
        Assert.Contains("existing admins still receive", TelegramSettings.ReplaceToken("987654321:BBEabcdefghijklmnopqrstuvwxyz"));
        Assert.Contains("Admins: 20.", TelegramSettings.Describe());
    }

    [Fact]
    public void LicenceGateRefuses()
    {
        // This server refuses every key, and a failed activation stores no licence file.
        LicenseInfo info = LicenseClient.Activate("WL-TEST-0000-0000");
        Assert.False(info.Ok);
        Assert.Equal("This licence server accepts no key.", info.Message);
        Assert.False(File.Exists(Paths.LicenseFile));

        string message;
        Assert.False(LicenseClient.EnsureLicensed(out message));
        Assert.False(string.IsNullOrEmpty(message));
        Assert.Equal("No license key is stored on this machine", LicenseClient.TransferUnbind().Message);
    }
}
