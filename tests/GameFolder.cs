using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The test output folder is the launcher's game folder (its AppDomain base directory). Each test
/// starts from a clean one; stubs/ and the PowerShell tool folder go on PATH as in the start command.
/// </summary>
static class GameFolder
{
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Repo = FindRepo();

    static GameFolder()
    {
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + Path.PathSeparator + Path.Combine(Repo, ".tools") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static string File(string name) { return Path.Combine(Root, name); }

    public static void Clean()
    {
        foreach (string name in new[] { "ShadowMt2Launcher.json", "client.version", "game1.cfg", ".shadowmt2-language-default-de-v1", "ShadowMt2Launcher-crash.log", "ShadowPatcher.ps1", "ShadowMt2GameCore.exe", "ShadowMt2GameCore-started.log" })
            System.IO.File.Delete(File(name));
        if (Directory.Exists(File("backups"))) Directory.Delete(File("backups"), true);
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    public static void Call(object owner, string name)
    {
        owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, null);
    }

    /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
    public static bool Pump(Func<bool> done, int seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>Closes every modal box that opens over the launcher and keeps its caption.</summary>
sealed class DialogCloser : IDisposable
{
    public readonly List<string> Captions = new List<string>();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };

    public DialogCloser()
    {
        timer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is Launcher) && !(f is AccountDialog)).ToList())
            { Captions.Add(box.Text); box.Close(); }
        };
        timer.Start();
    }

    public void Dispose() { timer.Dispose(); }
}
