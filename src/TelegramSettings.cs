using System;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.Collections.Generic;

// A small file of two facts: the bot token and who to tell. The token lives
// in its own file, encrypted to the machine with DPAPI before it is written,
// with the ACL applied before and after writing.
//
// A queued login is only deleted after Telegram says OK, or after the server
// has confirmed it.
internal sealed class TelegramStore
{
    public string Token;                                 // bot token
    public List<string> Admins = new List<string>();     // who is told
    public TelegramStore() { Token = ""; }
}

internal static class TelegramSettings
{
    static byte[] Entropy() { return Encoding.UTF8.GetBytes("windowslock-tg-v1"); }

    // What is currently on file, written so that nothing here is a bot token.
    // The token is a Telegram secret: write it out in full and anyone who
    // reads the screen owns the bot.
    public static string Describe()
    {
        TelegramStore s = Load();
        if (s == null || s.Token.Length == 0) return "Telegram sign-in alerts are off.";
        if (s.Admins.Count == 0) return "A token is saved, but there is no admin yet, so nothing is sent.";
        return "Telegram sign-in alerts are on. Admins: " + s.Admins.Count + ". The bot only sends sign-in messages.";
    }

    // Empty token and empty admin means alerts are off; that is fine.
    // A token is the secret handed out by @BotFather, for example
    // 123456789:AAEx...AX. It is checked before the form closes, since
    // anything shaped otherwise would only fail later, where no one would
    // see it.
    public static string CheckToken(string token)
    {
        if (!ValidToken((token ?? "").Trim()))
            return "The token format is not valid. It looks like 123456789: followed by letters, copied from BotFather";
        return null;
    }
    public static string CheckAdmin(string admin)
    {
        if (!ValidAdmin((admin ?? "").Trim()))
            return "The admin ID must be a number, for example 123456789";
        return null;
    }

    public static string Configure(string token, string admin)
    {
        token = (token ?? "").Trim();
        admin = (admin ?? "").Trim();
        if (token.Length == 0 && admin.Length == 0)
        {
            Delete();
            return "Telegram was left empty, so no alert is sent after sign-in";
        }
        if (token.Length == 0 || admin.Length == 0)
            return "The token and the admin ID must both be filled in. Alerts were not turned on";
        if (!ValidToken(token))
            return "The token format is not valid, so alerts were not turned on. It looks like 123456789: followed by letters";
        if (!ValidAdmin(admin))
            return "The admin ID must be a number, so alerts were not turned on";
        TelegramStore s = new TelegramStore();
        s.Token = token;
        s.Admins.Add(admin);
        Save(s);
        return "Telegram sign-in alerts are on. A message is sent about half a minute after sign-in. The bot runs no commands";
    }

    // Replacing the token keeps the current admins.
    public static string ReplaceToken(string token)
    {
        token = (token ?? "").Trim();
        if (!ValidToken(token))
            throw new ArgumentException("The token format is not valid. It looks like 123456789: followed by letters, copied from BotFather");
        TelegramStore s = Load() ?? new TelegramStore();
        s.Token = token;
        Save(s);
        if (s.Admins.Count != 0)
            return "Token replaced. The existing admins still receive sign-in alerts.";
        else
            return "Token replaced. There is no admin yet, so nothing is sent.";
    }

    public static string AddAdmin(string admin)
    {
        admin = (admin ?? "").Trim();
        if (!ValidAdmin(admin))
            throw new ArgumentException("The admin ID must be a number, for example 123456789");
        TelegramStore s = Load() ?? new TelegramStore();
        for (int i = 0; i < s.Admins.Count; i++)
            if (s.Admins[i] == admin) return "That admin is already on the list.";
        // The limit of 20 is checked after the duplicate test, so re-adding an existing admin at
        // the limit still succeeds.
        if (s.Admins.Count >= 20)
            throw new ArgumentException("At most 20 admins are allowed");
        s.Admins.Add(admin);
        Save(s);
        if (s.Token.Length == 0)
            return "Admin added. There is no token yet, so nothing is sent.";
        else
            return "Added admin " + admin + "\u3002";
    }

    public static string RemoveAdmin(string admin)
    {
        admin = (admin ?? "").Trim();
        if (!ValidAdmin(admin))
            throw new ArgumentException("The admin ID must be a number");
        TelegramStore s = Load();
        if (s == null) return "Sign-in alerts are not set up.";
        bool found = false;
        // Walking backwards lets RemoveAt drop every duplicate without skipping entries.
        for (int i = s.Admins.Count - 1; i >= 0; i--)
            if (s.Admins[i] == admin) { s.Admins.RemoveAt(i); found = true; }
        if (!found) return "That admin is not on the list.";
        Save(s);
        return "Removed admin " + admin + "\u3002";
    }

    public static void Delete()
    {
        try { if (File.Exists(Paths.TelegramFile)) File.Delete(Paths.TelegramFile); }
        catch { }
        // Turning alerts off also discards queued records, including ones not yet reported to the
        // cloud.
        DropQueue();
    }

