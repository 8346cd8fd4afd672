/*
 * Reads the machine's service list from the registry to find remote-access agents, and carries out
 * install and uninstall as ordered steps. Install copies the program, registers the native
 * component, writes a 24-hour grace file, creates and starts the windowslock service, and then
 * applies each hardening option the request turns on. Every step's outcome goes through Report to
 * the caller's callback and the log. Each service it disables is recorded as a
 * "service=name,start" line in the policy file, which Uninstall reads back to restore the old
 * Start values before it removes the service, secret, Telegram settings, policy and grace files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

// What protection means on this machine: finding remote-access agents, installing and removing
// the sign-in filter, the service and the chosen hardening, and whether the filter and the
// first-day grace period are in place.
static class Hardening
{
    /// <summary>
    /// Each subkey under this path is one service, and its "Start" DWORD is the value read by Scan
    /// and StartOf and written by SetStart.
    /// </summary>
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    /// <summary>
    /// FilterInstalled treats a subkey named by the filter GUID under this path as proof that the
    /// filter is registered.
    /// </summary>
    const string FiltersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";

    // Parts of service names that belong to remote-access tools someone could sign in through.
    static readonly string[] AgentNames = { "teamviewer", "anydesk", "rustdesk", "screenconnect", "splashtop", "logmein", "vnc" };

    /// <summary>
    /// Checks each service subkey name against AgentNames and returns an empty list when the
    /// Services key cannot be opened. A matching name whose subkey cannot be opened is skipped.
    /// </summary>
    public static List<AgentHit> Scan()
    {
        List<AgentHit> hits = new List<AgentHit>();
        using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
        {
            if (services == null) return hits;
            foreach (string name in services.GetSubKeyNames())
            {
                if (!IsAgent(name)) continue;
                using (RegistryKey svc = services.OpenSubKey(name))
                {
                    if (svc == null) continue;
                    AgentHit hit = new AgentHit();
                    hit.Kind = "service";
                    hit.Key = name;
                    // Falls back to the subkey name when DisplayName is missing or is not a
                    // string.
                    hit.Text = svc.GetValue("DisplayName") as string ?? name;
                    object start = svc.GetValue("Start");
                    // PreviousStart is left unset when Start is missing or is not a DWORD.
                    if (start is int) hit.PreviousStart = (int)start;
                    hits.Add(hit);
                }
            }
        }
        return hits;
    }

    /// <summary>
    /// The match is a case-insensitive substring test, so "vnc" also matches a name such as
    /// "tightvncserver".
    /// </summary>
    static bool IsAgent(string name)
    {
        string lower = name.ToLowerInvariant();
        for (int i = 0; i < AgentNames.Length; i++)
            if (lower.Contains(AgentNames[i])) return true;
        return false;
    }

    public static bool FilterInstalled(string filterGuid)
    {
        // A null or empty GUID counts as not installed, and the registry is not read at all.
        if (string.IsNullOrEmpty(filterGuid)) return false;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FiltersKey + "\\" + filterGuid))
            return key != null;
    }

    /// <summary>
    /// Returns true only when the grace file holds a parseable time later than now. A missing file,
    /// unparseable text or an I/O exception all give false.
    /// </summary>
    public static bool GracePending()
    {
        try
        {
            if (!File.Exists(Paths.GraceFile)) return false;
            DateTime until;
            // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal
            // converts a time with an offset to UTC, so the comparison with UtcNow is like for
            // like.
            if (!DateTime.TryParse(File.ReadAllText(Paths.GraceFile).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until)) return false;
            return until > DateTime.UtcNow;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only Tool catches failures to run a tool. Registry and file exceptions propagate. The policy
    /// list is filled as services are disabled and written to disk only after every option has run.
    /// </summary>
    public static void Install(InstallRequest req, Action<string> say)
    {
        CopyFiles(say);
        Native.SG_EnsureAcl();
        Report(say, "register=" + Native.DllRegisterServer());

        // Sign-in stays possible without a code for the first day, until an authenticator is set up.
        Directory.CreateDirectory(Paths.DataDir);
        // The round-trip "o" format in the invariant culture is what GracePending parses back.
        string until = DateTime.UtcNow.AddHours(24).ToString("o", CultureInfo.InvariantCulture);
        File.WriteAllText(Paths.GraceFile, until);
        Report(say, "grace until " + until);

        // sc needs the space after "binPath=" and "start=". The escaped inner quotes keep a path
        // with spaces as one token, followed by /service as its argument.
        Tool(say, "sc", "create windowslock binPath= \"\\\"" + Paths.InstalledExe + "\\\" /service\" start= auto");
        Tool(say, "sc", "start windowslock");

        List<string> policy = new List<string>();
        if (req.Firewall) Tool(say, "netsh", "advfirewall set allprofiles state on");
        // WinRM's current Start is read first so the policy can restore it. It is -1 when the
        // service is absent, in which case SetStart fails and nothing is recorded.
        if (req.WinRm) DisableService("WinRM", StartOf("WinRM"), policy, say);
        // Five wrong passwords within 15 minutes lock the account for 15 minutes.
        if (req.Lockout) Tool(say, "net", "accounts /lockoutthreshold:5 /lockoutwindow:15 /lockoutduration:15");
        if (req.Inactivity)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PolicyKey))
                key.SetValue("InactivityTimeoutSecs", 900, RegistryValueKind.DWord);
            Report(say, "InactivityTimeoutSecs=900");
        }
        // Uses the Start value captured at scan time as the value to restore, not a fresh read.
        if (req.DisableAgents)
            for (int i = 0; i < req.Agents.Count; i++)
                DisableService(req.Agents[i].Key, req.Agents[i].PreviousStart, policy, say);
        if (req.BitLocker)
        {
            string output;
            // The recovery password is eight groups of six digits; SgLog keeps it out of the log.
            if (Tool(say, "manage-bde", "-on C: -RecoveryPassword", out output) == 0)
            {
                // Takes the first run of eight hyphen-joined six-digit groups from stdout and
                // stderr combined. It is looked for only when manage-bde exited with 0.
                Match m = Regex.Match(output, @"\d{6}(-\d{6}){7}");
                Report(say, m.Success ? "RECOVERY=" + m.Value : "manage-bde gave no recovery password");
            }
        }
        if (req.DisableWinRe) Tool(say, "reagentc", "/disable");

        // Whatever text Configure returns is reported as one line.
        Report(say, TelegramSettings.Configure(req.TelegramToken, req.TelegramAdmin));

        // What was disabled, so Uninstall can set it back.
        File.WriteAllLines(Paths.PolicyFile, policy.ToArray());
        Report(say, "policy saved: " + policy.Count + " services");
    }

    /// <summary>
    /// Runs even without a policy file. Any line that does not start with "service=", lacks exactly
    /// one comma, or has a non-numeric start is skipped. For example, "service=anydesk,2" gives
    /// parts "anydesk" and "2" and sets Start back to 2.
    /// </summary>
    public static void Uninstall(Action<string> say)
    {
        Report(say, "unregister=" + Native.DllUnregisterServer());
        if (File.Exists(Paths.PolicyFile))
        {
            foreach (string line in File.ReadAllLines(Paths.PolicyFile))
            {
                if (!line.StartsWith("service=", StringComparison.Ordinal)) continue;
                // 8 is the length of "service=".
                string[] parts = line.Substring(8).Split(',');
                int start;
                if (parts.Length != 2 || !int.TryParse(parts[1], out start)) continue;
                if (SetStart(parts[0], start, say)) Report(say, parts[0] + ": Start=" + start + " set back");
            }
        }
        Tool(say, "sc", "stop windowslock");
        Tool(say, "sc", "delete windowslock");
        Report(say, "secret removed=" + Native.SG_RemoveSecret());
        TelegramSettings.Delete();
        Report(say, "Telegram settings removed");
        File.Delete(Paths.PolicyFile);
        File.Delete(Paths.GraceFile);
        Report(say, "policy and grace removed");
    }

    static void CopyFiles(Action<string> say)
    {
        // Full paths are compared ignoring case and trailing separators, so running from the
        // install folder copies nothing. Otherwise only top-level files are copied, overwriting
        // any already there.
        string from = Path.GetFullPath(Paths.ExeDir), to = Path.GetFullPath(Paths.InstallDir);
        if (string.Equals(from.TrimEnd('/', '\\'), to.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase))
        {
            Report(say, "running from " + Paths.InstallDir + ", nothing to copy");
            return;
        }
        Directory.CreateDirectory(to);
        string[] files = Directory.GetFiles(from);
        for (int i = 0; i < files.Length; i++)
            File.Copy(files[i], Path.Combine(to, Path.GetFileName(files[i])), true);
        Report(say, "copied " + files.Length + " files to " + Paths.InstallDir);
    }

    /// <summary>
    /// Returns -1 when the service key or its Start value is missing or is not an int.
    /// </summary>
    static int StartOf(string service)
    {
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + service))
        {
            object start = key == null ? null : key.GetValue("Start");
            return start is int ? (int)start : -1;
        }
    }

    /// <summary>
    /// Sets Start to 4, the Windows value for disabled. The service is recorded in the policy only
    /// when its key existed, and it is then stopped with sc.
    /// </summary>
    static void DisableService(string name, int previousStart, List<string> policy, Action<string> say)
    {
        if (!SetStart(name, 4, say)) return;
        policy.Add("service=" + name + "," + previousStart);
        Report(say, name + ": disabled (Start was " + previousStart + ")");
        Tool(say, "sc", "stop " + name);
    }

    static bool SetStart(string service, int start, Action<string> say)
    {
        // Opened writable (second argument true) so that SetValue is allowed.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + service, true))
        {
            if (key == null) { Report(say, service + ": service not found"); return false; }
            key.SetValue("Start", start, RegistryValueKind.DWord);
            return true;
        }
    }

    /// <summary>
    /// Overload for callers that need only the exit code.
    /// </summary>
    static int Tool(Action<string> say, string name, string args)
    {
        string output;
        return Tool(say, name, args, out output);
    }

    // Runs a Windows tool found on PATH with no window, and reports its exit code.
    static int Tool(Action<string> say, string name, string args, out string output)
    {
        // The output stays empty when the process cannot be started.
        output = "";
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(name, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Stderr is read on its own thread so that neither pipe can fill and stall the tool.
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                // Stdout is read here while the stderr task runs, and stderr is appended after
                // stdout rather than interleaved with it.
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                Report(say, name + " " + args + ": " + (p.ExitCode == 0 ? "ok" : "failed (" + p.ExitCode + ") " + output.Trim()));
                return p.ExitCode;
            }
        }
        catch (Win32Exception ex)
        {
            Report(say, name + " " + args + ": could not run (" + ex.Message + ")");
            return -1;
        }
    }

    // Each step's line goes on screen and, less any recovery key, into install.log.
    static void Report(Action<string> say, string line)
    {
        // say may be null, as some callers pass, and the line is still logged.
        if (say != null) say(line);
        SgLog.Write(line);
    }
}
