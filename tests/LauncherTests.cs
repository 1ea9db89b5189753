/*
 * Exercises the launcher window in the test output folder. It covers the version label, the
 * settings file, the one-time German language default in game1.cfg, the server probe, and the
 * update check that gates Play. Tests read and call private members by reflection and pump the
 * message loop to wait for results. They change the process-wide PATH and SHADOWPATCH_SOURCE,
 * which the patcher and client stubs inherit.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts without settings, version,
    /// config, marker, log, patcher or client files.
    /// </summary>
    public LauncherTests() { GameFolder.Clean(); }

    static Launcher Open()
    {
        var launcher = new Launcher();
        launcher.Show();
        GameFolder.Pump(() => launcher.Visible);
        return launcher;
    }

    /// <summary>
    /// Written before a Launcher is constructed, because the tests expect the values to be read at
    /// construction.
    /// </summary>
    static void Settings(string json) { File.WriteAllText(GameFolder.File("ShadowMt2Launcher.json"), json); }

    [Fact]
    public void Window_shows_the_client_version_or_unbekannt()
    {
        using (Launcher launcher = Open())
        {
            Assert.Equal("ShadowMt2 by Elrovan", launcher.Text);
            Assert.Equal("Client-Version unbekannt", GameFolder.Field<Label>(launcher, "version").Text);
        }
        // The trailing newline is expected to be trimmed; this launcher is never shown, so the
        // label must be set in the constructor.
        File.WriteAllText(GameFolder.File("client.version"), "2.3.1\n");
        using (var launcher = new Launcher())
            Assert.Equal("Client-Version 2.3.1", GameFolder.Field<Label>(launcher, "version").Text);
    }

    [Fact]
    public void Settings_take_an_https_url_the_host_and_both_ports_only()
    {
        Settings("{\"RegistrationUrl\":\"https://localhost:9443/reg\",\"ServerHost\":\"localhost\",\"AuthPort\":1111,\"GamePort\":2222}");
        using (var launcher = new Launcher())
        {
            Assert.Equal("https://localhost:9443/reg", GameFolder.Field<string>(launcher, "registrationUrl"));
            Assert.Equal("localhost", GameFolder.Field<string>(launcher, "host"));
            Assert.Equal(new[] { 1111, 2222 }, GameFolder.Field<int[]>(launcher, "ports"));
        }
        // An http URL is rejected, and the lone AuthPort is not taken either: the default URL and
        // both default ports stay.
        Settings("{\"RegistrationUrl\":\"http://localhost:9080/reg\",\"AuthPort\":1111}");
        using (var launcher = new Launcher())
        {
            Assert.Equal("https://portal.example/?s=register&lang=de", GameFolder.Field<string>(launcher, "registrationUrl"));
            Assert.Equal(new[] { 18340, 40282 }, GameFolder.Field<int[]>(launcher, "ports"));
        }
    }

    [Fact]
    public void German_language_is_set_once_per_install()
    {
        string cfg = GameFolder.File("game1.cfg");
        // CRLF lines with no final newline and a tab-separated English setting.
        File.WriteAllText(cfg, "WIDTH 1024\r\nLANGUAGE\ten\r\nHEIGHT 768");
        new Launcher().Dispose();
        // Only the LANGUAGE line is rewritten, with four tabs before "de"; the other lines keep
        // their order.
        Assert.Equal(new[] { "WIDTH 1024", "LANGUAGE\t\t\t\tde", "HEIGHT 768" }, File.ReadAllLines(cfg));
        // Exactly one backup, holding the original bytes, under backups/ShadowMt2Launcher.
        string backup = Assert.Single(Directory.GetFiles(GameFolder.File(Path.Combine("backups", "ShadowMt2Launcher"))));
        Assert.Equal("WIDTH 1024\r\nLANGUAGE\ten\r\nHEIGHT 768", File.ReadAllText(backup));
        Assert.True(File.Exists(GameFolder.File(".shadowmt2-language-default-de-v1")));

        // A later choice of the user's is left alone.
        File.WriteAllText(cfg, "LANGUAGE pl");
        // The marker from the first run is still there, so the default is not applied again.
        new Launcher().Dispose();
        Assert.Equal("LANGUAGE pl", File.ReadAllText(cfg));

        // Clean removes the marker and the config, so the next run counts as a new install.
        GameFolder.Clean();
        File.WriteAllText(cfg, "WIDTH 1024");
        new Launcher().Dispose();
        // With no LANGUAGE line, one is appended.
        Assert.Equal(new[] { "WIDTH 1024", "LANGUAGE\t\t\t\tde" }, File.ReadAllLines(cfg));

        GameFolder.Clean();
        new Launcher().Dispose();
        // With no config at all, a file holding just the line and a newline is created.
        Assert.Equal("LANGUAGE\t\t\t\tde" + Environment.NewLine, File.ReadAllText(cfg));
    }

    [Fact]
    public void Server_is_online_only_while_every_port_takes_a_connection()
    {
        // Port 0 lets the system choose; both listeners accept connections until stopped.
        var auth = new TcpListener(IPAddress.Loopback, 0);
        var game = new TcpListener(IPAddress.Loopback, 0);
        auth.Start(); game.Start();
        try
        {
            Settings("{\"ServerHost\":\"localhost\",\"AuthPort\":" + ((IPEndPoint)auth.LocalEndpoint).Port + ",\"GamePort\":" + ((IPEndPoint)game.LocalEndpoint).Port + "}");
            using (Launcher launcher = Open())
            {
                var server = GameFolder.Field<Label>(launcher, "server");
                Assert.True(GameFolder.Pump(() => server.Text.Contains("Server ONLINE")), server.Text);
                game.Stop();
                // Called directly so the new state is probed at once rather than waiting for the
                // launcher's own check.
                GameFolder.Call(launcher, "CheckServer");
                Assert.True(GameFolder.Pump(() => server.Text.Contains("Server OFFLINE")), server.Text);
            }
        }
        finally { auth.Stop(); game.Stop(); }
    }

    [Fact]
    public void Play_starts_nothing_before_an_update_check_has_succeeded()
    {
        // Only the client stub is present; without ShadowPatcher.ps1 the update check fails.
        File.Copy(Path.Combine(GameFolder.Repo, "stubs", "patch", "ShadowMt2GameCore.exe"), GameFolder.File("ShadowMt2GameCore.exe"));
        using (Launcher launcher = Open())
        {
            var status = GameFolder.Field<Label>(launcher, "status");
            Assert.True(GameFolder.Pump(() => status.Text == "ShadowPatcher.ps1 fehlt."), status.Text);
            Assert.True(GameFolder.Field<Button>(launcher, "retry").Visible);
            GameFolder.Call(launcher, "StartGame");
            // Two seconds of pumping give a started client time to leave its log; the launcher
            // must stay open and the log must be absent.
            GameFolder.Pump(() => false, 2);
            Assert.False(launcher.IsDisposed);
            Assert.False(File.Exists(GameFolder.File("ShadowMt2GameCore-started.log")));
        }
    }

    [Fact]
    public void Good_update_check_refuses_closing_then_enables_play_which_starts_the_client()
    {
        string source = Path.Combine(GameFolder.Repo, "stubs", "patch");
        Environment.SetEnvironmentVariable("SHADOWPATCH_SOURCE", source);
        File.Copy(Path.Combine(GameFolder.Repo, "stubs", "ShadowPatcher.ps1"), GameFolder.File("ShadowPatcher.ps1"));
        using (var boxes = new DialogCloser())
        using (Launcher launcher = Open())
        {
            var play = GameFolder.Field<Button>(launcher, "play");
            // Closing during the update shows a modal box captioned "Update läuft"; DialogCloser's
            // timer closes it from inside that modal loop, and the launcher stays open.
            launcher.Close();
            Assert.Contains("Update läuft", boxes.Captions);
            Assert.False(launcher.IsDisposed);

            // Up to 90 seconds; on timeout the status text becomes the failure message.
            Assert.True(GameFolder.Pump(() => play.Enabled, 90), GameFolder.Field<Label>(launcher, "status").Text);
            // The version label must show the client.version taken from the patch source, trimmed.
            Assert.Equal("Client-Version " + File.ReadAllText(Path.Combine(source, "client.version")).Trim(), GameFolder.Field<Label>(launcher, "version").Text);
            Assert.Equal(100, GameFolder.Field<ProgressBar>(launcher, "bar").Value);
            // The final status text is checked only after one more second of pumping.
            GameFolder.Pump(() => false, 1);
            Assert.Equal("Client ist aktuell – Updateprüfung abgeschlossen.", GameFolder.Field<Label>(launcher, "status").Text);

            play.PerformClick();
            // Play must both close the launcher and start the client stub, which leaves its log.
            Assert.True(GameFolder.Pump(() => launcher.IsDisposed && File.Exists(GameFolder.File("ShadowMt2GameCore-started.log"))));
        }
    }

    [Fact]
    public void Failed_update_logs_the_patcher_output_and_retry_runs_the_check_again()
    {
        Environment.SetEnvironmentVariable("SHADOWPATCH_SOURCE", Path.Combine(GameFolder.Root, "no-such-patch-source"));
        File.Copy(Path.Combine(GameFolder.Repo, "stubs", "ShadowPatcher.ps1"), GameFolder.File("ShadowPatcher.ps1"));
        string path = Environment.GetEnvironmentVariable("PATH");
        // Drops the stubs entry that GameFolder put first on PATH; path keeps the full value for
        // restoring.
        Environment.SetEnvironmentVariable("PATH", path.Replace(Path.Combine(GameFolder.Repo, "stubs") + Path.PathSeparator, ""));
        try
        {
            using (var boxes = new DialogCloser())
            using (Launcher launcher = Open())
            {
                var retry = GameFolder.Field<Button>(launcher, "retry");
                // Without PowerShell the patcher cannot start; Retry then runs it once it is there.
                Assert.True(GameFolder.Pump(() => retry.Visible));
                Assert.StartsWith("Updateprüfung konnte nicht starten", GameFolder.Field<Label>(launcher, "status").Text);
                Environment.SetEnvironmentVariable("PATH", path);
                retry.PerformClick();
                // After the rerun fails, Retry shows again; the patcher exits with an error
                // because the source folder does not exist.
                Assert.True(GameFolder.Pump(() => retry.Visible, 90));
                Assert.True(GameFolder.Pump(() => boxes.Captions.Count > 0));
                Assert.Equal("ShadowMt2 – Updatefehler", boxes.Captions[0]);
                Assert.StartsWith("Update fehlgeschlagen (Exitcode 1)", GameFolder.Field<Label>(launcher, "status").Text);
                // The patcher's output must be written to the crash log.
                Assert.Contains("Patchquelle nicht gefunden", File.ReadAllText(GameFolder.File("ShadowMt2Launcher-crash.log")));

                Environment.SetEnvironmentVariable("SHADOWPATCH_SOURCE", Path.Combine(GameFolder.Repo, "stubs", "patch"));
                retry.PerformClick();
                // Retry must be hidden synchronously on click, before the new check has run.
                Assert.False(retry.Visible);
                Assert.True(GameFolder.Pump(() => GameFolder.Field<Button>(launcher, "play").Enabled, 90));
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Crash_log_appends_each_entry()
    {
        LauncherLog.Write("Patcher", "erste Zeile");
        LauncherLog.Write("UI", new InvalidOperationException("zweiter Fehler"));
        string[] lines = File.ReadAllLines(GameFolder.File("ShadowMt2Launcher-crash.log"));
        // Clean removed the log first, so each Write adds one line in order, with the source in
        // brackets.
        Assert.EndsWith("[Patcher] erste Zeile", lines[0]);
        // An exception entry carries its type name and message.
        Assert.Contains("[UI] System.InvalidOperationException: zweiter Fehler", lines[1]);
    }
}