    // Drain the login queue.
    public static void Deliver()
    {
        TelegramStore s = Load();
        bool toTelegram = s != null && s.Token.Length > 0 && s.Admins.Count > 0;
        if (!toTelegram) { DeliverCloudOnly(); return; }
        if (!Directory.Exists(Paths.LoginDir)) return;
        string[] files = Directory.GetFiles(Paths.LoginDir, "*.txt");
        // Ordinal sort of the file names is taken as oldest first, so the names must sort by time.
        Array.Sort(files, StringComparer.Ordinal);    // oldest first
        // Only the newest 30 records survive; with 34 files the first 4 are deleted before
        // sending.
        if (files.Length > 30)                        // keep the folder bounded
        {
            for (int i = 0; i < files.Length - 30; i++)
                try { File.Delete(files[i]); } catch { }
            // The list is read again since a failed delete leaves a file in place.
            files = Directory.GetFiles(Paths.LoginDir, "*.txt");
            Array.Sort(files, StringComparer.Ordinal);
        }
        // At most five records are handled per pass, so a backlog of 30 drains over six passes.
        int n = files.Length < 5 ? files.Length : 5;  // a few per pass
        for (int i = 0; i < n; i++)
        {
            // The record goes away as soon as Telegram OR the cloud has
            // taken it, because either one is enough to know that the record
            // is not lost.
            bool reported = false;
            // The cloud report happens before the Telegram send and its failure is swallowed, so
            // one channel never blocks the other.
            try { reported = LicenseClient.ReportLoginFile(files[i]); }
            catch { reported = false; }
            // Passing the token lets Format strip it from any field that happens to contain it.
            string text = Format(files[i], s.Token);
            bool sent = true;
            // Every admin is tried even after one fails; the record counts as sent only if all
            // sends succeeded.
            for (int k = 0; k < s.Admins.Count; k++)
                if (!Send(s.Token, s.Admins[k], text)) sent = false;
            if (sent || reported) { try { File.Delete(files[i]); } catch { } }
        }
    }

    // Without Telegram the queue still goes to the cloud.
    public static void DeliverCloudOnly()
    {
        if (!Directory.Exists(Paths.LoginDir)) return;
        string[] files = Directory.GetFiles(Paths.LoginDir, "*.txt");
        Array.Sort(files, StringComparer.Ordinal);
        int n = files.Length < 5 ? files.Length : 5;
        for (int i = 0; i < n; i++)
        {
            bool reported = false;
            try { reported = LicenseClient.ReportLoginFile(files[i]); }
            catch { }
            if (reported) { try { File.Delete(files[i]); } catch { } }
        }
    }

