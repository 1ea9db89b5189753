/*
 * Appends timestamped lines to a crash log in the executable's folder. The same file also holds
 * the entry point, which routes UI-thread, AppDomain and startup exceptions into that log. Writes
 * are serialized by one lock, and I/O errors are swallowed, so logging never throws to its
 * callers.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal static class LauncherLog
{
    static readonly object gate = new object();
    static string PathName
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ShadowMt2Launcher-crash.log"); }
    }
    public static void Write(string source, Exception ex)
    {
        // A null exception is logged as placeholder text.
        Write(source, ex == null ? "(no exception)" : ex.ToString());
    }
    public static void Write(string source, string message)
    {
        try
        {
            lock (gate)
            {
                // The "o" format gives a round-trip ISO 8601 timestamp.
                File.AppendAllText(PathName,
                    DateTime.Now.ToString("o") + " [" + source + "] " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
        }
        catch { }
    }
}

internal static class Program
{
    [STAThread]
    static void Main()
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
        {
            LauncherLog.Write("UI", e.Exception);
            MessageBox.Show("Der Launcher ist auf einen Fehler gestoßen. Details stehen in ShadowMt2Launcher-crash.log.", "ShadowMt2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
        {
            // Non-Exception objects are wrapped so that their text still reaches the log.
            LauncherLog.Write("AppDomain", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
        };
        try
        {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new Launcher());
        }
        catch (Exception ex)
        {
            LauncherLog.Write("Start", ex);
            MessageBox.Show("Der Launcher konnte nicht starten. Details stehen in ShadowMt2Launcher-crash.log.", "ShadowMt2", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
