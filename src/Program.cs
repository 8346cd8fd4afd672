using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Entry point. The same exe decides what it is from its arguments.
//
//   (no arguments)   admin console
//   /service         the Windows service
//   anything else    CLI
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Never search the current directory for DLLs.
        Native.SetDllDirectory("");

        // The service check comes before the elevation check so the service never tries to
        // relaunch itself through a UAC prompt, which it could not show.
        if (Has(args, "/service")) { ServiceBase.Run(new GuardService()); return 0; }

        // Anything else that ends up here unelevated gets elevated first rather than doing
        // half a job as the wrong account.
        if (!IsAdmin()) return Relaunch(args);

        // Reached only when elevated, so an elevated relaunch of a CLI call lands here with the
        // same arguments.
        if (args != null && args.Length > 0)
        {
            OpenConsole();
            return Cli.Run(args);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        return 0;
    }

    static void OpenConsole()
    {
        // Attaching to the parent console lets CLI output appear in the shell that started it;
        // AllocConsole then gives a console of its own when there was none to attach to.
        Native.AttachConsole(-1);
        Native.AllocConsole();
        try
        {
            // The standard streams are rebound after the console exists, with AutoFlush so output
            // is not lost when the process ends.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch { }
    }

    static bool Has(string[] args, string value)
    {
        if (args == null) return false;
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    static bool IsAdmin()
    {
        var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        var p = new System.Security.Principal.WindowsPrincipal(id);
        return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    static int Relaunch(string[] args)
    {
        var psi = new ProcessStartInfo();
        psi.FileName = Application.ExecutablePath;
        psi.UseShellExecute = true;
        psi.Verb = "runas";
        // Each argument is quoted, so one holding a space or a quote arrives whole.
        if (args != null && args.Length > 0) psi.Arguments = string.Join(" ", Array.ConvertAll(args, Quote));
        // A declined UAC prompt throws here, and nothing ran.
        try { Process.Start(psi); } catch { return 1; }
        return 0;
    }

    // Quotes one argument the way the C runtime splits a command line: backslashes are doubled
    // only where a quote follows them, the closing quote included.
    static string Quote(string arg)
    {
        return "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\"";
    }
}

static class Paths
{
    /// <summary>
    /// Fixed locations, not derived from ExeDir, so every mode finds the same files wherever it was
    /// started from.
    /// </summary>
    public const string InstallDir = @"C:\Program Files\windowslock";
    public const string DataDir = @"C:\ProgramData\windowslock";

    public static string ExeDir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
    public static string PolicyFile { get { return Path.Combine(DataDir, "policy.txt"); } }
    public static string GraceFile { get { return Path.Combine(DataDir, "grace.until"); } }
    public static string InstalledExe { get { return Path.Combine(InstallDir, "windowslock.exe"); } }
    public static string InstalledDll { get { return Path.Combine(InstallDir, "windowslock.dll"); } }
    public static string TelegramFile { get { return Path.Combine(DataDir, "telegram.bin"); } }
    public static string LicenseFile { get { return Path.Combine(DataDir, "license.bin"); } }
    public static string LoginDir { get { return Path.Combine(DataDir, "logins"); } }
}