    // The queue file holds name=value fields; the message is built here,
    // where the token is known and can be kept out of it.
    static string Format(string path, string token)
    {
        string body = "";
        try { body = File.ReadAllText(path, Encoding.UTF8); } catch { body = ""; }
        string when = Field(body, "when");
        string kind = Field(body, "kind");
        string user = Field(body, "user");
        string from = Field(body, "from");
        // Only the two known kinds pass through; anything else is shown as a sign-in.
        if (kind != "sign-in" && kind != "unlock") kind = "sign-in";
        if (user.Length == 0) user = "unknown account";
        if (from.Length == 0) from = "unknown";
        // A record with no time gets the local time of delivery, not of the event.
        if (when.Length == 0) when = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        string host = Environment.MachineName;
        return "windowslock sign-in alert\n"
             + "Computer: " + Clean(host, token) + "\n"
             + "Account: " + Clean(user, token) + "\n"
             + "Event: " + kind + "\n"
             + "From: " + Clean(from, token) + "\n"
             + "Time: " + Clean(when, token);
    }
    static string Field(string body, string name)
    {
        string[] lines = body.Replace("\r", "").Split('\n');
        string want = name + "=";
        for (int i = 0; i < lines.Length; i++)
            if (lines[i].StartsWith(want, StringComparison.Ordinal))
                return Clean(lines[i].Substring(want.Length), "");
        return "";
    }
    static string Clean(string value, string token)
    {
        if (value == null) return "";
        // The token is removed before truncating, so a token split across the 80-character limit
        // cannot leave a partial copy behind.
        if (token != null && token.Length > 0) value = value.Replace(token, "");
        StringBuilder sb = new StringBuilder();
        // Output is capped at 80 characters and control characters become spaces, so a field
        // cannot add lines to the message.
        for (int i = 0; i < value.Length && sb.Length < 80; i++)
        {
            char c = value[i];
            if (c == '\r' || c == '\n' || c < ' ') c = ' ';
            sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    public static void SendRaw(string text)
    {
        TelegramStore s = Load();
        if (s == null || s.Token.Length == 0 || s.Admins.Count == 0) return;
        for (int i = 0; i < s.Admins.Count; i++) Send(s.Token, s.Admins[i], text);
    }
    static bool Send(string token, string admin, string text)
    {
        // telegram.api.txt next to the executable may override the Bot API's address.
        string url = LicenseClient.ApiSetting("telegram.api.txt", "https://api.telegram.org") + "/bot" + token + "/sendMessage";
        // "/sendMessage" only. Nothing that could read or change anything.
        try
        {
            // This sets the process-wide protocol to TLS 1.2 before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Timeout = 12000; req.ReadWriteTimeout = 12000;
            // Redirects are refused so the token-bearing request is not replayed to another host.
            req.AllowAutoRedirect = false;
            byte[] body = Encoding.UTF8.GetBytes(
                "chat_id=" + Uri.EscapeDataString(admin) +
                "&text=" + Uri.EscapeDataString(text));
            req.ContentLength = body.Length;
            using (Stream st = req.GetRequestStream()) st.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                return resp.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception e)
        {
            // Never let a bad token or a network error bubble up. The token
            // must not reach the log either: a network error message can
            // contain the request URL, which is built from the token.
            SgLog.Write("telegram send " + Redact(e.Message, token));
            return false;
        }
    }

    // The token and anything that could hold one must not reach the log, even
    // by accident.
    static string Redact(string text, string token)
    {
        if (text == null) return "";
        if (token != null && token.Length > 0) text = text.Replace(token, "***");
        // Everything from the first "/bot" is cut, hiding a token even when it differs from the
        // saved one.
        int i = text.IndexOf("/bot", StringComparison.Ordinal);
        if (i >= 0) text = text.Substring(0, i) + "/bot***";
        // Log entries are capped at 180 characters.
        if (text.Length > 180) text = text.Substring(0, 180);
        return text;
    }

    static void Save(TelegramStore store)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("token=");
        sb.Append(store.Token);
        sb.Append("\n");
        for (int i = 0; i < store.Admins.Count; i++)
        {
            sb.Append("admin=");
            sb.Append(store.Admins[i]);
            sb.Append("\n");
        }
        Directory.CreateDirectory(Paths.DataDir);
        // The ACL is set before writing so the new file inherits it, and again after in case the
        // write replaced it.
        Native.SG_EnsureAcl();
        byte[] plain = Encoding.UTF8.GetBytes(sb.ToString());
        // LocalMachine scope lets any account on this machine decrypt, given the same entropy; the
        // entropy string must never change or saved files stop loading.
        byte[] blob = ProtectedData.Protect(plain, Entropy(), DataProtectionScope.LocalMachine);
        File.WriteAllBytes(Paths.TelegramFile, blob);
        Native.SG_EnsureAcl();
    }

    static TelegramStore Load()
    {
        try
        {
            if (!File.Exists(Paths.TelegramFile)) return null;
            byte[] blob = File.ReadAllBytes(Paths.TelegramFile);
            byte[] plain = ProtectedData.Unprotect(blob, Entropy(), DataProtectionScope.LocalMachine);
            string text = Encoding.UTF8.GetString(plain);
            TelegramStore store = new TelegramStore();
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("token=", StringComparison.Ordinal))
                    store.Token = lines[i].Substring(6).Trim();
                else if (lines[i].StartsWith("admin=", StringComparison.Ordinal))
                {
                    string v = lines[i].Substring(6).Trim();
                    // Invalid admin lines are skipped silently rather than failing the whole load.
                    if (ValidAdmin(v)) store.Admins.Add(v);
                }
            }
            // A stored token that fails the format check is dropped, leaving alerts off instead of
            // failing on send.
            if (!ValidToken(store.Token)) store.Token = "";
            return store;
        }
        catch
        {
            // Any read or decrypt failure reads as no configuration at all.
            return null;
        }
    }

    static void DropQueue()
    {
        try
        {
            if (!Directory.Exists(Paths.LoginDir)) return;
            string[] files = Directory.GetFiles(Paths.LoginDir, "*.txt");
            for (int i = 0; i < files.Length; i++) try { File.Delete(files[i]); } catch { }
        }
        catch { }
    }

    static bool ValidToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        int c = token.IndexOf(':');
        // The numeric bot ID before the colon must be 6 to 15 digits.
        if (c < 6 || c > 15) return false;
        // At least 20 characters must follow the colon and the whole token is at most 80; for a
        // colon at 9 the minimum length is 30.
        if (token.Length < c + 21 || token.Length > 80) return false;
        for (int i = 0; i < c; i++)
            if (token[i] < '0' || token[i] > '9') return false;
        for (int i = c + 1; i < token.Length; i++)
        {
            char ch = token[i];
            bool ok = (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z')
                      || (ch >= 'a' && ch <= 'z') || ch == '_' || ch == '-';
            if (!ok) return false;
        }
        return true;
    }

    static bool ValidAdmin(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        long n;
        // Zero is rejected; a leading minus is allowed, as group chat IDs are negative.
        if (!long.TryParse(id, out n) || n == 0) return false;
        string digits = id[0] == '-' ? id.Substring(1) : id;
        // The ID must have 5 to 16 digits, not counting the sign.
        return digits.Length >= 5 && digits.Length <= 16;
    }
}
