/*
 * Exercises the native functions both directly and through the command line: the self-test,
 * registration as shown by status, and the enrolment and verification rules. Totp computes the
 * live code that an authenticator app would show, so a verification can succeed without one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class NativeTests
{
    static readonly string Root = TestEnv.Root;

    [Fact]
    public void SelfTestPassesAndLeavesResultFile()
    {
        string output;
        Assert.Equal(0, TestEnv.Run(out output, "selftest"));
        // The self-test must leave "OK" as the last line of its result file.
        string[] lines = File.ReadAllLines(Path.Combine(Paths.ExeDir, "selftest-result.txt"));
        Assert.Equal("OK", lines[lines.Length - 1]);
    }

    [Fact]
    public void StatusShowsRegistration()
    {
        string output;
        Assert.Equal(0, Native.DllRegisterServer());
        Assert.Equal(0, TestEnv.Run(out output, "status"));
        // status prints six lines.
        Assert.Equal(6, output.Trim().Split('\n').Length);
        Assert.Contains("installed=True", output);
        Assert.Equal(0, Native.DllUnregisterServer());
        TestEnv.Run(out output, "status");
        Assert.Contains("installed=False", output);
    }

    [Fact]
    public void EnrolmentRules()
    {
        Native.SG_RemoveSecret();
        StringBuilder uri = new StringBuilder(512), secret = new StringBuilder(64), backups = new StringBuilder(256);
        Assert.Equal(Native.Ok, Native.SG_Enroll(uri, uri.Capacity, secret, secret.Capacity, backups, backups.Capacity, 0));
        Assert.Contains("secret=" + secret + "&issuer=windowslock", uri.ToString());
        // Enrolling alone does not count as enrolled. The first valid verify completes it.
        Assert.Equal(0, Native.SG_IsEnrolled());

        string code = Totp(secret.ToString());
        Assert.Equal(Native.Ok, Native.SG_VerifyCode(code, 1));
        Assert.Equal(1, Native.SG_IsEnrolled());
        // The same code used twice is refused as a replay.
        Assert.Equal(Native.Replay, Native.SG_VerifyCode(code, 1));

        // Backup codes are separated by CRLF, and the fourth one is used. It works once, and a
        // second use is a bad code.
        string backup = backups.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[3];
        Assert.Equal(Native.Ok, Native.SG_VerifyCode(backup, 1));
        Assert.Equal(Native.BadCode, Native.SG_VerifyCode(backup, 1));

        Assert.Equal(Native.Already, Native.SG_Enroll(uri, uri.Capacity, secret, secret.Capacity, backups, backups.Capacity, 0));

        // Picks a code that differs from the valid one.
        string wrong = code == "000000" ? "000001" : "000000";
        // Four more wrong codes are rejected as BadCode, and the next attempt is Throttled.
        for (int i = 1; i < 5; i++) Assert.Equal(Native.BadCode, Native.SG_VerifyCode(wrong, 1));
        Assert.Equal(Native.Throttled, Native.SG_VerifyCode(wrong, 1));

        Native.SG_RemoveSecret();
        // Once the secret is removed, even a current code gives NotEnrolled.
        Assert.Equal(Native.NotEnrolled, Native.SG_VerifyCode(code, 1));
    }

    // The authenticator's side: RFC 6238 with SHA-1, 6 digits, 30-second steps.
    internal static string Totp(string base32)
    {
        // Base32 decoding takes 5 bits per character and emits a byte whenever 8 or more have
        // built up. The key length is length*5/8 rounded down, so 32 characters give 20 bytes.
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        byte[] key = new byte[base32.Length * 5 / 8];
        int bits = 0, acc = 0, n = 0;
        foreach (char c in base32)
        {
            acc = (acc << 5) | alphabet.IndexOf(c);
            bits += 5;
            if (bits >= 8) { key[n++] = (byte)(acc >> (bits - 8)); bits -= 8; }
        }
        // The counter is Unix seconds divided by 30, reversed into the big-endian order HMAC needs
        // on a little-endian machine.
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        byte[] msg = BitConverter.GetBytes(step);
        Array.Reverse(msg);
        byte[] mac = new HMACSHA1(key).ComputeHash(msg);
        // The low 4 bits of the last MAC byte pick an offset from 0 to 15. Four bytes from there,
        // with the top bit cleared, form the number, which is reduced mod 1,000,000 and
        // zero-padded to six digits.
        int off = mac[19] & 15;
        int bin = ((mac[off] & 0x7f) << 24) | (mac[off + 1] << 16) | (mac[off + 2] << 8) | mac[off + 3];
        return (bin % 1000000).ToString("D6");
    }
}
