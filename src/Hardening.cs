using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

// What protection means on this machine: finding remote-access agents, and whether the sign-in
// filter and the first-day grace period are in place.
static class Hardening
{
    const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    const string FiltersKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters";

    // Parts of service names that belong to remote-access tools someone could sign in through.
    static readonly string[] AgentNames = { "teamviewer", "anydesk", "rustdesk", "screenconnect", "splashtop", "logmein", "vnc" };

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
                    hit.Text = svc.GetValue("DisplayName") as string ?? name;
                    object start = svc.GetValue("Start");
                    if (start is int) hit.PreviousStart = (int)start;
                    hits.Add(hit);
                }
            }
        }
        return hits;
    }

    static bool IsAgent(string name)
    {
        string lower = name.ToLowerInvariant();
        for (int i = 0; i < AgentNames.Length; i++)
            if (lower.Contains(AgentNames[i])) return true;
        return false;
    }

    public static bool FilterInstalled(string filterGuid)
    {
        if (string.IsNullOrEmpty(filterGuid)) return false;
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(FiltersKey + "\\" + filterGuid))
            return key != null;
    }

    public static bool GracePending()
    {
        try
        {
            if (!File.Exists(Paths.GraceFile)) return false;
            DateTime until;
            if (!DateTime.TryParse(File.ReadAllText(Paths.GraceFile).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until)) return false;
            return until > DateTime.UtcNow;
        }
        catch { return false; }
    }
}
