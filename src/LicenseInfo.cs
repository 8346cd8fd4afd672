// What Check returns, in one place. Ok is whether to carry on at all.
internal sealed class LicenseInfo
{
    public bool Ok;              // carry on
    public bool Remind;
    public bool Expired;
    public bool InGrace;
    public string Key = "";
    public string MachineId = "";
    public string ExpiresAt = "";
    public string Plan = "";
    public string Status = "";
    public string Message = "";
    /// <summary>
    /// int.MaxValue stands for no known expiry, so any days-left comparison treats it as far off.
    /// </summary>
    public int DaysLeft = int.MaxValue;
}
