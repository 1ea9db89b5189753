/*
 * Collects a user name, a password typed twice and a seven-digit code, then registers an account
 * by posting them to an HTTPS form. Every text change re-runs Validate, which enables the submit
 * button only when all inputs pass their patterns and the passwords match. Submit copies the
 * inputs, disables the button and runs Create on a thread-pool thread. Create GETs the form to
 * read its _csrf token, then POSTs the fields with the same cookie container. The resulting
 * message is shown on the UI thread through BeginInvoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal sealed class AccountDialog : Form
{
    private readonly string url;
    /// <summary>
    /// Created here so Field only positions them, while Validate and Submit read them directly.
    /// </summary>
    private readonly TextBox user = new TextBox(), pass = new TextBox(), again = new TextBox(), code = new TextBox();
    private readonly Button submit = new Button();
    private readonly Label info = new Label();

    public AccountDialog(string endpoint)
    {
        url = endpoint;
        Text = "DrateBex – Konto erstellen";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(430, 440);
        MaximizeBox = false; MinimizeBox = false;
        BackColor = Color.FromArgb(20, 22, 29);
        ForeColor = Color.White;

        Controls.Add(new Label { Text = "Account erstellen", Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Color.White, Location = new Point(28, 20), Size = new Size(360, 38) });
        Field("Benutzername", user, 70, false);
        Field("Passwort", pass, 137, true);
        Field("Passwort wiederholen", again, 204, true);
        Field("Charakter-Löschcode (7 Ziffern)", code, 271, false);

        info.SetBounds(28, 330, 374, 34);
        info.ForeColor = Color.Gainsboro;
        info.Text = "Passwörter müssen übereinstimmen.";
        Controls.Add(info);

        submit.Text = "Konto sicher erstellen";
        submit.SetBounds(28, 376, 374, 42);
        // Only Validate turns it on, so Enter through AcceptButton does nothing until the inputs
        // are valid.
        submit.Enabled = false;
        submit.FlatStyle = FlatStyle.Flat;
        submit.BackColor = Color.FromArgb(116, 18, 28); submit.ForeColor = Color.White;
        submit.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        submit.Click += Submit; Controls.Add(submit);

        // All four boxes share one handler, so the button state reflects the current text of every
        // field.
        user.TextChanged += Validate; pass.TextChanged += Validate; again.TextChanged += Validate; code.TextChanged += Validate;
        AcceptButton = submit;
    }

    /// <summary>
    /// Places the caption at y and its box 22 pixels lower; secret masks the input. Example: the
    /// password caption at 137 gets its box at 159.
    /// </summary>
    private void Field(string title, TextBox box, int y, bool secret)
    {
        Controls.Add(new Label { Text = title, Location = new Point(30, y), Size = new Size(365, 20), ForeColor = Color.FromArgb(230, 210, 174) });
        box.Location = new Point(30, y + 22); box.Size = new Size(365, 27); box.Font = new Font("Segoe UI", 11);
        box.UseSystemPasswordChar = secret; Controls.Add(box);
    }

    private void Validate(object sender, EventArgs e)
    {
        // The trimmed user name must be 4 to 16 ASCII letters or digits, and the password 6 to 16
        // printable ASCII characters without spaces. Example: "abc" fails on length, "abcd"
        // passes.
        bool valid = Regex.IsMatch(user.Text.Trim(), @"\A[A-Za-z0-9]{4,16}\z") && Regex.IsMatch(pass.Text, @"\A[\x21-\x7e]{6,16}\z") && pass.Text == again.Text && Regex.IsMatch(code.Text, @"\A[0-9]{7}\z");
        submit.Enabled = valid;
        // Checked in the same order as the conditions above, so only the first failing rule is
        // shown.
        if (!Regex.IsMatch(user.Text.Trim(), @"\A[A-Za-z0-9]{4,16}\z")) info.Text = "Benutzername: 4–16 Buchstaben oder Ziffern.";
        else if (!(Regex.IsMatch(pass.Text, @"\A[\x21-\x7e]{6,16}\z") && pass.Text == again.Text)) info.Text = "Passwörter müssen identisch sein (6–16 Zeichen, ohne Leerzeichen).";
        else if (!Regex.IsMatch(code.Text, @"\A[0-9]{7}\z")) info.Text = "Der Löschcode muss genau 7 Ziffern haben.";
        else info.Text = "Alle Angaben sind gültig.";
        info.ForeColor = submit.Enabled ? Color.LightGreen : Color.Gainsboro;
    }

    private void Submit(object sender, EventArgs e)
    {
        // Disabling first stops a second click from starting another request while one is running.
        submit.Enabled = false; info.Text = "Konto wird angelegt...";
        // Copied on the UI thread because the worker must not read the TextBox controls.
        string name = user.Text.Trim(), password = pass.Text, passwordAgain = again.Text, deleteCode = code.Text;
        ThreadPool.QueueUserWorkItem(delegate {
            string result; bool ok = false;
            // Any exception from Create, including the HTTPS check, becomes a message instead of
            // escaping the pool thread.
            try { result = Create(url, name, password, passwordAgain, deleteCode, out ok); }
            catch (Exception ex) { result = "Registrierung nicht erreichbar. HTTPS/Server pruefen. (" + ex.Message + ")"; }
            // BeginInvoke throws if the form's handle is gone, for example after the dialog
            // closed; the empty catch drops that case.
            try { BeginInvoke((MethodInvoker)delegate {
                // On success the button stays disabled and the secret fields are cleared; on
                // failure it is re-enabled for another try.
                submit.Enabled = !ok; if (ok) { pass.Clear(); again.Clear(); code.Clear(); submit.Text = "Konto erstellt"; }
                // Set after the clears, whose validation would otherwise replace the portal's answer.
                info.Text = result; info.ForeColor = ok ? Color.LightGreen : Color.OrangeRed;
            }); } catch { }
            password = null; passwordAgain = null; deleteCode = null;
        });
    }

    private static string CleanHtml(string html)
    {
        // Script and style blocks are removed with their content so their code does not end up in
        // the message.
        html = Regex.Replace(html ?? "", @"<(script|style)\b[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Prefers the content of the first div whose class starts with flash; without one the
        // whole page is used.
        Match flash = Regex.Match(html, @"<div\b[^>]*class=[\x22\x27]flash[^\x22\x27]*[\x22\x27][^>]*>(.*?)</div>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string text = flash.Success ? flash.Groups[1].Value : html;
        text = Regex.Replace(text, @"<[^>]+>", " ");
        text = WebUtility.HtmlDecode(text);
        // Example: "<p>Name\n  taken</p>" becomes "Name taken".
        return Regex.Replace(text, @"\s+", " ").Trim();
    }

    private static string Create(string url, string user, string pass, string pass2, string code, out bool ok)
    {
        // Assigned before any throw; only the two success paths set it to true.
        ok = false;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("HTTPS ist erforderlich.");
        Uri uri = new Uri(url);
        // One container for both requests, so cookies the server sets on the GET are sent back
        // with the POST.
        CookieContainer cookies = new CookieContainer();
        cookies.Add(uri, new Cookie("m2lang", "de", "/"));

        HttpWebRequest formRequest = (HttpWebRequest)WebRequest.Create(url);
        formRequest.Method = "GET"; formRequest.CookieContainer = cookies; formRequest.Timeout = 15000;
        string markup;
        using (HttpWebResponse r = (HttpWebResponse)formRequest.GetResponse())
        using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            markup = s.ReadToEnd();
        // The value attribute may come before or after name="_csrf"; the first alternative
        // captures into group 1, the second into group 2.
        Match csrfMatch = Regex.Match(markup, @"name=[""']_csrf[""'][^>]*value=[""']([^""']+)[""']|value=[""']([^""']+)[""'][^>]*name=[""']_csrf[""']", RegexOptions.IgnoreCase);
        if (!csrfMatch.Success) throw new InvalidOperationException("Sicheres Formular fehlt.");
        string csrf = csrfMatch.Groups[1].Success ? csrfMatch.Groups[1].Value : csrfMatch.Groups[2].Value;

        // Each value is percent-escaped; the code is sent in the social field.
        string form = "_csrf=" + Uri.EscapeDataString(csrf) + "&login=" + Uri.EscapeDataString(user) + "&pw=" + Uri.EscapeDataString(pass) + "&pw2=" + Uri.EscapeDataString(pass2) + "&social=" + Uri.EscapeDataString(code);
        byte[] body = Encoding.UTF8.GetBytes(form);
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = "POST"; req.ContentType = "application/x-www-form-urlencoded"; req.CookieContainer = cookies;
        // Redirects are not followed, so the 3xx status and its Location header can be inspected
        // below.
        req.Referer = url; req.AllowAutoRedirect = false; req.Timeout = 15000; req.ContentLength = body.Length;
        using (Stream post = req.GetRequestStream()) post.Write(body, 0, body.Length);
        try {
            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
            {
                string loc = response.Headers["Location"] ?? "";
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && loc.Contains("account")) { ok = true; return "Konto erstellt. Du kannst dich sofort anmelden."; }
                string html;
                using (StreamReader s = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) html = s.ReadToEnd();
                // Without a matching redirect, success is recognised by fixed phrases in several
                // languages in the returned page.
                if (Regex.IsMatch(html, "Dein Konto ist fertig!|Your account is ready!|Twoje konto jest gotowe!|Hesab\\u0131n haz\\u0131r!", RegexOptions.IgnoreCase)) { ok = true; return "Konto erstellt. Du kannst dich sofort anmelden."; }
                string reason = CleanHtml(html);
                return string.IsNullOrWhiteSpace(reason) ? "Registrierung fehlgeschlagen. Angaben pruefen." : reason;
            }
        } catch (WebException ex) {
            // Error statuses arrive as WebException. If one carries a response, its page becomes
            // the message; otherwise it is rethrown to Submit's catch.
            if (ex.Response != null)
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                using (StreamReader s = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string reason = CleanHtml(s.ReadToEnd());
                    return string.IsNullOrWhiteSpace(reason) ? "Registrierung fehlgeschlagen. Angaben pruefen." : reason;
                }
            throw;
        }
    }
}
