/*
 * Shows a window that runs an update script, reports its progress and the server's reachability,
 * and starts the game once the update has succeeded. When the window is shown, it starts a server
 * probe and the update, which runs a PowerShell script as a hidden child process. The script gets
 * the path of a temporary progress file through an environment variable, and a 300 ms timer reads
 * that file to move the bar and the status text. When the script exits, UpdateFinished does one of
 * three things: it enables Play on exit code 0, hands off to a restart script if a self-update
 * marker exists, or shows the collected output on failure. The ready flag and the Play button
 * change together, and the busy flag allows only one server probe at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class Launcher : Form
{
    /// <summary>
    /// Base folder against which the settings, scripts, game executables, markers and backups are
    /// resolved.
    /// </summary>
    readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Exchanged with the patcher through SHADOWPATCH_PROGRESS. Its presence means progress is
    /// available, so it is deleted before each run and again when the run ends.
    /// </summary>
    readonly string progressFile = Path.Combine(Path.GetTempPath(), "ShadowMt2Launcher-progress.json");
    readonly Label status = new Label();
    readonly Label server = new Label();
    readonly Label version = new Label();
    readonly Label percent = new Label();
    readonly ProgressBar bar = new ProgressBar();
    readonly Button play = new Button();
    readonly Button retry = new Button();
    readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    /// <summary>
    /// Null before the first run and again after a failed launch. A non-null patcher whose
    /// HasExited is false means a run is active, and StartUpdate and FormClosing both test for
    /// that.
    /// </summary>
    Process patcher;
    /// <summary>
    /// Appended to from the redirected-output callbacks on worker threads and read on the UI
    /// thread, so every access takes its lock.
    /// </summary>
    readonly System.Text.StringBuilder patchOutput = new System.Text.StringBuilder();
    /// <summary>
    /// ready gates StartGame; busy stays true from the moment a probe is queued until its result
    /// reaches the UI thread.
    /// </summary>
    bool ready, busy;
    /// <summary>
    /// These defaults apply unless LoadSettings finds a valid replacement for the field.
    /// </summary>
    string registrationUrl = "https://portal.example/?s=register&lang=de";
    string host = "game.example";
    /// <summary>
    /// The server counts as online only if a TCP connection succeeds on each of these ports.
    /// </summary>
    int[] ports = new[] { 18340, 40282 };

    public Launcher()
    {
        Text = "ShadowMt2 by Elrovan";
        // If the icon cannot be extracted, the window keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1000, 630);
        MinimumSize = new Size(900, 590);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        // If the image is missing or unreadable, a solid dark background is used instead.
        try { BackgroundImage = Image.FromFile(Path.Combine(root, "shadowmt2-launcher-background.jpg")); BackgroundImageLayout = ImageLayout.Stretch; }
        catch { BackColor = Color.FromArgb(14, 18, 26); }
        LoadSettings();
        // Runs once per install, because a marker file records that the language default was
        // applied.
        EnsureGermanLanguageDefault();
        Controls.Add(Label("ShadowMt2", 34, FontStyle.Bold, Color.White, 50, 22, 380, 44));
        Controls.Add(Label("by Elrovan", 13, FontStyle.Regular, Color.Gainsboro, 56, 66, 230, 24));
        Controls.Add(Label("DEIN ABENTEUER BEGINNT", 10, FontStyle.Bold, Color.FromArgb(218, 180, 111), 59, 116, 330, 25));
        play.Text = "SPIEL STARTEN";
        Style(play, true);
        play.SetBounds(58, 205, 390, 68);
        // Play stays disabled until an update run ends with exit code 0 and no self-update marker.
        play.Enabled = false;
        play.Click += (s, e) => StartGame();
        Controls.Add(play);
        var reg = new Button { Text = "Account erstellen" };
        Style(reg, false);
        reg.SetBounds(75, 295, 355, 50);
        // The URL is read when the button is clicked, so a value loaded from the settings file is
        // used.
        reg.Click += (s, e) => new AccountDialog(registrationUrl).ShowDialog(this);
        Controls.Add(reg);
        retry.Text = "Erneut prüfen";
        Style(retry, false);
        retry.SetBounds(75, 358, 355, 42);
        retry.Visible = false;
        // Retry is only made visible by Fail.
        retry.Click += (s, e) => StartUpdate();
        Controls.Add(retry);
        server.Text = "●  Serverstatus wird geprüft …";
        server.Font = new Font("Segoe UI", 12, FontStyle.Bold); server.ForeColor = Color.Gold; server.BackColor = Color.Transparent; server.SetBounds(65, 500, 450, 26);
        Controls.Add(server);
        version.Text = "Client-Version " + ReadVersion(); version.Font = new Font("Segoe UI", 10); version.ForeColor = Color.Gainsboro; version.BackColor = Color.Transparent; version.SetBounds(65, 530, 415, 24);
        Controls.Add(version);
        Controls.Add(Label("CLIENT-UPDATE", 10, FontStyle.Bold, Color.FromArgb(225, 198, 145), 42, 562, 300, 20));
        status.Text = "Vorbereitung …"; status.Font = new Font("Segoe UI", 9); status.ForeColor = Color.White; status.BackColor = Color.Transparent; status.SetBounds(44, 583, 820, 22);
        Controls.Add(status);
        percent.Text = "0%"; percent.Font = new Font("Segoe UI", 9, FontStyle.Bold); percent.ForeColor = Color.White; percent.BackColor = Color.Transparent; percent.TextAlign = ContentAlignment.MiddleRight; percent.SetBounds(880, 582, 76, 22);
        Controls.Add(percent);
        bar.SetBounds(42, 608, 916, 14); bar.Minimum = 0; bar.Maximum = 100; Controls.Add(bar);
        // Ticks run on the UI thread, so Tick can update controls directly.
        timer.Interval = 300; timer.Tick += Tick; timer.Start();
        // Both calls wait until the window is shown, because their results come back through
        // BeginInvoke, which needs a window handle.
        Shown += (s, e) => { CheckServer(); StartUpdate(); };
        FormClosing += (s, e) =>
        {
            if (patcher != null && !patcher.HasExited)
            {
                // Closing is refused while the patcher runs, since its Exited handler marshals its
                // result back to this form.
                e.Cancel = true;
                MessageBox.Show(this, "Bitte warte, bis die Updateprüfung abgeschlossen ist.", "Update läuft", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            timer.Stop();
        };
    }

    Label Label(string text, float size, FontStyle style, Color color, int x, int y, int w, int h)
    { return new Label { Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, h) }; }
    void Style(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 1; b.FlatAppearance.BorderColor = Color.FromArgb(190, 145, 94);
        b.BackColor = primary ? Color.FromArgb(116, 18, 28) : Color.FromArgb(31, 27, 29); b.ForeColor = Color.White;
        b.Font = new Font("Segoe UI", primary ? 16 : 12, FontStyle.Bold); b.Cursor = Cursors.Hand; b.UseVisualStyleBackColor = false;
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(143, 33, 40);
    }
    /// <summary>
    /// Sets the LANGUAGE entry in game1.cfg to de. Any line that starts with LANGUAGE
    /// (case-insensitive, followed by whitespace or end of line) is replaced; if none matches, one
    /// entry is appended. For example, "  language en" becomes the tab-separated de entry, but
    /// "LANGUAGES x" is left alone. The marker is written only after the file is rewritten, so if
    /// anything throws, the whole step runs again at the next start.
    /// </summary>
    void EnsureGermanLanguageDefault()
    {
        string marker = Path.Combine(root, ".shadowmt2-language-default-de-v1");
        if (File.Exists(marker)) return;
        string path = Path.Combine(root, "game1.cfg");
        try
        {
            if (File.Exists(path))
            {
                string data = File.ReadAllText(path, System.Text.Encoding.Default);
                // Splitting accepts all three line-ending styles, and rejoining with
                // Environment.NewLine makes the endings uniform.
                string[] lines = System.Text.RegularExpressions.Regex.Split(data, "\r\n|\n|\r");
                bool found = false;
                for (int i = 0; i < lines.Length; i++)
                    if (System.Text.RegularExpressions.Regex.IsMatch(lines[i], @"^\s*LANGUAGE(?:\s|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    { lines[i] = "LANGUAGE\t\t\t\tde"; found = true; }
                if (!found) Array.Resize(ref lines, lines.Length + 1);
                if (!found) lines[lines.Length - 1] = "LANGUAGE\t\t\t\tde";
                string backupDir = Path.Combine(root, "backups", "ShadowMt2Launcher");
                Directory.CreateDirectory(backupDir);
                string backup = Path.Combine(backupDir, "game1.cfg-before-de-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bak");
                // With overwrite set to false, this call throws if a backup with the same name
                // (the timestamp only goes to the second) already exists; the catch then skips
                // both the rewrite and the marker.
                File.Copy(path, backup, false);
                File.WriteAllText(path, string.Join(Environment.NewLine, lines), System.Text.Encoding.Default);
            }
            else File.WriteAllText(path, "LANGUAGE\t\t\t\tde" + Environment.NewLine, System.Text.Encoding.ASCII);
            File.WriteAllText(marker, "de" + Environment.NewLine, System.Text.Encoding.ASCII);
        }
        catch { }
    }
    void LoadSettings()
    {
        try
        {
            string file = Path.Combine(root, "ShadowMt2Launcher.json"); if (!File.Exists(file)) return;
            var config = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(file, System.Text.Encoding.UTF8)); if (config == null) return;
            if (!string.IsNullOrWhiteSpace(config.RegistrationUrl) && config.RegistrationUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) registrationUrl = config.RegistrationUrl;
            if (!string.IsNullOrWhiteSpace(config.ServerHost)) host = config.ServerHost;
            if (config.AuthPort > 0 && config.GamePort > 0) ports = new[] { config.AuthPort, config.GamePort };
        }
        catch { }
    }
    /// <summary>
    /// Falls back to "unbekannt" when the version file is missing or unreadable.
    /// </summary>
    string ReadVersion() { try { return File.ReadAllText(Path.Combine(root, "client.version")).Trim(); } catch { return "unbekannt"; } }
    /// <summary>
    /// Uses the first executable if it exists and otherwise the fallback, does nothing unless the
    /// update has succeeded, and closes the launcher once the game process starts.
    /// </summary>
    void StartGame()
    {
        string exe = Path.Combine(root, "ShadowMt2GameCore.exe");
        if (!File.Exists(exe)) exe = Path.Combine(root, "metin2client.exe");
        if (!ready || !File.Exists(exe)) return;
        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = root }); Close(); }
        catch (Exception ex) { MessageBox.Show(this, "Spielstart fehlgeschlagen: " + ex.Message); }
    }
    /// <summary>
    /// Ignored while a run is active. Clears the previous output and progress so that Tick cannot
    /// show stale values, then launches the script; a missing script or a launch error goes to
    /// Fail.
    /// </summary>
    void StartUpdate()
    {
        if (patcher != null && !patcher.HasExited) return;
        lock (patchOutput) patchOutput.Length = 0;
        ready = false; play.Enabled = false; retry.Visible = false; bar.Value = 0; percent.Text = "0%";
        status.Text = "Suche nach Updates …"; try { if (File.Exists(progressFile)) File.Delete(progressFile); } catch { }
        string script = Path.Combine(root, "ShadowPatcher.ps1"); if (!File.Exists(script)) { Fail("ShadowPatcher.ps1 fehlt."); return; }
        try
        {
            // UseShellExecute must be false for output redirection and for the environment
            // variable set below to work.
            var info = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"") { WorkingDirectory = root, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["SHADOWPATCH_PROGRESS"] = progressFile;
            patcher = new Process { StartInfo = info, EnableRaisingEvents = true };
            // Blank lines are skipped, and every other line also goes to the crash log.
            patcher.OutputDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) { lock (patchOutput) patchOutput.AppendLine(e.Data); LauncherLog.Write("Patcher", e.Data); } };
            patcher.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) { lock (patchOutput) patchOutput.AppendLine("[stderr] " + e.Data); LauncherLog.Write("Patcher stderr", e.Data); } };
            // Exited fires on a worker thread, so the result is marshalled to the UI thread.
            // WaitForExit() first lets the asynchronous readers deliver the last output lines.
            // BeginInvoke throws once the form is gone, and that is ignored.
            patcher.Exited += (s, e) => { try { ((Process)s).WaitForExit(); this.BeginInvoke(new MethodInvoker(delegate { UpdateFinished(); })); } catch { } };
            // The asynchronous line readers can only begin after Start; until they do, neither
            // data handler fires.
            patcher.Start(); patcher.BeginOutputReadLine(); patcher.BeginErrorReadLine();
        }
        catch (Exception ex) { patcher = null; Fail("Updateprüfung konnte nicht starten: " + ex.Message); }
    }
    /// <summary>
    /// Runs on the UI thread after the patcher has exited. Exit code 0 leads to the self-restart or
    /// to the ready state; any other code shows the collected output.
    /// </summary>
    void UpdateFinished()
    {
        if (patcher == null) return;
        // The patcher may leave its progress file; Tick would otherwise put its last line back.
        try { if (File.Exists(progressFile)) File.Delete(progressFile); } catch { }
        if (patcher.ExitCode == 0)
        {
            // If this marker exists after a successful run, the launcher restarts itself instead
            // of enabling Play.
            string marker = Path.Combine(root, ".shadowmt2-launcher-update-pending");
            if (File.Exists(marker))
            {
                ready = false;
                play.Enabled = false;
                status.Text = "Launcher wird aktualisiert und neu gestartet …";
                RestartAfterSelfUpdate(marker);
            }
            else
            {
                ready = true; bar.Value = 100; percent.Text = "100%"; status.Text = "Client ist aktuell – Updateprüfung abgeschlossen.";
                play.Enabled = true; version.Text = "Client-Version " + ReadVersion();
            }
        }
        else
        {
            string output;
            lock (patchOutput) output = patchOutput.ToString();
            if (string.IsNullOrWhiteSpace(output))
                output = "Der Patcher wurde mit Exitcode " + patcher.ExitCode + " beendet und hat keine Textausgabe geliefert.";
            // Only the last 5000 characters are kept; for a 12000-character output, the text from
            // index 7000 onward is shown.
            if (output.Length > 5000) output = output.Substring(output.Length - 5000);
            string log = Path.Combine(root, "ShadowMt2Launcher-crash.log");
            LauncherLog.Write("Update failure", new Exception("Exitcode " + patcher.ExitCode + Environment.NewLine + output));
            Fail("Update fehlgeschlagen (Exitcode " + patcher.ExitCode + "). Details werden angezeigt.");
            MessageBox.Show(this, "Der Launcher bleibt geöffnet. Fehlerdetails des Patchers:\r\n\r\n" + output + "\r\nLogdatei: " + log, "ShadowMt2 – Updatefehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    /// <summary>
    /// Writes a temporary PowerShell script and starts it, then closes this launcher. The script
    /// polls every 400 ms until this process has exited, then tries up to 40 times, 500 ms apart
    /// (about 20 s), to move the .shadow-new file over the executable, delete the marker and start
    /// the new executable.
    /// </summary>
    void RestartAfterSelfUpdate(string marker)
    {
        try
        {
            string exe = Application.ExecutablePath;
            string next = exe + ".shadow-new";
            string script = Path.Combine(Path.GetTempPath(), "ShadowMt2Restart-" + Guid.NewGuid().ToString("N") + ".ps1");
            // Single quotes are doubled because each value is embedded in a single-quoted
            // PowerShell literal; for example, a'b becomes a''b.
            string exeQ = exe.Replace("'", "''");
            string nextQ = next.Replace("'", "''");
            string markerQ = marker.Replace("'", "''");
            string cmd = "$ErrorActionPreference='Stop'\n" +
                "$pidToWait=" + Process.GetCurrentProcess().Id + "\n" +
                "$exe='" + exeQ + "'\n$next='" + nextQ + "'\n$marker='" + markerQ + "'\n" +
                "while(Get-Process -Id $pidToWait -ErrorAction SilentlyContinue){Start-Sleep -Milliseconds 400}\n" +
                "for($i=0;$i -lt 40;$i++){try{Move-Item -LiteralPath $next -Destination $exe -Force;Remove-Item -LiteralPath $marker -Force -ErrorAction SilentlyContinue;Start-Process -FilePath $exe;exit 0}catch{Start-Sleep -Milliseconds 500}}\n";
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(script, cmd, new System.Text.UTF8Encoding(false));
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\"") { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
            // Closing is queued until the current handler returns, and FormClosing lets it through
            // because the patcher has already exited.
            this.BeginInvoke(new MethodInvoker(delegate { Close(); }));
        }
        catch (Exception ex) { Fail("Launcher-Update vorbereitet, Neustart fehlgeschlagen: " + ex.Message); }
    }
    void Fail(string message) { ready = false; play.Enabled = false; status.Text = message; retry.Visible = true; }
    /// <summary>
    /// Percent is clamped to the bar's 0 to 100 range, so 130 shows as 100 and -5 as 0. A blank
    /// message keeps the current status. Read or parse errors, for example on a half-written file,
    /// are ignored until the next tick.
    /// </summary>
    void Tick(object sender, EventArgs e)
    {
        try { if (File.Exists(progressFile)) { var p = new JavaScriptSerializer().Deserialize<Progress>(File.ReadAllText(progressFile)); if (p != null) { bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, p.percent)); percent.Text = bar.Value + "%"; if (!string.IsNullOrWhiteSpace(p.message)) status.Text = p.message; } } }
        catch { }
        // Probes start in seconds 0, 15, 30 and 45. Several 300 ms ticks fall within such a
        // second, and busy lets only one probe start.
        if (DateTime.Now.Second % 15 == 0 && !busy) CheckServer();
    }
    /// <summary>
    /// Probes each port on a pool thread, allowing 1.4 s per connection; the first timeout or error
    /// marks the server offline and stops the loop. busy is cleared on the UI thread together with
    /// the result, or directly if BeginInvoke throws.
    /// </summary>
    void CheckServer()
    {
        if (busy) return;
        busy = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            bool online = true;
            foreach (int port in ports)
            {
                try { using (var c = new TcpClient()) { var result = c.BeginConnect(host, port, null, null); if (!result.AsyncWaitHandle.WaitOne(1400)) { online = false; break; } c.EndConnect(result); } }
                catch { online = false; break; }
            }
            try { this.BeginInvoke(new MethodInvoker(delegate { server.Text = online ? "●  Server ONLINE – Playit verbunden" : "●  Server OFFLINE – nicht erreichbar"; server.ForeColor = online ? Color.LightGreen : Color.OrangeRed; busy = false; })); }
            catch { busy = false; }
        });
    }

    /// <summary>
    /// Shape of the settings JSON; JavaScriptSerializer matches these property names.
    /// </summary>
    private sealed class Config
    {
        public string RegistrationUrl { get; set; }
        public string ServerHost { get; set; }
        public int AuthPort { get; set; }
        public int GamePort { get; set; }
    }

    /// <summary>
    /// The lowercase names match the keys in the patcher's progress JSON.
    /// </summary>
    private sealed class Progress
    {
        public int percent { get; set; }
        public string message { get; set; }
    }
}
