/*
 * Holds the pane's shared static tables and helper types, plus the mail-archive handlers that work
 * on JSON returned by the backend. Opening an attachment goes through AnhangOeffnenAsync, which
 * requests the message through ArchivePostAsync, writes the decoded bytes to a temporary folder
 * with ArchivDateiSchreiben, and hands the path to the shell. A reply is built by
 * ArchivAntwortFensterBauen, which displays a new mail first and only then inserts the quote
 * through ArchivZitatAnhaengen. ArchivAnhaengeAnfuegen reuses the same temporary-file writer to
 * add archived attachments to a mail. The archive list comparer and the date and size helpers all
 * read the same JSON fields: "date" and "size".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// A single client kept in a static field, so every pane instance in the process shares it
        /// instead of creating its own.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        private static readonly string[] DefaultInvoiceKeywords = new string[] { "Rechnung", "Invoice" };

        /// <summary>
        /// The three tone arrays are parallel: index i of ToneLabelsDe, ToneLabelsEn and
        /// ToneInstructions describes the same tone, so a new tone must be added at the same
        /// position in all three. The instructions themselves are German whatever the UI language.
        /// </summary>
        private static readonly string[] ToneLabelsDe = new string[] { "Formell", "Freundlich", "Direkt", "Entschuldigend", "Überzeugend", "Empathisch", "Humorvoll" };
        private static readonly string[] ToneLabelsEn = new string[] { "Formal", "Friendly", "Direct", "Apologetic", "Persuasive", "Empathetic", "Humorous" };
        private static readonly string[] ToneInstructions = new string[]
        {
            "Schreibe formell und professionell um. Verwende Sie-Form.",
            "Schreibe freundlich, warm und persönlich um.",
            "Schreibe kürzer und direkter. Keine Floskeln.",
            "Schreibe entschuldigend und verständnisvoll um.",
            "Schreibe überzeugender. Betone Vorteile klar.",
            "Schreibe empathischer. Zeige Verständnis.",
            "Schreibe humorvoller und lockerer, aber professionell."
        };

        /// <summary>
        /// Keys compare without regard to case, so "März" and "MÄRZ" both give 3, and March has a
        /// second key with "ae" for text written without the umlaut.
        /// </summary>
        private static readonly Dictionary<string, int> GermanMonthMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "januar", 1 }, { "februar", 2 }, { "märz", 3 }, { "maerz", 3 }, { "april", 4 }, { "mai", 5 }, { "juni", 6 },
            { "juli", 7 }, { "august", 8 }, { "september", 9 }, { "oktober", 10 }, { "november", 11 }, { "dezember", 12 }
        };

        /// <summary>
        /// A static cache, so it is shared by all instances, and its keys compare without regard to
        /// case.
        /// </summary>
        private static readonly Dictionary<string, Image> _dateiSymbole = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        private class InvoiceKeywordItem { public string Word; public bool Enabled; }

        private class ButtonLayoutItem { public string Id; public bool Visible; }

        /// <summary>
        /// Wraps a raw window handle as IWin32Window, so the handle can be passed where WinForms
        /// expects an owner window.
        /// </summary>
        private class HauptfensterBesitzer : IWin32Window
        {
            public IntPtr Handle { get; private set; }

            public HauptfensterBesitzer(IntPtr handle)
            {
                Handle = handle;
            }
        }

        // Sortiert die Trefferliste des Mailarchivs: Spalte 0 nach Datum, Spalte 2 nach Größe, sonst nach Text.
        private class ArchivSpaltenVergleich : System.Collections.IComparer
        {
            public int Spalte;
            public bool Absteigend;

            /// <summary>
            /// Both arguments are cast to ListViewItem. A Tag that is not a JObject counts as
            /// DateTime.MinValue in column 0 or as size 0 in column 2, so such rows come first in
            /// ascending order.
            /// </summary>
            public int Compare(object x, object y)
            {
                var a = (ListViewItem)x;
                var b = (ListViewItem)y;
                int c;
                if (Spalte == 0)
                {
                    var ja = a.Tag as Newtonsoft.Json.Linq.JObject;
                    DateTime da = ja != null ? ArchivDatum(ja) : DateTime.MinValue;
                    var jb = b.Tag as Newtonsoft.Json.Linq.JObject;
                    DateTime db = jb != null ? ArchivDatum(jb) : DateTime.MinValue;
                    c = da.CompareTo(db);
                }
                else if (Spalte == 2)
                {
                    var ja = a.Tag as Newtonsoft.Json.Linq.JObject;
                    long ga = ja?["size"]?.Value<long>() ?? 0;
                    var jb = b.Tag as Newtonsoft.Json.Linq.JObject;
                    long gb = jb?["size"]?.Value<long>() ?? 0;
                    c = ga.CompareTo(gb);
                }
                else
                {
                    // Any other column is compared by its sub-item text, using the current culture
                    // and ignoring case.
                    c = string.Compare(a.SubItems[Spalte].Text, b.SubItems[Spalte].Text, StringComparison.CurrentCultureIgnoreCase);
                }
                // Descending order negates the ascending result. For example, dates that compare
                // as -1 give 1, so the newer mail comes first.
                return Absteigend ? -c : c;
            }
        }

        private void AITaskPane_Load(object s, EventArgs e)
        {
            // The usage refresh is started without awaiting it, so loading goes on at once.
            RefreshUsageDisplayAsync();
            // A one-shot timer delays the key check by 800 ms. It stops and disposes itself on its
            // first tick, and it skips the check if the control has no window handle at that
            // moment.
            var startupTimer = new System.Windows.Forms.Timer { Interval = 800 };
            startupTimer.Tick += (s2, e2) =>
            {
                startupTimer.Stop();
                startupTimer.Dispose();
                if (this.IsHandleCreated) CheckKeyOnStartup();
            };
            startupTimer.Start();
        }

        private void ArchiveLogin_Click(object s, EventArgs ev)
        {
            EnsureArchiveLogin(true);
        }

        private void UpdateLink_LinkClicked(object s, LinkLabelLinkClickedEventArgs ev)
        {
            OpenUpdateDownloadPage();
        }

        private string PeriodModeLabel(string mode)
        {
            // Maps the stored period keys to labels in the current language. For example,
            // "DieseWoche" gives "Diese Woche" or "This Week". An unknown key is returned
            // unchanged.
            if (mode == "AbHeute") return L("Ab heute", "From Today");
            if (mode == "DieseWoche") return L("Diese Woche", "This Week");
            if (mode == "DiesenMonat") return L("Diesen Monat", "This Month");
            if (mode == "DiesesJahr") return L("Dieses Jahr", "This Year");
            if (mode == "Benutzerdefiniert") return L("Benutzerdefiniert", "Custom");
            return mode;
        }

        // Dateitypen, die Windows beim Öffnen als Programm oder Skript ausführt.
        private static readonly string[] AusfuehrbareEndungen = { ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".msi", ".msp", ".cpl", ".hta", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".ps1", ".psm1", ".jar", ".lnk", ".reg", ".inf", ".application", ".appref-ms" };

        // Holt einen Anhang einer archivierten Mail vom Backend und öffnet ihn mit dem zugeordneten Programm.
        private async Task AnhangOeffnenAsync(Newtonsoft.Json.Linq.JToken ort, int nummer, string name, ProgressBar balken, Label status)
        {
            status.Text = string.Format(L("Anhang {0} wird geholt…", "Fetching attachment {0}…"), name);
            balken.Value = 0;
            balken.Visible = true;
            // The message is looked up by folder, uid and uidvalidity taken from the location
            // token. A missing uid or uidvalidity is sent as 0.
            var anfrage = new Newtonsoft.Json.Linq.JObject
            {
                ["folder"] = ort["folder"]?.ToString(),
                ["uid"] = ort["uid"]?.Value<long>() ?? 0,
                ["uidvalidity"] = ort["uidvalidity"]?.Value<long>() ?? 0,
                ["with_attachments"] = true
            };
            // Progress is capped at 100 before it reaches the bar; values below zero are not
            // checked.
            var (json, fehler) = await ArchivePostAsync("message", anfrage, prozent => { balken.Value = Math.Min(100, prozent); });
            AufBedienfaden(() => { balken.Visible = false; });
            if (json == null) { AufBedienfaden(() => { status.Text = L("Anhang konnte nicht geholt werden: ", "Attachment could not be fetched: ") + fehler; }); return; }
            var anhaenge = json["attachment_data"] as Newtonsoft.Json.Linq.JArray;
            // nummer is a zero-based index into attachment_data, so a value equal to or above
            // Count reports "not found".
            if (anhaenge == null || nummer >= anhaenge.Count) { AufBedienfaden(() => { status.Text = L("Anhang nicht gefunden.", "Attachment not found."); }); return; }
            var eintrag = anhaenge[nummer] as Newtonsoft.Json.Linq.JObject;
            // An entry flagged zu_gross stops here with a message and resets the status; nothing
            // is written to disk.
            if (eintrag["zu_gross"] != null && (bool)eintrag["zu_gross"])
            {
                MeldungVorn(L("Dieser Anhang ist zu groß, um ihn hier zu öffnen. Bitte die Mail öffnen.", "This attachment is too large to open here. Please open the email instead."), L("Mailarchiv", "Mail archive"));
                AufBedienfaden(() => { status.Text = L("Bereit.", "Ready."); });
                return;
            }
            try
            {
                string dateiname = ((string)eintrag["name"]) ?? name;
                // Characters that are not allowed in file names become underscores; for example
                // "a/b:c.pdf" becomes "a_b_c.pdf". The executable check that follows lower-cases
                // the last extension only, so "bill.pdf.EXE" is still caught as ".exe".
                foreach (char c in System.IO.Path.GetInvalidFileNameChars()) dateiname = dateiname.Replace(c, '_');
                // Programme und Skripte aus dem Archiv startet die Shell nur nach Rückfrage
                // (Standard: Nein); ohne Zustimmung wird nichts geschrieben.
                if (AusfuehrbareEndungen.Contains(System.IO.Path.GetExtension(dateiname).ToLowerInvariant())
                    && MeldungFrage(string.Format(L("\"{0}\" ist ein Programm oder Skript und kann Ihren Rechner verändern. Nur öffnen, wenn Sie dem Absender vertrauen. Trotzdem öffnen?", "\"{0}\" is a program or script and can change your computer. Only open it if you trust the sender. Open anyway?"), dateiname),
                        L("Mailarchiv", "Mail archive"), MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    AufBedienfaden(() => { status.Text = L("Bereit.", "Ready."); });
                    return;
                }
                // A malformed base64 payload throws, and the catch below reports it. The shell
                // then opens the temporary file with the program associated with its extension.
                string pfad = ArchivDateiSchreiben(Convert.FromBase64String(eintrag["data"].ToString()), dateiname);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = pfad, UseShellExecute = true });
                AufBedienfaden(() => { status.Text = L("Bereit.", "Ready."); });
            }
            catch (Exception ex)
            {
                MeldungVorn(L("Der Anhang konnte nicht geöffnet werden: ", "The attachment could not be opened: ") + ex.Message, L("Mailarchiv", "Mail archive"));
            }
        }

        // Eine fertige Mail zum Bearbeiten: KEIN Senden hinter dem Rücken, jeder Nutzer prüft
        // vor dem Senden selbst. Das Mail-Fenster wird nach dem Anzeigen aktiviert.
        private Outlook.MailItem ArchivAntwortFensterBauen(string betreff, string absender, string zitat)
        {
            var mail = Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem) as Outlook.MailItem;
            // The reply prefix is added only when the subject does not already start with "AW:" or
            // "RE:", ignoring case. So "re: Angebot" stays as it is, while "Angebot" becomes "AW:
            // Angebot" in the German UI.
            mail.Subject = betreff.StartsWith("AW:", StringComparison.OrdinalIgnoreCase) || betreff.StartsWith("RE:", StringComparison.OrdinalIgnoreCase) ? betreff : L("AW: ", "RE: ") + betreff;
            // Only the first match of ARCHIV_MAILMUSTER in the sender text becomes the recipient;
            // with no match the To field stays empty.
            var treffer = System.Text.RegularExpressions.Regex.Match(absender, ARCHIV_MAILMUSTER);
            if (treffer.Success) mail.To = treffer.Value;
            ArchivSpur("Antwortfenster wird angezeigt");
            // The window is shown without blocking, and the quote is inserted only after that. A
            // failed activation is ignored.
            mail.Display(false);
            try { mail.GetInspector.Activate(); } catch { }
            ArchivZitatAnhaengen(mail, zitat);
            ArchivSpur("Zitat eingesetzt");
            return mail;
        }

        // Zitat vor dem schließenden </body> einfügen; klappt das nicht, kommt es vor den bisherigen Inhalt.
        private static void ArchivZitatAnhaengen(Outlook.MailItem mail, string zitat)
        {
            try
            {
                string html = mail.HTMLBody ?? "";
                // The last </body> is used. Because the test is ende > 0, a match at position 0
                // falls through to the append branch. For example, "<body>x</body>" gets "<br>"
                // plus the quote just before "</body>".
                int ende = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
                mail.HTMLBody = ende > 0 ? html.Insert(ende, "<br>" + zitat) : html + "<br>" + zitat;
            }
            catch
            {
                // If writing HTMLBody fails, the quote is put in front of the existing body after
                // two breaks, and a second failure is ignored.
                try { mail.HTMLBody = "<br><br>" + zitat + mail.HTMLBody; } catch { }
            }
        }

        // Das Zitat der archivierten Mail als HTML, mit deren eigenem Aussehen dahinter.
        // Ohne HTML-Teil wird der Klartext verwendet.
        private static string ArchivZitatHtml(Newtonsoft.Json.Linq.JObject json)
        {
            var koerper = json["html"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(koerper))
            {
                var text = json["text"]?.ToString() ?? "";
                // Plain text is HTML-encoded before line breaks become tags. For example, "a<b\nc"
                // becomes "<div>a&lt;b<br>c</div>".
                koerper = "<div>" + System.Net.WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</div>";
            }
            // The header labels (Von, Datum, An, Betreff) are always German. The header values are
            // HTML-encoded, and a missing field becomes empty. The body is appended after the
            // header block: an HTML body as it arrived, while a plain-text body was encoded above.
            var sb = new System.Text.StringBuilder();
            sb.Append("<div style='border-top:1px solid #ccc;padding-top:6px;margin-top:12px'>");
            sb.Append("<b>Von:</b> ").Append(System.Net.WebUtility.HtmlEncode(((string)json["from"]) ?? "")).Append("<br>");
            sb.Append("<b>Datum:</b> ").Append(System.Net.WebUtility.HtmlEncode(((string)json["date"]) ?? "")).Append("<br>");
            sb.Append("<b>An:</b> ").Append(System.Net.WebUtility.HtmlEncode(((string)json["to"]) ?? "")).Append("<br>");
            sb.Append("<b>Betreff:</b> ").Append(System.Net.WebUtility.HtmlEncode(((string)json["subject"]) ?? "")).Append("</div>");
            return sb.ToString() + koerper;
        }

        // Die Originalanhaenge werden uebernommen — der Mailteil steht ja schon im Koerper.
        private void ArchivAnhaengeAnfuegen(Outlook.MailItem mail, Newtonsoft.Json.Linq.JObject json)
        {
            // Each entry is either added to the mail or listed as missing. One message at the end
            // names every name that failed, rather than one message per failure.
            var anhaenge = json["attachment_data"] as Newtonsoft.Json.Linq.JArray;
            if (anhaenge == null) return;
            var fehlend = new System.Collections.Generic.List<string>();
            foreach (Newtonsoft.Json.Linq.JObject eintrag in anhaenge)
            {
                string dateiname = ((string)eintrag["name"]) ?? "anhang.bin";
                // An entry flagged zu_gross is listed by its name before any character replacement
                // and is not written.
                if (eintrag["zu_gross"] != null && (bool)eintrag["zu_gross"]) { fehlend.Add(dateiname); continue; }
                try
                {
                    foreach (char c in System.IO.Path.GetInvalidFileNameChars()) dateiname = dateiname.Replace(c, '_');
                    string pfad = ArchivDateiSchreiben(Convert.FromBase64String(eintrag["data"].ToString()), dateiname);
                    // olByValue attaches a copy of the temporary file's content to the mail.
                    mail.Attachments.Add(pfad, Outlook.OlAttachmentType.olByValue, Type.Missing, Type.Missing);
                }
                catch { fehlend.Add(dateiname); }
            }
            if (fehlend.Count > 0) MeldungVorn(L("Diese Anhänge konnten nicht übernommen werden (zu groß oder fehlerhaft):", "These attachments could not be included (too large or damaged):") + Environment.NewLine + string.Join(Environment.NewLine, fehlend), L("Mailarchiv", "Mail archive"));
        }

        // Temporärer Speicherort; Dateien, die älter als zwei Stunden sind, werden dabei aufgeräumt.
        private static string ArchivDateiSchreiben(byte[] inhalt, string nameOderEndung)
        {
            // Each call also clears files in this folder whose last write is more than two hours
            // old. Delete errors, such as a file still open in another program, are swallowed, so
            // the file stays until a later call.
            var ordner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OutlookAI-Archiv");
            System.IO.Directory.CreateDirectory(ordner);
            foreach (var alt in System.IO.Directory.GetFiles(ordner))
            {
                try { if (System.IO.File.GetLastWriteTime(alt) < DateTime.Now.AddHours(-2)) System.IO.File.Delete(alt); } catch { }
            }
            // An argument that starts with "." is treated as a bare extension: ".pdf" gives
            // "archiv-" plus 32 hex digits plus ".pdf". Any other argument keeps the name behind
            // eight hex digits, so "Rechnung.pdf" becomes something like "1a2b3c4d-Rechnung.pdf".
            // This lets the same name be written twice without a clash.
            string pfad = nameOderEndung.StartsWith(".") ? System.IO.Path.Combine(ordner, "archiv-" + System.Guid.NewGuid().ToString("N") + nameOderEndung) : System.IO.Path.Combine(ordner, System.Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + nameOderEndung);
            System.IO.File.WriteAllBytes(pfad, inhalt);
            return pfad;
        }

        private static string ArchivGroesse(long bytes)
        {
            // Zero or negative sizes give an empty string.
            if (bytes <= 0) return "";
            // Below 1 MiB the size is whole kilobytes by integer division, so 1500 gives "1 KB"
            // and 500 gives "0 KB".
            if (bytes < 1048576) return (bytes / 1024).ToString() + " KB";
            // Otherwise the size is megabytes with one decimal, so 1572864 gives "1.5 MB", with
            // the decimal separator of the current culture.
            return (bytes / 1048576.0).ToString("0.0") + " MB";
        }

        private static DateTime ArchivDatum(Newtonsoft.Json.Linq.JObject treffer)
        {
            DateTime datum;
            // The date is parsed with the current culture, and RoundtripKind keeps a trailing "Z"
            // or offset as the DateTime kind. A missing or unparsable date gives MinValue, which
            // the list comparer sorts first.
            if (!DateTime.TryParse(treffer["date"]?.ToString() ?? "", null, System.Globalization.DateTimeStyles.RoundtripKind, out datum)) return DateTime.MinValue;
            return datum;
        }

        /// <summary>
        /// Unlike _dateiSymbole, this dictionary uses the default comparer, so its keys are
        /// case-sensitive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, float> _symbolGrade = new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>
        /// Each entry holds a stable id, a German display name and an English display name.
        /// </summary>
        private static readonly (string Id, string Name, string NameEn)[] ButtonCatalog = new (string, string, string)[] {
            ("reply", "Antwort schreiben", "Write Reply"),
            ("quickreply", "Schnellantworten", "Quick Replies"),
            ("newmail", "Neue Mail schreiben", "Write New Email"),
            ("appointment", "Termin erstellen", "Create Appointment"),
            ("forward", "Mail weiterleiten", "Forward Email"),
            ("priority", "Wichtigkeit bewerten", "Rate Importance"),
            ("tonerow", "Ton anpassen (Stil-Auswahl + Button)", "Adjust Tone (style selector + button)"),
            ("coaching", "Coaching-Feedback für mein Mail", "Coaching Feedback for My Email"),
            ("improve", "Markierten Text verbessern", "Improve Selected Text"),
            ("shorten", "Mail/Text kürzen", "Shorten Email/Text"),
            ("summarize", "Mail zusammenfassen", "Summarize Email"),
            ("threadsummarize", "Thread zusammenfassen", "Summarize Thread"),
            ("attachment", "Anhang lesen", "Read Attachment"),
            ("actionitems", "Aktionspunkte", "Action Items"),
            ("searchanalyze", "Mails/Kalender suchen & analysieren", "Search & Analyze Emails/Calendar"),
            ("extractinvoices", "Rechnungen extrahieren", "Extract Invoices"),
            ("archivesearch", "Mailarchiv durchsuchen", "Search Mail Archive"),
            ("translaterow", "Übersetzen (Sprache-Auswahl + Button)", "Translate (language selector + button)")
        };
    }
}
