/*
 * Builds the Outlook task pane, sends POST requests to the AI messages endpoint, and turns their
 * JSON replies or errors into text. It also works out which mail account an action belongs to and
 * appends that account's signature and footer to generated text, in the language the mail seems to
 * be written in. A small count of marker words picks German or English. The footer step records
 * phrases in _footerBoldPhrases, so WithFooter must run before that list is read. The static
 * helpers at the end build small dialogs, size them to their content and show them in front of
 * Outlook.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Build-Kennung.
        internal const string BuildVersion = "B233";

        private Timer _busyTimer;
        private int _busyDotCount;

        private string _accountEmail = "";
        private bool _translationMode = false;
        private string _translatedHtml = "";
        private Outlook.MailItem _originalMailForTranslation;
        private bool _newMailMode = false;
        private string _newMailSubject = "";
        /// <summary>
        /// Feature tag sent in the x-feature header whenever CreateClaudeRequest is called without
        /// an override.
        /// </summary>
        private string _currentFeature = "Sonstige";
        // Pro Aufruf ermitteltes Konto: bei Antwort-Aktionen das des
        // ausgewählten Mails, bei Neu-Mail-Aktionen das aktuelle Outlook-Konto.
        private string _currentActionAccount = "";
        // Original-Eingabe (Stichworte etc.) der aktuellen Aktion;
        // wird nur in die Fußzeile eingesetzt (WithFooter).
        private string _lastUserInput = "";
        // Textteile, die im erzeugten Mailtext fett markiert werden:
        // der eingesetzte Wert aus der Eingabe sowie die letzte Fußzeilenzeile.
        private readonly List<string> _footerBoldPhrases = new List<string>();
        private string _lastSelectedMailEntryId;

        private Label lblTitle;
        private Label lblUpdateBanner;
        private Label lblSubject;
        private Label lblStatus;
        private Button btnReply;
        private Button btnQuickReply;
        private Button btnNewMail;
        private Button btnCreateAppointment;
        private Button btnForward;
        private ComboBox cmbTone;
        private Button btnTone;
        private Button btnShorten;
        private Button btnSummarize;
        private Button btnThreadSummarize;
        private Button btnReadAttachment;
        private Button btnActionPoints;
        private Button btnPriority;
        private Button btnCoaching;
        private Button btnRefineSelection;
        private Button btnSearchAnalyze;
        private Button btnExtractInvoices;
        private Button btnArchiveSearch;
        private Form _stichwortFenster;
        private ComboBox cmbLanguage;
        private Button btnTranslate;
        private Button btnSettings;
        private Button btnLayoutCustomize;
        private Dictionary<string, Control> _buttonWidgets = new Dictionary<string, Control>();
        private Label lblUsage;
        private RichTextBox txtResult;
        private Label lblResult;
        private Panel topPanel;
        private string _availableUpdateBuild = "";
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Pattern for address-like tokens: a run of word characters, dots, hyphens, plus signs or
        /// apostrophes, then an @, then word characters, dots or hyphens.
        /// </summary>
        private const string ARCHIV_MAILMUSTER = "[\\w\\.\\-\\+']+@[\\w\\.\\-]+";
        private const int ARCHIV_TREFFER_HOECHSTZAHL = 1000;
        private string _archiveUser = "";
        private string _archivePassword = "";
        private const int ARCHIV_FRAGE_MAILS = 20;

        /// <summary>
        /// Win32 shell call that fills an SHFILEINFO struct for a path; DestroyIcon below frees
        /// icon handles, which this call can return.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr handle);

        public AITaskPane()
        {
            InitializeComponent();
            BuildUI();
            // Requests through _http are cancelled after 120 seconds.
            _http.Timeout = TimeSpan.FromSeconds(120);
            ApplyFontSize(ThisAddIn.CurrentFontSize);
            Load += (s, e) =>
            {
                // Started without awaiting, so loading the pane does not wait for the usage
                // figures.
                RefreshUsageDisplayAsync();
                // Key-Hinweis erst kurz nach Aufbau des Taskbereichs.
                var startupTimer = new Timer { Interval = 800 };
                startupTimer.Tick += (s2, e2) =>
                {
                    // One-shot timer: it stops and disposes itself on its first tick, so the key
                    // hint runs at most once per Load.
                    startupTimer.Stop();
                    startupTimer.Dispose();
                    // Hinweis nur, wenn der Taskbereich sein Handle wirklich erzeugt hat.
                    if (IsHandleCreated) CheckKeyOnStartup();
                };
                startupTimer.Start();
            };
        }

        private void CheckKeyOnStartup()
        {
            // Only a missing key is reported, and only in the status label; whether the key is
            // valid is not checked here.
            if (string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey))
                lblStatus.Text = L("⚠ Bitte Lizenzschlüssel über ⚙ Einstellungen eingeben!",
                                   "⚠ Please enter a license key via ⚙ Settings!");
        }

        // Zentraler Builder für "/v1/messages"-Requests: JSON-Body + x-api-key/
        // anthropic-version sowie Kennungen für Funktion, Konto, Rechner und Build.
        private HttpRequestMessage CreateClaudeRequest(string jsonBody, string featureOverride = null)
        {
            // The feature tag is the override if one is given, else _currentFeature. Characters
            // outside printable ASCII are percent-encoded as UTF-8, so "Mail kürzen" goes out as
            // "Mail k%C3%BCrzen". x-account prefers the per-action account and falls back to the
            // session user.
            return new HttpRequestMessage(HttpMethod.Post, ThisAddIn.ClaudeUrl)
            {
                Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
                Headers =
                {
                    { "x-api-key", ThisAddIn.ClaudeApiKey },
                    { "anthropic-version", "2023-06-01" },
                    { "x-feature", Regex.Replace(featureOverride ?? _currentFeature ?? "", "[^\\x20-\\x7E]", z => Uri.EscapeDataString(z.Value)) },   // Kopfzeilen nur ASCII (sonst scheitert "Mail kürzen")
                    { "x-account", _currentActionAccount ?? GetCurrentAccount() },
                    { "x-computer", Environment.MachineName },
                    { "x-windows-user", Environment.UserName },
                    { "x-plugin-build", BuildVersion }   // Build des plugins → serverseitig erfasst
                }
            };
        }

        // Antwort von api.anthropic.com/v1/messages: Textblöcke des Arrays
        // content[] zusammenfügen (nur Blöcke mit type text).
        private static string ExtractClaudeText(JObject parsed)
        {
            // A null reply, or one without a content array, yields an empty string.
            var content = parsed?["content"] as JArray;
            if (content == null) return "";
            var body = new StringBuilder();
            // Text blocks are joined with no separator and only the final result is trimmed;
            // blocks of any other type are skipped.
            foreach (var block in content)
                if (((block?["type"])?.ToString() ?? "") == "text")
                    body.Append(((block?["text"])?.ToString()));
            return body.ToString().Trim();
        }

        // Fehlerdetail aus einer Fehlermeldung des Proxys ({"detail": …}) oder der API
        // ({"error": {"message": …}}); sonst der Rohtext oder die Statusbeschreibung.
        private string BuildApiErrorMessage(HttpResponseMessage resp, string rawBody)
        {
            string detail = null;
            // Any body that does not parse as a JSON object, including an empty one, throws here;
            // the exception is ignored so the raw text is used instead.
            try
            {
                var parsed = JObject.Parse(rawBody ?? "");
                // The proxy's detail field wins over the API's error.message. Example: status 429
                // with {"error":{"message":"rate limited"}} becomes "Error 429: rate limited" in
                // the English UI.
                detail = (parsed["detail"]?.ToString())
                         ?? (parsed["error"]?["message"]?.ToString());
            }
            catch { }

            if (string.IsNullOrWhiteSpace(detail))
                detail = (rawBody ?? "").Trim();
            // Long details, whether taken from JSON or from the raw body, are cut to 400
            // characters plus "...".
            if (detail.Length > 400) detail = detail.Substring(0, 400) + "...";
            // The status reason phrase is the last fallback, used only when the body gave nothing
            // usable.
            if (string.IsNullOrWhiteSpace(detail))
                detail = resp.ReasonPhrase ?? "";

            return L("Fehler ", "Error ") + ((int)resp.StatusCode) + ": " + detail;
        }

        private string GetCurrentAccount()
        {
            try
            {
                // Any COM failure, or the lack of a current user, gives an empty string instead of
                // an exception.
                return Globals.ThisAddIn.Application.Session.CurrentUser?.Address ?? "";
            }
            catch { return ""; }
        }

        private string GetAccountForMail(Outlook.MailItem mail)
        {
            // Without a mail, the session user stands in.
            if (mail == null) return GetCurrentAccount();
            try
            {
                object parent = mail.Parent;
                // The parent folder's Store is read late-bound through dynamic.
                dynamic store = parent != null ? ((dynamic)parent).Store : null;
                if (store != null)
                {
                    // An account matches when its delivery store has the same StoreID as the
                    // mail's store. An error while reading one account skips only that account.
                    foreach (Outlook.Account acct in Globals.ThisAddIn.Application.Session.Accounts)
                    {
                        try
                        {
                            if (acct.DeliveryStore?.StoreID == store.StoreID)
                                return acct.SmtpAddress ?? acct.DisplayName ?? "";
                        }
                        catch { }
                    }
                    // If no account matches, the store's display name is returned, or the session
                    // user if that name is null.
                    return store.DisplayName ?? GetCurrentAccount();
                }
            }
            catch { }
            return GetCurrentAccount();
        }

        /// <summary>
        /// Hängt an den erzeugten Text die Unterschrift und danach die Fußzeile des Kontos an.
        /// </summary>
        private string WithFooter(string text, bool isAppointment = false, Outlook.MailItem sourceMail = null)
        {
            // Sprache der Mail (Betreff+Text, sonst der erzeugte Text) – bestimmt
            // die Sprache von Fußzeile und Unterschrift.
            string lang = null;
            // Errors while reading the mail's subject or body are swallowed. lang then stays null,
            // so the generated text is examined instead.
            if (sourceMail != null)
                try { lang = DetectLanguageHint(sourceMail.Subject, sourceMail.Body); } catch { }
            if (lang == null) lang = DetectLanguageHint(null, text);
            // Only a detected "Englisch" selects English; when detection gives no clear answer,
            // the UI language decides.
            var englisch = lang != null ? lang == "Englisch" : ThisAddIn.UiLanguage == "en";

            // Fettphrasen der Fußzeile.
            _footerBoldPhrases.Clear();

            // Footer-Zweig: Termin; sonst mit Eingabe bzw. ohne Eingabe.
            string eingabe = (_lastUserInput ?? "").Trim();
            // With a non-empty user input the footer kind is AntwortMitEingabe, which is the only
            // kind that gets the input substituted. Appointments never get a signature.
            var entwurfsart = isAppointment
                ? FooterKind.Termin
                : (eingabe.Length > 0 ? FooterKind.AntwortMitEingabe : FooterKind.AntwortOhneEingabe);
            // The footer is looked up from the action's account, the footer kind and the chosen
            // language.
            string footer = ThisAddIn.GetFooterFor(_currentActionAccount, entwurfsart, englisch);
            string unterschrift = isAppointment ? "" : ThisAddIn.GetSignature(englisch);
            // With neither a footer nor a signature, the text comes back unchanged (not even
            // trimmed) and the bold list stays empty.
            if (string.IsNullOrEmpty(footer) && string.IsNullOrEmpty(unterschrift)) return text;

            if (!string.IsNullOrEmpty(footer) && entwurfsart == FooterKind.AntwortMitEingabe)
            {
                // Mehrzeilige Eingabe (Zeilenumbrüche/Semikolons/Mehrfachspaces)
                // zu einer kommagetrennten Zeile zusammenfassen.
                var bereinigt = new List<string>();
                // Example: "Termin Montag;\r\n  Preis  ok." splits into "Termin Montag" and "
                // Preis  ok.". Spaces collapse and trailing periods or commas go, giving "Termin
                // Montag, Preis ok".
                foreach (var teil in eingabe.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = Regex.Replace(teil, "\\s+", " ").Trim().TrimEnd(',', '.');
                    if (t.Length > 0) bereinigt.Add(t);
                }
                eingabe = string.Join(", ", bereinigt);
                // The input is capped at 200 characters; trailing spaces and commas are removed
                // from the cut end before the ellipsis is added.
                if (eingabe.Length > 200) eingabe = eingabe.Substring(0, 200).TrimEnd(' ', ',') + "…";
                footer = footer.Replace("{eingabe}", eingabe);
                // Fett werden die eingesetzten Stichworte gesetzt.
                string quoted = "„" + eingabe + "\"";
                // Both the quoted form and the bare input are registered when the footer contains
                // them; a one-character input is never registered as bare text.
                if (footer.Contains(quoted)) _footerBoldPhrases.Add(quoted);
                if (footer.Contains(eingabe) && eingabe.Length >= 2)
                    _footerBoldPhrases.Add(eingabe);
            }
            if (!string.IsNullOrEmpty(footer))
            {
                // The footer's last line, with http(s) links removed and its ends trimmed, is
                // bolded if at least 4 characters remain and it is not already listed.
                var zeilen = footer.Replace("\r\n", "\n").Split('\n');
                var letzte = Regex.Replace(zeilen[zeilen.Length - 1], @"https?://\S+", "").Trim();
                if (letzte.Length >= 4 && !_footerBoldPhrases.Contains(letzte))
                    _footerBoldPhrases.Add(letzte);
            }
            // Result layout: the generated text with trailing whitespace removed, a blank line,
            // the signature, a blank line, then the footer, all with CRLF breaks.
            string result = (text ?? "").TrimEnd();
            if (!string.IsNullOrEmpty(unterschrift)) result = result + "\r\n\r\n" + unterschrift;
            if (!string.IsNullOrEmpty(footer)) result = result + "\r\n\r\n" + footer;
            return result;
        }

        /// <summary>
        /// Leichte Sprachheuristik: zählt häufige deutsche vs. englische Markerwörter im
        /// Mailbetreff+Text. Liefert "Deutsch"/"Englisch" oder null (kein aussagekräftiger Unterschied).
        /// </summary>
        private string DetectLanguageHint(string subject, string body)
        {
            var text = ((subject ?? "") + " " + (body ?? "")).ToLowerInvariant();
            // Only the first 4000 characters are scanned.
            if (text.Length > 4000) text = text.Substring(0, 4000);

            string[] de = { " der ", " die ", " das ", " und ", " nicht ", " für ", " mit ", " sie ", " ich ", " wir ", " bitte ", " danke ", " sehr geehrte", " freundlichen ", " grüße" };
            string[] en = { " the ", " and ", " is ", " please ", " thank ", " you ", " your ", " this ", " that ", " with ", " for ", " dear ", " regards ", " best " };

            // Padding with spaces lets markers at the very start or end find their enclosing
            // spaces. Punctuation next to a word blocks a match, so "danke," is not counted.
            var padded = " " + text + " ";
            int Count(string[] terms)
            {
                int sum = 0;
                foreach (var term in terms) sum += CountOccurrences(padded, term);
                return sum;
            }
            int deCount = Count(de), enCount = Count(en);
            // Fewer than three hits in total is too little evidence, so null is returned.
            if (deCount + enCount < 3) return null;
            // English needs a lead of at least two hits: 4 English against 3 German still gives
            // "Deutsch", while 5 against 3 gives "Englisch".
            if (enCount > deCount + 1) return "Englisch";
            return "Deutsch";
        }

        private int CountOccurrences(string text, string term)
        {
            int total = 0;
            int idx = 0;
            // Ordinal, non-overlapping search: after each hit the scan resumes just past the whole
            // term.
            while ((idx = text.IndexOf(term, idx, StringComparison.Ordinal)) != -1)
            {
                total++;
                idx += term.Length;
            }
            return total;
        }

        /// <summary>UI-Sprache: liefert den deutschen oder englischen Text je nach Einstellung.</summary>
        private string L(string de, string en) => ThisAddIn.UiLanguage == "en" ? en : de;

        /// <summary>Zeigt eine Meldung vor einem unsichtbaren 1:1-Fenster als Besitzer,
        /// damit sie im Vordergrund erscheint.</summary>
        internal static DialogResult MeldungVorn(string text, string titel = "OutlookAI")
        {
            // The owner form is TopMost, 1x1 pixel and placed far off-screen, so the message box
            // it owns comes up above other windows. The using block disposes it after the box
            // closes.
            using (var wurzel = new Form
            {
                TopMost = true,
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-4000, -4000),
                Size = new Size(1, 1),
            })
            {
                wurzel.Show();   // Handle ohne sichtbares Fenster
                var ergebnis = MessageBox.Show(wurzel, text, titel);
                wurzel.Hide();
                return ergebnis;
            }
        }

        /// <summary>Ja/Nein-Frage; liefert DialogResult.Yes oder DialogResult.No.</summary>
        internal static DialogResult MeldungFrage(string text, string titel, MessageBoxDefaultButton standard = MessageBoxDefaultButton.Button1)
        {
            // Unlike MeldungVorn, no owner form is passed. The default button is Yes unless
            // Button2 is given.
            return MessageBox.Show(text, titel, MessageBoxButtons.YesNo, MessageBoxIcon.Question, standard);
        }

        /// <summary>Hauptfenster des eigenen Outlook-Prozesses als Besitzer für Dialoge;
        /// null, wenn keins ermittelt werden kann.</summary>
        internal static IWin32Window OutlookHauptfenster()
        {
            try
            {
                // MainWindowHandle is zero when the process has no main window; in that case null
                // is returned and callers must handle it.
                var hwnd = Process.GetCurrentProcess().MainWindowHandle;
                if (hwnd != IntPtr.Zero) return new HauptfensterBesitzer(hwnd);
            }
            catch { }
            return null;
        }

        internal static DialogResult DialogVorn(Form form)
        {
            // Any StartPosition the caller set is overridden to the screen centre.
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Shown += (s, ev) =>
            {
                // Activating on Shown brings the dialog to the foreground; failures here are
                // ignored.
                try { form.Activate(); form.BringToFront(); } catch { }
            };
            // Felder vor dem Öffnen an ihren Inhalt anpassen.
            var owner = OutlookHauptfenster();
            // Sizes are adjusted before ShowDialog, so the dialog opens at its final size.
            FensterAnpassen(form);
            TextPasstMachen(form);
            if (owner != null) return form.ShowDialog(owner);  // modal zum Hauptfenster
            // TopMost is set only when no owner was found, and it stays set on the form.
            form.TopMost = true;                                // Fallback: immer davorbleiben
            return form.ShowDialog();
        }

        /// <summary>Fenster so groß machen wie sein Inhalt verlangt, höchstens bis zur
        /// Größe des Arbeitsbereichs.</summary>
        internal static void TextPasstMachen(Form form)
        {
            // Any exception while measuring is swallowed, and the form keeps its size.
            try
            {
                AutoGroesseSetzen(form);            // Beschriftungen messen und selbst wachsen lassen
                int breit = 0, hoch = 0;
                // Only the form's direct children are measured.
                MaximaleAusdehnung(form, ref breit, ref hoch);
                // 16 px Randabstand
                int fehlB = breit + 16 - form.ClientSize.Width;
                int fehlH = hoch + 16 - form.ClientSize.Height;
                // Example: a rightmost edge of 500 and a client width of 480 give fehlB = 36, so
                // the form widens by 36, capped at the working area width minus 40. Height grows
                // the same way, capped at minus 60. Forms only grow here, never shrink.
                if (fehlB > 0 || fehlH > 0)
                {
                    var arbeitsfeld = Screen.PrimaryScreen.WorkingArea;
                    form.Width = Math.Min(arbeitsfeld.Width - 40, form.Width + Math.Max(0, fehlB));
                    form.Height = Math.Min(arbeitsfeld.Height - 60, form.Height + Math.Max(0, fehlH));
                }
            }
            catch { }
        }

        /// <summary>Vergrößert Beschriftungen (Label, Knopf, Häkchen, Wahlkreis) ohne AutoSize
        /// auf ihre gemessene Textgröße.</summary>
        private static void AutoGroesseSetzen(Control wurzel)
        {
            foreach (Control c in wurzel.Controls)
            {
                // Recurses into every container first, then skips controls that size or dock
                // themselves or have no text.
                if (c.HasChildren) AutoGroesseSetzen(c);
                if (c.AutoSize || c.Dock != DockStyle.None || string.IsNullOrEmpty(c.Text)) continue;
                if (c is Button || c is CheckBox || c is RadioButton)
                {
                    var wunschGroesse = c.GetPreferredSize(Size.Empty);
                    // Buttons and check or radio controls only grow: 8 px extra width and 4 px
                    // extra height once their preferred size exceeds the current one.
                    if (wunschGroesse.Width > c.Width) c.Width = wunschGroesse.Width + 8;
                    if (wunschGroesse.Height > c.Height) c.Height = wunschGroesse.Height + 4;
                }
                else if (c is Label label && !label.AutoEllipsis)   // Labels mit Auslassungspunkten bleiben im Rahmen
                {
                    var wunschGroesse = c.GetPreferredSize(Size.Empty);
                    int grenzeRechts = int.MaxValue;
                    // A sibling counts as on the same row when its top is less than the label
                    // height (at least 12 px) away and it lies further right. The label then stops
                    // 6 px before the nearest such sibling.
                    foreach (Control d in wurzel.Controls)   // Nachbar rechts in derselben Zeile noch freihalten
                        if (d != c && d.Dock == DockStyle.None && Math.Abs(d.Top - c.Top) < Math.Max(12, c.Height) && d.Left > c.Left)
                            grenzeRechts = Math.Min(grenzeRechts, d.Left - 6);
                    // With no neighbour, the cap is the parent's client width minus the label's
                    // Left and 4 px. Example: preferred width 200 at Left 10 with a neighbour at
                    // 150 gives min(204, 134) = 134.
                    int wunschB = Math.Min(wunschGroesse.Width + 4, grenzeRechts == int.MaxValue
                        ? wurzel.ClientSize.Width - c.Left - 4 : grenzeRechts - c.Left);
                    // Widths only grow; a computed width below the current one is ignored.
                    if (wunschB > c.Width) c.Width = wunschB;
                    if (wunschGroesse.Height > c.Height) c.Height = wunschGroesse.Height;
                }
            }
        }

        private static void MaximaleAusdehnung(Control wurzel, ref int breit, ref int hoch)
        {
            foreach (Control c in wurzel.Controls)
            {
                // Invisible and docked controls are left out; nested controls count only through
                // their container's bounds.
                if (!c.Visible || c.Dock != DockStyle.None) continue;
                breit = Math.Max(breit, c.Right);
                hoch = Math.Max(hoch, c.Bottom);
            }
        }

        /// <summary>Einheitliche Hülse für kleine Nutzer-Dialoge: fester Rahmen, wächst mit
        /// dem Inhalt, ohne Schriftskalierung.</summary>
        internal static Form DialogFenster(string titel)
        {
            // AutoScaleMode None keeps pixel sizes independent of system font scaling. AutoSize
            // with GrowAndShrink lets the form follow its content inside 12/10 px padding.
            return new Form
            {
                Text = titel,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AutoScaleMode = AutoScaleMode.None,
                Padding = new Padding(12, 10, 12, 10)
            };
        }

        internal static Label DialogText(string text, bool fett = false, int maxBreite = 0)
        {
            // Bold labels use 9 pt Segoe UI, regular ones 8.5 pt.
            var l = new Label
            {
                Text = text, AutoSize = true, Font = new Font("Segoe UI", fett ? 9f : 8.5f,
                    fett ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0, 4, 6, 2)
            };
            // A positive maxBreite makes the auto-sized label wrap at that width; a height of 0
            // leaves its height unbounded.
            if (maxBreite > 0) l.MaximumSize = new Size(maxBreite, 0);
            return l;
        }

        internal static Button DialogKnopf(string text, Color? hintergrund = null)
        {
            var k = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(90, 30), Padding = new Padding(10, 4, 10, 4),
                Margin = new Padding(6, 3, 0, 3), Font = new Font("Segoe UI", 9f),
                FlatStyle = FlatStyle.Flat
            };
            // With a background colour the text turns white; otherwise the button is light grey
            // with a darker grey border.
            if (hintergrund.HasValue) { k.BackColor = hintergrund.Value; k.ForeColor = Color.White; }
            else { k.BackColor = Color.FromArgb(235, 235, 235); k.ForeColor = Color.FromArgb(30, 30, 30);
                k.FlatAppearance.BorderColor = Color.FromArgb(150, 150, 150); }
            return k;
        }

        internal static FlowLayoutPanel DialogKnopfzeile(params Control[] knoepfe)
        {
            // Right-to-left flow puts the first button passed at the far right.
            var p = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top,
                Margin = new Padding(0, 8, 0, 0)
            };
            p.Controls.AddRange(knoepfe);
            return p;
        }

        /// <summary>Anklickbare, umrahmte Auswahlzeile mit Text.</summary>
        internal static Panel DialogAuswahlZeile(string text, int maxBreite, Color grund, Color rahmen, EventHandler beiKlick)
        {
            var z = new Panel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = grund, Cursor = Cursors.Hand,
                Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 6)
            };
            var l = new Label
            {
                Text = text, AutoSize = true, MaximumSize = new Size(maxBreite, 0),
                Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0)
            };
            z.Controls.Add(l);
            // The border is redrawn on every paint at Width-1 and Height-1, so the right and
            // bottom edges fall inside the panel.
            z.Paint += (s2, ev2) =>
            {
                var p = (Panel)s2;
                using (var pen = new Pen(rahmen, 1)) ev2.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
            };
            z.Click += beiKlick;
            // The handler is attached to the label as well, because clicks on the label would not
            // reach the panel's Click event.
            l.Click += beiKlick;
            return z;
        }

        /// <summary>Zweispaltige Tabelle Beschriftung+Feld: die Felder füllen die Breite
        /// ihrer Spalte, der Dialog passt sich dem längsten Feld an.</summary>
        internal static TableLayoutPanel DialogTabelle()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Top, Margin = new Padding(0)
            };
        }

        internal static void DialogZeile(TableLayoutPanel tabelle, string beschriftung, Control feld, bool fett = false)
        {
            // The post-increment returns the old RowCount as the new row's index, so the first row
            // of an empty table is 0.
            int reihe = tabelle.RowCount++;
            if (beschriftung != null)
            {
                var b = DialogText(beschriftung, fett);
                b.Anchor = AnchorStyles.Left;
                tabelle.Controls.Add(b, 0, reihe);
            }
            if (feld != null)
            {
                feld.Margin = new Padding(0, 3, 0, 3);
                // Anchoring left and right stretches the field across its column.
                feld.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                tabelle.Controls.Add(feld, beschriftung != null ? 1 : 0, reihe);
                // Without a label, the field starts in column 0 and spans both columns.
                if (beschriftung == null) tabelle.SetColumnSpan(feld, 2);
            }
        }
    }
}
