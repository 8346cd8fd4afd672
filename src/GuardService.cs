using System;
using System.ServiceProcess;
using System.Threading;

// The service: delivers queued sign-in records and reminds about the licence.
class GuardService : ServiceBase
{
    Timer timer;
    int busy;
    DateTime lastRemind = DateTime.MinValue;

    public GuardService() { ServiceName = "windowslock"; }

    protected override void OnStart(string[] args)
    {
        // Every 30 seconds, the "about half a minute after sign-in" that Telegram alerts promise.
        timer = new Timer(Tick, null, 0, 30000);
    }

    protected override void OnStop()
    {
        if (timer != null) timer.Dispose();
        timer = null;
    }

    void Tick(object state)
    {
        // A pass still running (a slow network) makes the next tick skip rather than overlap.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        try
        {
            TelegramSettings.Deliver();
            if (DateTime.UtcNow - lastRemind >= TimeSpan.FromHours(1))
            {
                lastRemind = DateTime.UtcNow;
                LicenseClient.MaybeRemind();
            }
        }
        catch (Exception ex) { SgLog.Write("service " + ex.Message); }
        finally { Interlocked.Exchange(ref busy, 0); }
    }
}
