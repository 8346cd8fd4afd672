/*
 * Carries the chosen install options as flags, most of them on by default, plus optional Telegram
 * settings and a list of found agents.
 */
using System.Collections.Generic;

sealed class InstallRequest
{
    public bool BitLocker;
    public bool DisableWinRe;
    public bool Firewall = true;
    public bool WinRm = true;
    public bool Lockout = true;
    public bool Inactivity = true;
    public bool DisableAgents = true;
    public string TelegramToken;
    public string TelegramAdmin;
    public List<AgentHit> Agents = new List<AgentHit>();
}
