/*
 * Declares the native calls into kernel32 and windowslock.dll, turns the DLL's integer status
 * codes into messages for the user, and renders text as a QR image. Each StringBuilder output
 * parameter is paired with an int that gives its size in characters. Declarations with
 * CharSet.Unicode marshal strings as UTF-16.
 */
using System.Runtime.InteropServices;
using System.Text;

// The P/Invoke boundary to windowslock.dll.
static class Native
{
    /// <summary>
    /// An empty string takes the current directory out of the DLL search order.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetDllDirectory(string path);

    /// <summary>
    /// Given -1, this attaches to the console of the parent process.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool AllocConsole();

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int SG_SelfTest(StringBuilder detail, int detailChars);

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int SG_Enroll(StringBuilder uri, int uriChars, StringBuilder secret, int secretChars, StringBuilder backups, int backupChars, int overwrite);

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int SG_VerifyCode(string code, int commitNow);

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SG_IsEnrolled();

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SG_EnsureAcl();

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SG_RemoveSecret();

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int SG_GetGuids(StringBuilder provider, int providerChars, StringBuilder filter, int filterChars);

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern int SG_Probe(StringBuilder detail, int detailChars);

    /// <summary>
    /// The COM registration exports use StdCall, unlike the SG_ exports, which use Cdecl.
    /// </summary>
    [DllImport("windowslock.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int DllRegisterServer();

    [DllImport("windowslock.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int DllUnregisterServer();

    /// <summary>
    /// Error has no case in Describe, so Describe(5) falls to the default and returns "Check failed
    /// (5)".
    /// </summary>
    public const int Ok = 0, BadCode = 1, Throttled = 2, NotEnrolled = 3, Error = 5, Already = 6, Replay = 7;

    public static string Describe(int code)
    {
        switch (code)
        {
            case Ok: return "Verified";
            case BadCode: return "That code is not correct";
            case Throttled: return "Too many attempts. Wait and try again";
            case NotEnrolled: return "No authenticator is set up yet";
            case Already: return "An authenticator is already set up";
            case Replay: return "That code was just used. Wait for the next one";
            default: return "Check failed (" + code + ")";
        }
    }

    // QR rendering for the enrolment screen.
    public static System.Drawing.Image MakeQr(string text)
    {
        // Medium error correction can recover about 15 percent of damaged modules.
        var qr = Net.Codecrete.QrCodeGenerator.QrCode.EncodeText(text, Net.Codecrete.QrCodeGenerator.QrCode.Ecc.Medium);
        // border 4, scale 8
        byte[] bmp = qr.ToBmpBitmap(4, 8);
        // The decoded image is copied into a new Bitmap, because a GDI+ Image read from a stream
        // needs that stream kept open. The copy lets the stream and the source image both be
        // disposed here.
        using (var ms = new System.IO.MemoryStream(bmp))
        using (var img = System.Drawing.Image.FromStream(ms))
            return new System.Drawing.Bitmap(img);
    }
}
