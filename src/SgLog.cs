/*
 * Appends timestamped lines to install.log in the data folder under a lock. Once the file passes 1
 * MiB it is rolled over to install.log.old. Any failure is swallowed, so writing a log line never
 * throws to the caller.
 */
using System;
using System.IO;

static class SgLog
{
    static readonly object Gate = new object();
    public static void Write(string line)
    {
        try
        {
            if (line == null) return;
            // Any line containing RECOVERY=, in any letter case, is replaced whole, so the key
            // text is not written to the file.
            if (line.IndexOf("RECOVERY=", StringComparison.OrdinalIgnoreCase) >= 0) line = "BitLocker recovery key created and shown on screen only";
            Directory.CreateDirectory(Paths.DataDir);
            string path = Path.Combine(Paths.DataDir, "install.log");
            lock (Gate)
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine, System.Text.Encoding.UTF8);
                var fi = new FileInfo(path);
                // The size check runs after the write, so the file can pass 1 MiB by one line. The
                // old copy is deleted first because File.Move fails when the target already
                // exists.
                if (fi.Exists && fi.Length > 1024 * 1024)
                {
                    string old = path + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
            }
        }
        catch { }
    }
}
