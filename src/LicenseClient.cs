/*
 * Activates, checks, transfers and caches a software license against an HTTP licensing API, and
 * reports sign-in events to it. Requests are JSON strings built by hand and sent by PostJson.
 * Replies are read into a LicenseInfo by ParseResponse, which relies on the small
 * ReadString/ReadBool scanner. SaveLocal writes results to a file encrypted with DPAPI at machine
 * scope, and LoadLocal reads it back and works out days left and expiry from the stored date.
 * CheckOnline needs a key cached by an earlier Activate; it asks the server, refreshes the cache,
 * and falls back to the cached state when the request throws. EnsureLicensed and MaybeRemind both
 * build on CheckOnline.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

static class LicenseClient
{
    public const string DefaultApiBase = "https://license-server.example";
    public const string BuyUrl = "https://license-server.example/buy";

    // license.api.txt next to the executable may override the API base.
    public static string ApiBase { get { return ApiSetting("license.api.txt", DefaultApiBase); } }

    // A server's address from a file next to the executable, else the built-in one.
    internal static string ApiSetting(string file, string fallback)
    {
        try
        {
            string path = Path.Combine(Paths.ExeDir, file);
            if (File.Exists(path))
            {
                string u = File.ReadAllText(path, Encoding.UTF8).Trim();
                // Text of eight characters or fewer is ignored, so an empty or near-empty file
                // keeps the fallback. A trailing slash is removed because callers append paths
                // that begin with '/'.
                if (u.Length > 8)
                    return u.TrimEnd('/');
            }
        }
        catch { }
        // A read failure or an exception also returns the fallback.
        return fallback;
    }

    /// <summary>
    /// Extra entropy for DPAPI. Protect and Unprotect must get the same bytes, so changing them
    /// makes existing cache files unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("normetro-lic-v1");

    /// <summary>
    /// Returns the registry MachineGuid in upper case. If it is absent or empty, or the read
    /// throws, the id is built from the machine and user names: host SRV1 and user admin give
    /// FALLBACK-SRV1-ADMIN. That fallback id differs per user on the same machine.
    /// </summary>
    public static string MachineId()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key != null)
                {
                    object g = key.GetValue("MachineGuid");
                    if (g != null)
                    {
                        string s = g.ToString().Trim();
                        if (s.Length > 0)
                            return s.ToUpperInvariant();
                    }
                }
            }
        }
        catch { }
        return ("FALLBACK-" + Environment.MachineName + "-" + Environment.UserName).ToUpperInvariant();
    }

    public static string HostName()
    {
        try { return Environment.MachineName; }
        catch { return ""; }
    }

    // ---------- 本机缓存 ----------
    public static LicenseInfo LoadLocal()
    {
        // MachineId starts as this machine's id and is replaced if the file has a machine line.
        LicenseInfo info = new LicenseInfo();
        info.MachineId = MachineId();
        try
        {
            if (!File.Exists(Paths.LicenseFile)) return info;
            byte[] protectedData = File.ReadAllBytes(Paths.LicenseFile);
            // Decryption uses LocalMachine scope and the same Entropy as SaveLocal. Bytes from
            // another machine, or corrupted bytes, throw into the catch, which sets only Message.
            byte[] data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.LocalMachine);
            string text = Encoding.UTF8.GetString(data);
            // Splitting on both CR and LF, with empty entries removed, accepts either line ending.
            // Each line splits at its first '=', so a value may contain '='. Lines with no '=', or
            // starting with '=', are skipped.
            string[] lines = text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                string k = lines[i].Substring(0, eq).Trim();
                string v = lines[i].Substring(eq + 1).Trim();
                if (k == "key") info.Key = v;
                else if (k == "expires") info.ExpiresAt = v;
                else if (k == "plan") info.Plan = v;
                else if (k == "status") info.Status = v;
                else if (k == "machine") info.MachineId = v;
            }
            // Status is derived only when a key was read. Ok allows three days past expiry
            // (IsExpiredLocal), but Expired turns true as soon as DaysLeft goes negative, so for
            // about three days a license is both Ok and Expired. Remind covers 0 to 7 days left.
            // An unparseable date gives DaysLeft int.MaxValue with Ok true.
            if (info.Key.Length > 0)
            {
                info.Ok = !IsExpiredLocal(info);
                info.DaysLeft = DaysLeftLocal(info);
                info.Expired = info.DaysLeft < 0;
                info.Remind = info.DaysLeft >= 0 && info.DaysLeft <= 7;
                info.Message = LocalMessage(info);
            }
        }
        catch (Exception ex)
        {
            info.Message = "Could not read the local license: " + ex.Message;
        }
        return info;
    }

    /// <summary>
    /// Writes the five fields as key=value lines and encrypts them with DPAPI at machine scope,
    /// overwriting the license file. Null fields become empty, and an empty MachineId is replaced
    /// by this machine's id. Exceptions reach the caller.
    /// </summary>
    public static void SaveLocal(LicenseInfo info)
    {
        Directory.CreateDirectory(@"C:\ProgramData\normetro");
        StringBuilder sb = new StringBuilder();
        sb.Append("key=").Append(info.Key ?? "").Append('\n');
        sb.Append("expires=").Append(info.ExpiresAt ?? "").Append('\n');
        sb.Append("plan=").Append(info.Plan ?? "").Append('\n');
        sb.Append("status=").Append(info.Status ?? "").Append('\n');
        sb.Append("machine=").Append(string.IsNullOrEmpty(info.MachineId) ? MachineId() : info.MachineId).Append('\n');
        byte[] plain = Encoding.UTF8.GetBytes(sb.ToString());
        byte[] data = ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(Paths.LicenseFile, data);
    }

    public static void DeleteLocal()
    {
        // Errors while deleting are ignored.
        try
        {
            if (File.Exists(Paths.LicenseFile))
                File.Delete(Paths.LicenseFile);
        }
        catch { }
    }

    // ---------- 激活 ----------
    public static LicenseInfo Activate(string key)
    {
        // The key is trimmed and upper-cased before it is sent and cached; a null key becomes
        // empty and is still sent.
        key = (key ?? "").Trim().ToUpperInvariant();
        string body = "{\"license_key\":\"" + JsonEscape(key) + "\",\"machine_id\":\"" + JsonEscape(MachineId()) + "\",\"hostname\":\"" + JsonEscape(HostName()) + "\"}";
        // PostJson returns the error body for HTTP error statuses, so a rejection is parsed like
        // any other reply. Only network failures, or error replies with an empty body, throw out
        // of Activate.
        string resp = PostJson(ApiBase + "/api/v1/activate", body);
        LicenseInfo info = ParseResponse(resp);
        // Only a successful activation is cached. A key returned by the server replaces the typed
        // one, and the stored machine id is always the current one.
        if (info.Ok)
        {
            if (string.IsNullOrEmpty(info.Key))
                info.Key = key;
            info.MachineId = MachineId();
            SaveLocal(info);
        }
        return info;
    }

    // 远程校验（已有本地 key）
    public static LicenseInfo CheckOnline()
    {
        LicenseInfo local = LoadLocal();
        if (string.IsNullOrEmpty(local.Key))
        {
            local.Ok = false;
            local.Message = "No license is activated. Open " + BuyUrl + " to buy one.";
            return local;
        }
        try
        {
            string body = "{\"license_key\":\"" + JsonEscape(local.Key) + "\",\"machine_id\":\"" + JsonEscape(MachineId()) + "\"}";
            string resp = PostJson(ApiBase + "/api/v1/check", body);
            LicenseInfo info = ParseResponse(resp);
            if (string.IsNullOrEmpty(info.Key))
                info.Key = local.Key;
            info.MachineId = MachineId();
            // The cache is rewritten when the reply is Ok or carries an expiry. A rejection that
            // has a date still updates the cached status; a bare rejection leaves the old cache.
            if (!string.IsNullOrEmpty(info.ExpiresAt) || info.Ok)
                SaveLocal(info);
            return info;
        }
        catch (Exception ex)
        {
            // local.Ok comes from LoadLocal's date check, so offline use continues until three
            // days past the cached expiry.
            if (local.Ok)
            {
                local.Message = "The online check failed. Using the local license for now: " + ex.Message;
                return local;
            }
            local.Message = "The online check failed: " + ex.Message;
            return local;
        }
    }

    // 业务命令前的总闸。返回 false 表示拒绝执行
    public static bool EnsureLicensed(out string message)
    {
        // Each call goes to the server through CheckOnline, so a guarded command can wait on the
        // 15-second request timeouts.
        LicenseInfo info = CheckOnline();
        message = info.Message;
        if (info.Ok)
            return true;
        if (string.IsNullOrEmpty(message))
            message = "A valid license is required to continue.";
        return false;
    }

    public static string DescribeLocal()
    {
        LicenseInfo info = LoadLocal();
        if (string.IsNullOrEmpty(info.Key))
            return "No license is activated. Buy one: " + BuyUrl;
        // int.MaxValue marks an unparseable expiry and is shown as '?'.
        string left = info.DaysLeft == int.MaxValue ? "?" : info.DaysLeft.ToString();
        // With 3 days left, the text reads 'about 3 days left (renew soon)'.
        return "License " + MaskKey(info.Key) + " · " + (info.Plan.Length > 0 ? info.Plan + " · " : "") + "expires " + info.ExpiresAt + " · about " + left + " days left" + (info.Remind ? " (renew soon)" : "") + (info.Expired ? " (expired)" : "");
    }

    // 到期前 7 天（或刚过期）提醒一次，每天最多一次
    public static void MaybeRemind()
    {
        LicenseInfo info = CheckOnline();
        // Continues only inside the reminder window, or when the license is expired and the server
        // reports grace. LoadLocal never sets InGrace, so the second case cannot fire when
        // CheckOnline falls back to the cache.
        if (!info.Remind && !(info.Expired && info.InGrace))
            return;
        // The flag file holds the UTC date of the last reminder. A match skips sending, which
        // allows one reminder per UTC day; if the flag cannot be read, the reminder is sent.
        string flag = Path.Combine(@"C:\ProgramData\normetro", "license.remind.day");
        DateTime now = DateTime.UtcNow;
        string today = now.ToString("yyyy-MM-dd");
        try
        {
            if (File.Exists(flag) && File.ReadAllText(flag).Trim() == today)
                return;
        }
        catch { }
        string body = "normetro license reminder\nComputer: " + HostName() + "\n" + (info.Message.Length > 0 ? info.Message : "The license is about to expire") + "\nRenew: " + BuyUrl;
        // A send failure is ignored and the flag is still written, so the reminder is not retried
        // that day.
        try { TelegramSettings.SendRaw(body); } catch { }
        try
        {
            Directory.CreateDirectory(@"C:\ProgramData\normetro");
            File.WriteAllText(flag, today, Encoding.UTF8);
        }
        catch { }
        SgLog.Write("license remind days_left=" + info.DaysLeft);
    }

    // 解绑：机器搬迁。成功后清除本地 key，同一 key 可在新机重新激活
    public static LicenseInfo TransferUnbind()
    {
        LicenseInfo local = LoadLocal();
        if (string.IsNullOrEmpty(local.Key))
        {
            local.Ok = false;
            local.Message = "No license key is stored on this machine";
            return local;
        }
        string body = "{\"license_key\":\"" + JsonEscape(local.Key) + "\",\"machine_id\":\"" + JsonEscape(MachineId()) + "\"}";
        // Unlike CheckOnline, network errors here reach the caller.
        string resp = PostJson(ApiBase + "/api/v1/transfer", body);
        LicenseInfo info = ParseResponse(resp);
        // Success is accepted from ParseResponse or from a direct ReadBool on the raw reply. The
        // cache is then deleted so the key can be activated elsewhere. The message falls back to
        // fixed English text when the server sends none or sends CJK text.
        if (info.Ok || ReadBool(resp, "ok"))
        {
            DeleteLocal();
            info.Ok = true;
            info.Key = local.Key;
            info.Message = ReadString(resp, "message");
            if (HasCjk(info.Message)) info.Message = "";
            if (string.IsNullOrEmpty(info.Message))
                info.Message = "Unbound. The same license key can be activated on a new server";
        }
        return info;
    }

    // 上报一次登录事件文件到许可证系统
    public static bool ReportLoginFile(string path)
    {
        string body = "";
        // If the event file is missing or unreadable, the method returns false without contacting
        // the server.
        try { body = File.ReadAllText(path, Encoding.UTF8); }
        catch { return false; }
        LicenseInfo local = LoadLocal();
        string when = Field(body, "when");
        string kind = Field(body, "kind");
        string user = Field(body, "user");
        string from = Field(body, "from");
        // Fields missing from the file are sent as empty strings, and kind defaults to sign-in.
        // The key comes from the cache and may be empty.
        string json = "{\"license_key\":\"" + JsonEscape(local.Key) + "\",\"machine_id\":\"" + JsonEscape(MachineId()) + "\",\"hostname\":\"" + JsonEscape(HostName()) + "\",\"account\":\"" + JsonEscape(user) + "\",\"kind\":\"" + JsonEscape(kind.Length > 0 ? kind : "sign-in") + "\",\"source_ip\":\"" + JsonEscape(from) + "\",\"event_time\":\"" + JsonEscape(when) + "\"}";
        try
        {
            // The result is the reply's ok flag. An HTTP error with a body yields false through
            // ReadBool; network failures are logged and also yield false.
            return ReadBool(PostJson(ApiBase + "/api/v1/login-event", json), "ok");
        }
        catch (Exception ex)
        {
            SgLog.Write("login-event " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the trimmed text after the first line that starts with name=, compared
    /// case-sensitively. For 'user=bob\nuser=eve' and name 'user' it gives 'bob'; if no line
    /// matches it gives ''.
    /// </summary>
    static string Field(string body, string name)
    {
        string[] lines = body.Replace("\r", "").Split('\n');
        string prefix = name + "=";
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].StartsWith(prefix, StringComparison.Ordinal))
                return lines[i].Substring(prefix.Length).Trim();
        }
        return "";
    }

    // ---------- HTTP ----------
    static LicenseInfo ParseResponse(string json)
    {
        LicenseInfo info = new LicenseInfo();
        info.Ok = ReadBool(json, "ok");
        info.Key = ReadString(json, "license_key");
        info.ExpiresAt = ReadString(json, "expires_at");
        info.Plan = ReadString(json, "plan");
        info.Status = ReadString(json, "status");
        info.Message = ReadString(json, "message");
        // The error field is used when message is absent.
        if (string.IsNullOrEmpty(info.Message)) info.Message = ReadString(json, "error");
        // A message containing CJK ideographs is dropped, so a default English message replaces it
        // below.
        if (HasCjk(info.Message)) info.Message = "";
        info.Remind = ReadBool(json, "remind");
        info.Expired = ReadBool(json, "expired");
        info.InGrace = ReadBool(json, "in_grace");
        // ReadString accepts days_left as a number or a string. If it does not parse, the value is
        // computed from expires_at, which gives int.MaxValue when that is missing too.
        string dl = ReadString(json, "days_left");
        int d;
        if (int.TryParse(dl, out d)) info.DaysLeft = d;
        else info.DaysLeft = DaysLeftLocal(info);
        if (string.IsNullOrEmpty(info.Message))
            info.Message = info.Ok ? LocalMessage(info) : "The license server rejected this request.";
        return info;
    }

    static string PostJson(string url, string body)
    {
        // Sets TLS 1.2 for the whole process on every call, which also affects other requests
        // through ServicePointManager.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST";
        req.ContentType = "application/json; charset=utf-8";
        // Connecting and reading each get 15 seconds.
        req.Timeout = 15000;
        req.ReadWriteTimeout = 15000;
        req.UserAgent = "NormeTro/1.0";
        byte[] data = Encoding.UTF8.GetBytes(body);
        req.ContentLength = data.Length;
        using (Stream rs = req.GetRequestStream())
            rs.Write(data, 0, data.Length);
        try
        {
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
        catch (WebException we)
        {
            // For HTTP error statuses, the response body is returned as if the call had succeeded,
            // so callers read ok or error from it. With no response, or an empty body, the
            // original WebException is rethrown.
            if (we.Response != null)
            {
                using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                {
                    string errBody = sr.ReadToEnd();
                    if (!string.IsNullOrEmpty(errBody))
                        return errBody;
                }
            }
            throw;
        }
    }

    // 超小 JSON 取值
    static string ReadString(string json, string key)
    {
        // Finds the first quoted key anywhere in the text, ignoring case and nesting, then reads
        // the value after the next colon. A value that begins with 'n' is treated as null and
        // gives ''.
        if (string.IsNullOrEmpty(json)) return "";
        string needle = "\"" + key + "\"";
        int i = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return "";
        i = json.IndexOf(':', i + needle.Length);
        if (i < 0) return "";
        i++;
        while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
        if (i >= json.Length) return "";
        if (json[i] == 'n') return "";
        if (json[i] == '"')
        {
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < json.Length)
            {
                char c = json[i++];
                if (c == '\\' && i < json.Length)
                {
                    char e = json[i++];
                    if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else sb.Append(e);
                }
                else if (c == '"') break;
                else sb.Append(c);
            }
            return sb.ToString();
        }
        // Other values run to the next comma, brace, bracket or whitespace: {"days_left": 12}
        // gives "12".
        int j = i;
        while (j < json.Length && ",}] \r\n\t".IndexOf(json[j]) < 0) j++;
        return json.Substring(i, j - i).Trim();
    }

    static bool ReadBool(string json, string key)
    {
        // "true" or "1" from ReadString counts. Otherwise the method looks at up to 12 characters
        // after the colon for a leading "true", ignoring case.
        string v = ReadString(json, key).ToLowerInvariant();
        if (v == "true" || v == "1") return true;
        string needle = "\"" + key + "\"";
        int i = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        if (i < 0) return false;
        i = json.IndexOf(':', i + needle.Length);
        if (i < 0) return false;
        string rest = json.Substring(i + 1, Math.Min(12, json.Length - i - 1)).TrimStart().ToLowerInvariant();
        return rest.StartsWith("true");
    }

    static string JsonEscape(string value)
    {
        if (value == null) return "";
        // Backslashes are escaped before quotes so the backslashes added for quotes are not
        // doubled. CR is removed and LF becomes a space; other control characters pass through
        // unchanged.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ");
    }

    static bool IsExpiredLocal(LicenseInfo info)
    {
        DateTime exp;
        if (!TryParseUtc(info.ExpiresAt, out exp)) return false;
        // Three days of grace: an expiry at midnight on day D counts as expired only after
        // midnight on day D+3.
        return DateTime.UtcNow > exp.AddDays(3);
    }

    static int DaysLeftLocal(LicenseInfo info)
    {
        DateTime exp;
        if (!TryParseUtc(info.ExpiresAt, out exp)) return int.MaxValue;
        // Floor rounds down: 2.5 days ahead gives 2, and 6 hours past expiry gives -1.
        return (int)Math.Floor((exp - DateTime.UtcNow).TotalDays);
    }

    static bool TryParseUtc(string value, out DateTime exp)
    {
        exp = DateTime.MinValue;
        if (string.IsNullOrEmpty(value)) return false;
        // Removing Z and then using AssumeUniversal reads a bare timestamp as UTC; an explicit
        // offset is converted to UTC. With a null provider, parsing uses the current culture.
        value = value.Trim().Replace("Z", "");
        if (DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp))
            return true;
        return false;
    }

    static bool HasCjk(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // U+4E00 to U+9FFF is the CJK Unified Ideographs block.
            if (c >= 0x4E00 && c <= 0x9FFF)
                return true;
        }
        return false;
    }

    static string LocalMessage(LicenseInfo info)
    {
        // The checks run in order: unknown expiry, then expired, then the 0-7 day window, then
        // plain valid.
        if (info.DaysLeft == int.MaxValue) return "The license is valid.";
        if (info.DaysLeft < 0) return "The license has expired. Renew at " + BuyUrl + ".";
        if (info.DaysLeft <= 7) return "The license has " + info.DaysLeft + " days left. Renew at " + BuyUrl;
        return "The license is valid, with " + info.DaysLeft + " days left.";
    }

    static string MaskKey(string key)
    {
        // Keys shorter than 10 characters are returned unmasked. Longer keys keep their first 7
        // and last 5 characters, so ABCDEFGHIJ becomes ABCDEFG****FGHIJ.
        if (string.IsNullOrEmpty(key) || key.Length < 10) return key;
        return key.Substring(0, 7) + "****" + key.Substring(key.Length - 5);
    }
}
