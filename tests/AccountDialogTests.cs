/*
 * Drives the account dialog through reflection on its private controls. It checks the validation
 * message and the submit button for typed input, and submits to a local Python portal stub that
 * runs for one test. Fill shows the dialog and sets the four text boxes. Submit clicks submit and
 * pumps the message loop until the info label leaves its pending text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

public class AccountDialogTests
{
    /// <summary>
    /// The info label is read right after this returns, with no pumping, so setting each Text must
    /// update the validation synchronously.
    /// </summary>
    static AccountDialog Fill(string url, string user, string pass, string again, string code)
    {
        var dialog = new AccountDialog(url);
        dialog.Show();
        GameFolder.Field<TextBox>(dialog, "user").Text = user;
        GameFolder.Field<TextBox>(dialog, "pass").Text = pass;
        GameFolder.Field<TextBox>(dialog, "again").Text = again;
        GameFolder.Field<TextBox>(dialog, "code").Text = code;
        return dialog;
    }

    /// <summary>
    /// Each row breaks one rule: a 3-character name, a blank in the password, different passwords,
    /// a 6-digit code. The last row passes, so blanks around the name must not count against the
    /// name rule.
    /// </summary>
    [Theory]
    [InlineData("ab1", "geheim12", "geheim12", "0123456", "Benutzername: 4–16 Buchstaben oder Ziffern.")]
    [InlineData("elrovan1", "geheim 12", "geheim 12", "0123456", "Passwörter müssen identisch sein (6–16 Zeichen, ohne Leerzeichen).")]
    [InlineData("elrovan1", "geheim12", "geheim13", "0123456", "Passwörter müssen identisch sein (6–16 Zeichen, ohne Leerzeichen).")]
    [InlineData("elrovan1", "geheim12", "geheim12", "012345", "Der Löschcode muss genau 7 Ziffern haben.")]
    [InlineData(" elrovan1 ", "geheim12", "geheim12", "0123456", "Alle Angaben sind gültig.")]
    public void Fields_are_checked_as_they_are_typed(string user, string pass, string again, string code, string message)
    {
        using (AccountDialog dialog = Fill("https://localhost/", user, pass, again, code))
        {
            Assert.Equal(message, GameFolder.Field<Label>(dialog, "info").Text);
            // Submit must be enabled exactly when the all-valid message shows.
            Assert.Equal(message == "Alle Angaben sind gültig.", GameFolder.Field<Button>(dialog, "submit").Enabled);
        }
    }

    static string Submit(string url, string user)
    {
        using (AccountDialog dialog = Fill(url, user, "geheim12", "geheim12", "0123456"))
        {
            GameFolder.Field<Button>(dialog, "submit").PerformClick();
            var info = GameFolder.Field<Label>(dialog, "info");
            // Pump waits at most 30 seconds; if the label is still pending then, that text is
            // returned and the caller's assertion fails.
            GameFolder.Pump(() => info.Text != "Konto wird angelegt...");
            return info.Text;
        }
    }

    [Fact]
    public void Account_is_created_at_the_portal_once_per_name()
    {
        int port = GameFolder.FreePort();
        string url = "https://localhost:" + port + "/?s=register&lang=de";
        string settings = Path.Combine(Path.GetTempPath(), "portal-test-" + port + ".json");
        File.WriteAllText(settings, "{\"RegistrationUrl\":\"" + url + "\"}");
        // Needs python3 on PATH; the stub reads the registration URL, and so its port, from the
        // settings file.
        Process portal = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(GameFolder.Repo, "stubs", "portal.py") + "\" \"" + settings + "\"") { UseShellExecute = false });
        try
        {
            // Polls until a TCP connect succeeds, so no request is sent before the stub listens.
            Assert.True(GameFolder.Pump(() => { try { new TcpClient("localhost", port).Close(); return true; } catch (SocketException) { return false; } }));
            Assert.Equal("Konto erstellt. Du kannst dich sofort anmelden.", Submit(url, "elrovan1"));
            // The second submit with the same name must be refused, so the stub keeps the names it
            // has accepted.
            Assert.Equal("Der Benutzername elrovan1 ist bereits vergeben.", Submit(url, "elrovan1"));
        }
        finally { portal.Kill(); File.Delete(settings); }
    }

    [Fact]
    public void Unreachable_portal_is_reported()
    {
        // Nothing listens on a freshly freed port; only the message prefix is fixed.
        Assert.StartsWith("Registrierung nicht erreichbar.", Submit("https://localhost:" + GameFolder.FreePort() + "/", "elrovan1"));
    }
}
