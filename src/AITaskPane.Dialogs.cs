/*
 * These are the task pane's mail actions and the modal dialogs they open. Most text actions check
 * the API key, take the selected mail, and store its account and a feature name in the shared
 * fields _currentActionAccount and _currentFeature. They then build a prompt from the cleaned mail
 * body, await the streaming call and report the outcome in lblStatus. The dialogs are modal forms
 * whose click handlers write into captured locals before closing, so the caller reads the choice
 * after the form is disposed. Invoice extraction saves attachments to the temp folder, reads a
 * date from the PDF text and files a new mail whose attachment name starts with that date. The
 * appointment action parses a JSON reply into an editable form before creating the Outlook item.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Security;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Schnellantwort: Auswahldialog — per Klick sofort als Antwort-Entwurf öffnen
        private void ShowQuickReplyDialog(string[] replies, MailItem mail)
        {
            // Stays -1 unless a reply row is clicked. Cancel, Escape or closing the window leave
            // it at -1, so no draft is opened afterwards.
            int selectedIdx = -1;
            using (Form form = DialogFenster(L("Schnellantwort auswählen", "Select Quick Reply")))
            {
                var panel = DialogStapel();
                // There are exactly three headings, and the loop pairs labels[i] with replies[i].
                // Extra replies beyond three are ignored, and fewer replies simply produce fewer
                // rows.
                string[] labels = new[] { L("☺ Freundlich", "☺ Friendly"), L("⚡ Direkt", "⚡ Direct"), L("◆ Formell", "◆ Formal") };
                for (int i = 0; i < replies.Length && i < 3; i++)
                {
                    // The lambda needs its own copy of the index. The for loop variable is shared
                    // across iterations, so capturing i directly would make every row see its
                    // final value, which is out of range for replies.
                    int idx = i; // Capture
                    var lbl = DialogText(labels[i], fett: true, maxBreite: 0);
                    lbl.ForeColor = Color.FromArgb(60, 60, 60);
                    // The first heading gets no top margin and later ones get 10 px, so the three
                    // groups are visually separated.
                    lbl.Margin = new Padding(0, i == 0 ? 0 : 10, 0, 2);
                    panel.Controls.Add(lbl);
                    // The chosen text goes into txtResult before any draft exists, so it stays
                    // visible even if opening the reply fails later. Setting DialogResult and
                    // closing ends the modal loop.
                    EventHandler click = (s2, ev2) => { txtResult.Text = replies[idx]; selectedIdx = idx; form.DialogResult = DialogResult.OK; form.Close(); };
                    panel.Controls.Add(DialogAuswahlZeile(replies[i], 520, Color.FromArgb(245, 252, 245), Color.FromArgb(16, 124, 16), click));
                }
                var cancelBtn = DialogKnopf(L("Abbrechen", "Cancel"));
                cancelBtn.DialogResult = DialogResult.Cancel;
                panel.Controls.Add(DialogKnopfzeile(cancelBtn));
                form.Controls.Add(panel);
                form.CancelButton = cancelBtn;
                // Caps the dialog at the primary screen's working area minus a margin. Together
                // with AutoScroll, long replies scroll instead of pushing the form off screen.
                form.MaximumSize = new Size(Screen.PrimaryScreen.WorkingArea.Width - 60, Screen.PrimaryScreen.WorkingArea.Height - 80);
                form.AutoScroll = true;
                DialogAnzeigen(form);
            }

            // Wenn eine Schnellantwort ausgewählt wurde → sofort als Antwort-Entwurf öffnen
            if (selectedIdx >= 0)
            {
                try
                {
                    // ReplyAll keeps all original recipients. The draft is displayed first, and
                    // the chosen text plus the mail footer from WithFooter is then inserted
                    // through InsertTextViaWordEditor.
                    MailItem reply = mail.ReplyAll();
                    reply.Display(Type.Missing);
                    InsertTextViaWordEditor(reply, WithFooter(replies[selectedIdx], isAppointment: false, sourceMail: mail));
                }
                catch { /* Falls Outlook-Reply blockiert, bleibt der Text zumindest im Ergebnisfenster */ }
            }
        }

        // Spalte der Eintrags-ID in Outlook-Tabellen (Conversation.GetTable).
        private const string PR_ENTRY_ID = "EntryID";

        // Der Ton wird in der Ton-Zeile des Taskbereichs gewählt.
        private string GetSelectedTone() => cmbTone.SelectedItem?.ToString();

        // Tonfall ändern
        private async void BtnTone_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            // Every action works on the currently selected mail. Without one, only a status hint
            // is shown.
            var mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte Mail auswählen.", "Please select an email."); return; }

            // Gewählten Ton lesen
            string tone = GetSelectedTone();
            // An empty tone selection ends the handler silently, without changing the status text.
            if (string.IsNullOrEmpty(tone)) return;

            // Shared per-action state: every handler here overwrites these fields for the mail it
            // works on, right before starting the AI call.
            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Tonfall geändert: " + tone;
            ResetMode();
            lblStatus.Text = L("KI ändert Tonfall...", "AI adjusting tone...");
            // Cleared so the streamed answer starts in an empty box. The handler itself never
            // writes the result text.
            txtResult.Text = "";

            // A tone entry containing "Feature-Anfrage" switches to a fixed feature-request
            // instruction, and the tone text is then not inserted into the prompt. Any other entry
            // goes into the {0} slot of the rewrite template.
            bool isFeatureRequest = tone.Contains("Feature-Anfrage");
            string anweisung = isFeatureRequest
                ? L(@"Formuliere dieses Produkt-Feature-Request professionell auf Deutsch um. 
Kompakt, sachlich, ohne Marketing-Floskeln. 
Beschreibe das Problem/den Bedarf und den konkreten Lösungsvorschlag klar.
Nur den umformulierten Text ausgeben.",
@"Rewrite this product feature request professionally in English. 
Keep it compact, factual, no marketing buzzwords. 
Clearly describe the problem/need and the concrete proposed solution.
Output only the rewritten text.")
                : string.Format(L(@"Formuliere diese E-Mail um. Neuer Tonfall: {0}. 
Behalte den inhaltlichen Kern, ändere nur den Ton.
Nur den umformulierten Text ausgeben, kein Einleitungstext.",
@"Rewrite this email. New tone: {0}. 
Keep the content, change only the tone.
Output only the rewritten text, no intro."), tone);

            // The prompt is the instruction, a blank line, the heading "Original:" and the cleaned
            // body, so the model sees which part to rewrite.
            string prompt = $@"{anweisung}

Original:
{CleanMailBody(mail)}";

            // Only the success flag is used here. The outcome decides between the done and error
            // status messages.
            bool success = await CallClaudeStreaming(prompt);
            if (success)
            {
                lblStatus.Text = L("Fertig. Tonfall geändert:", "Done. Tone changed:") + " " + tone + ". " + L("Prüfe und kopiere.", "Review and copy.");
                // Appended only for feature requests, after the normal done message.
                if (isFeatureRequest) lblStatus.Text += "  " + L("💡 Prompt für Feature-Requests einstellbar (Settings).", "💡 Prompt for feature requests configurable (Settings).");
            }
            else lblStatus.Text = L("Fehler bei der Umformulierung.", "Reformatting error.");
        }

        // Kürzer fassen
        private async void BtnShorten_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte Mail auswählen.", "Please select an email."); return; }

            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Kürzer fassen";
            ResetMode();
            // The mail is cleared and the shortening prompt below asks for at most 8 to 10 lines
            // of output.
            lblStatus.Text = L("KI fasst zusammen...", "AI summarizing...");
            txtResult.Text = "";

            // Instruction first, then a blank line and the cleaned body. There is no "Original:"
            // heading as in the tone prompt.
            string prompt = $@"{L(
"Fasse diese E-Mail deutlich kürzer zusammen — maximal 8-10 Zeilen, nur die wichtigsten Punkte. Behalte den höflichen Ton. Deutsch. Nur den kürzeren Text ausgeben.",
"Summarize this email much more concisely — maximum 8-10 lines, only the most important points. Keep a polite tone. Output only the shorter text.")}

{CleanMailBody(mail)}";

            bool success = await CallClaudeStreaming(prompt);
            if (success)
            {
                lblStatus.Text = L("Fertig. Kürzer gefasst. Prüfe und kopiere.", "Done. Shorter version created. Review and copy.");
            }
            else lblStatus.Text = L("Fehler.", "Error.");
        }

        // Zusammenfassen
        private async void BtnSummarize_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte Mail auswählen.", "Please select an email."); return; }

            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Zusammenfassen";
            // Antwort-Modus neu initialisieren
            ResetMode();
            lblStatus.Text = L("KI zusammenfassen...", "AI summarizing...");
            txtResult.Text = "";

            // Limits the result to 8 sentences, whereas the shorten action limits by lines.
            string prompt = $@"{L(
"Fasse diese E-Mail in maximal 8 Sätzen zusammen. Behalte den höflichen, verbindlichen Ton. Deutsch. Nur die Zusammenfassung ausgeben.",
"Summarize this email in a maximum of 8 sentences. Keep a polite, binding tone. Output only the summary.")}

{CleanMailBody(mail)}";

            // Same streaming path as the other text actions. Failure only changes the status text.
            bool success = await CallClaudeStreaming(prompt);
            if (success)
            {
                lblStatus.Text = L("Fertig. Zusammenfassung kopierbar.", "Done. Summary ready to copy.");
            }
            else lblStatus.Text = L("Fehler.", "Error.");
        }

        // Thread zusammenfassen
        private async void BtnThreadSummarize_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            MailItem mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte zuerst eine Mail auswählen.", "Please select an email first."); return; }

            // 1. GetConversation
            lblStatus.Text = L("Lade Thread...", "Loading thread...");
            // A null conversation ends the handler with a status message before any table is read.
            Conversation conversation = mail.GetConversation();
            if (conversation == null) { lblStatus.Text = L("Kein-Thread.", "No conversation."); return; }

            // 2. Alle Mails der Konversation holen
            Table table = conversation.GetTable();
            List<Dictionary<string, string>> threadMails = new List<Dictionary<string, string>>();
            while (!table.EndOfTable)
            {
                Row row = table.GetNextRow();
                // Items that are not mails, such as other item types in the conversation, become
                // null through the as-cast and are skipped.
                MailItem item = mail.Session.GetItemFromID(
                    row[PR_ENTRY_ID] as string, Type.Missing) as MailItem;
                if (item != null)
                {
                    // Each mail is stored as strings. The date uses the fixed "yyyy-MM-dd HH:mm"
                    // format, which the sort below parses back.
                    threadMails.Add(new Dictionary<string, string>
                    {
                        { "date",    item.ReceivedTime.ToString("yyyy-MM-dd HH:mm") },
                        { "from",    item.SenderName + " <" + item.SenderEmailAddress + ">" },
                        { "subject", item.Subject },
                        { "body",    CleanMailBody(item) }
                    });
                }
            }

            // 3. Nach Datum ordnen
            threadMails.Sort((a, b) => DateTime.Parse(a["date"]).CompareTo(DateTime.Parse(b["date"])));

            // 4. Prompt aufbauen
            lblStatus.Text = L("KI analysiert Thread...", "AI analyzing thread...");
            txtResult.Text = "";

            StringBuilder sb = new StringBuilder();
            // Each mail becomes one block: "[date] sender <address>:" followed directly by its
            // cleaned body and a closing "---" separator.
            foreach (Dictionary<string, string> m in threadMails)
                sb.AppendLine("[" + m["date"] + "] " + m["from"] + ":" + m["body"] + "---");

            // The thread text is passed as the format argument, not as part of the format string.
            // Braces inside mail bodies are therefore not treated as placeholders.
            string prompt = string.Format(L(
@"Lies den folgenden E-Mail-Thread und antworte auf Deutsch nach dieser Struktur:

### Kurzfassung des Threads
(4-6 Sätze: Worum geht es, wie ist der Verlauf?)

### Offene Entscheidungen
(Welche Punkte müssen noch geklärt/entschieden werden?)

### To-Do an mich
(Was soll ich ganz konkret tun? Wenn nichts offen ist: 'Keine To-Dos.')

REGELN:
- NUR diese drei Abschnitte, keine Nachfragen.
- Wenn eine Information fehlt: 'Nicht genannt'.

---
Thread:
{0}", @"Read the following email thread and respond in English using this structure:

### Short summary of the thread
(4-6 sentences: what it's about, what's the progress?)

### Open decisions
(What points still need to be clarified/decided?)

### To-Do for me
(What should I concretely do? If nothing's open: 'No to-dos.')

RULES:
- ONLY these three sections, no questions.
- If something's missing: 'Not mentioned'.

---
Thread:
{0}"), sb);

            // The account and feature are set only after the thread has been loaded. An early
            // return above leaves the previous values in place.
            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Thread zusammenfassen";
            ResetMode();
            // Streaming starten
            bool success = await CallClaudeStreaming(prompt);

            if (success)
                lblStatus.Text = L("Fertig. Thread-Zusammenfassung erstellt.", "Done. Thread summary created.");
            else
                lblStatus.Text = L("Fehler bei der Thread-Analyse.", "Thread analysis error.");

        }

        // Anhang-Auswahl
        private Attachment ShowAttachmentDialog(Attachments attachments)
        {
            // Remains null when the dialog is cancelled or closed, and the caller receives null in
            // that case.
            Attachment result = null;
            using (Form form = new Form())
            {
                form.Text = L("Anhang auswählen", "Select Attachment");
                form.BackColor = Color.White; // Weiß statt grau
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // With AutoSize GrowAndShrink and no automatic scaling, the form sizes itself to
                // the stacked rows plus its 12/10 px padding.
                form.AutoScaleMode = AutoScaleMode.None;
                form.Padding = new Padding(12, 10, 12, 10);

                var panel = DialogStapel();
                var titel = DialogText(L("Welchen Anhang möchtest du lesen?", "Which attachment would you like to read?"), fett: true, maxBreite: 0);
                titel.ForeColor = Color.FromArgb(30, 30, 80);
                panel.Controls.Add(titel);

                // The Outlook Attachments collection is 1-based, so the loop runs from 1 to Count.
                // An empty collection shows only the title and Cancel.
                for (int i = 1; i <= attachments.Count; i++)
                {
                    // The closure needs a per-iteration copy of the index. The shared loop
                    // variable would end at Count + 1.
                    int idx = i; // Capture für Closure
                    Attachment att = attachments[i];
                    // Upper-cased extension without the dot: "report.pdf" gives "PDF". A name with
                    // no extension, or a null name, gives an empty badge.
                    string ext = Path.GetExtension(att.FileName ?? "").ToUpper().TrimStart('.');

                    var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 6) };
                    var badge = new Label
                    {
                        Text = ext,
                        AutoSize = true,
                        MinimumSize = new Size(40, 0),
                        TextAlign = ContentAlignment.MiddleCenter,
                        Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                        ForeColor = Color.White,
                        BackColor = ext == "PDF" ? Color.FromArgb(180, 40, 40)
                                  : (ext == "DOCX" || ext == "DOC") ? Color.FromArgb(0, 90, 160)
                                  : Color.FromArgb(80, 80, 80),
                        Padding = new Padding(4, 4, 4, 4),
                        Margin = new Padding(0, 4, 8, 0)
                    };
                    // The closure looks the attachment up again by its 1-based index and stores it
                    // in result before closing with OK.
                    EventHandler click = (s2, ev2) => { result = attachments[idx]; form.DialogResult = DialogResult.OK; form.Close(); };
                    var zeile = DialogAuswahlZeile(att.FileName ?? "", 420, Color.FromArgb(230, 240, 252), Color.FromArgb(110, 160, 210), click);
                    // The row's spacing comes from the outer FlowLayoutPanel's bottom margin of 6,
                    // so the selection row itself gets none.
                    zeile.Margin = new Padding(0);

                    row.Controls.Add(badge);
                    row.Controls.Add(zeile);
                    panel.Controls.Add(row);
                }

                var cancelButton = DialogKnopf(L("Abbrechen", "Cancel"));
                cancelButton.DialogResult = DialogResult.Cancel;
                panel.Controls.Add(DialogKnopfzeile(cancelButton));

                form.Controls.Add(panel);
                form.CancelButton = cancelButton;
                form.MaximumSize = new Size(Screen.PrimaryScreen.WorkingArea.Width - 60, Screen.PrimaryScreen.WorkingArea.Height - 80);
                form.AutoScroll = true;
                DialogAnzeigen(form);
            }
            return result;
        }

        // Word-Inhalt extrahieren (.docx ist ein ZIP)
        private string ExtractWordText(string filePath)
        {
            // Any failure returns "", such as a missing file, a file that is not a ZIP, or a read
            // error. This is the same result as a package without a document body, so callers
            // cannot tell the cases apart.
            try
            {
                // word/document.xml aus dem ZIP extrahieren
                using (var fs = File.OpenRead(filePath))
                using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read))
                {
                    // Only the main body part is read. Text held in other parts of the package is
                    // not included.
                    var entry = zip.GetEntry("word/document.xml");
                    if (entry == null) return "";
                    using (var stream = entry.Open())
                    using (var reader = new StreamReader(stream))
                    {
                        string xml = reader.ReadToEnd();
                        // XML-Tags entfernen, nur Text behalten
                        string text = Regex.Replace(xml, "<[^>]+>", " ");
                        return Regex.Replace(text, @"\s{2,}", " ").Trim();
                    }
                }
            }
            catch { return ""; }
        }

        // Termin erstellen: KI extrahiert Termindaten, wir öffnen einen Termin-Entwurf
        private async void BtnCreateAppointment_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            var mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte zuerst eine Mail auswählen.", "Please select an email first."); return; }

            // Unlike the text actions, this handler neither calls ResetMode nor clears txtResult.
            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Termin erstellen";

            lblStatus.Text = L("KI extrahiert Termindaten...", "AI extracting appointment data...");

            // The doubled braces are literal braces in the interpolated string, so the model
            // receives a JSON template. The sender's address is pre-filled as the first attendee.
            string prompt = $@"{L(
"Analysiere die folgende E-Mail auf deutsche/englische Datumsangaben und Terminvorschläge. Antworte NUR als JSON:",
"Analyze the following email for German/English date references and appointment proposals. Respond ONLY as JSON:")}
{{
  ""has_appointment"": true/false,
  ""subject"": ""{L("Betreff des Termins","Subject of appointment")}"",
  ""start_date"": ""YYYY-MM-DD"",
  ""start_time"": ""HH:MM"",
  ""end_time"": ""HH:MM"",
  ""location"": ""{L("Ort (leer falls keiner erwähnt)","Location (empty if none mentioned)")}"",
  ""body"": ""{L("Termininhalt/Agenda","Appointment content/agenda")}"",
  ""attendees"": [""{mail.SenderEmailAddress}""]
}}
{L("Bei relativen Angaben (nächster/kommender Dienstag, übermorgen, in 2 Wochen) heutiges Datum als Basis nutzen. Bei kollegialer/persönlicher Einladung mit Personen die als Empfänger genannt sind, diese als attendees übernehmen.","For relative dates (next Tuesday, the day after tomorrow, in 2 weeks) use today's date as base. For colleague/personal invitation with named recipients, include them as attendees.")}";

            // This uses the non-streaming call, which returns the whole answer at once. An empty
            // or null answer ends with an error status.
            string raw = await CallClaudeAsync(prompt);
            if (string.IsNullOrEmpty(raw)) { lblStatus.Text = L("Fehler.", "Error."); return; }

            // Removes Markdown fences at the start or end of any line, then keeps only the span
            // from the first '{' to the last '}'. For example, "```json\n{...}\n```" reduces to
            // "{...}".
            string cleaned = Regex.Replace(raw.Trim(), @"^```(?:json)?", "", RegexOptions.Multiline);
            cleaned = Regex.Replace(cleaned, @"```$", "", RegexOptions.Multiline).Trim();
            int s = cleaned.IndexOf('{'), en = cleaned.LastIndexOf('}');
            // With no brace pair there is nothing to parse. This is treated like a missing
            // appointment, and the user is offered a plain reply.
            if (s < 0 || en <= s)
            {
                // Fallback: kein Termin erkennbar, Nutzer fragen ob normaler Reply
                var antworten = MessageBox.Show(
                    L("Kein Termin in der E-Mail erkannt.", "No appointment found in the email.") + "\n\n" + L("Möchtest du trotzdem einen normalen Reply im Entwurf öffnen?", "Do you want to open a normal reply draft anyway?"),
                    L("Kein Termin erkannt", "No appointment detected"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (antworten == DialogResult.Yes)
                {
                    try
                    {
                        // Reply goes to the sender only, unlike the quick-reply dialog, which uses
                        // ReplyAll.
                        MailItem reply = mail.Reply();
                        reply.Display(Type.Missing);
                        lblStatus.Text = L("Normaler Reply-Entwurf offen. KI-Vorschlag im Ausgangsfenster.", "Normal reply draft open. AI suggestion in the left window.");
                    }
                    catch (System.Exception exReply) { lblStatus.Text = string.Format(L("Reply konnte nicht geöffnet werden: {0}", "Could not open reply: {0}"), exReply.Message); }
                }
                return;
            }

            try
            {
                // The extracted span may still fail to parse. Any exception lands in the outer
                // catch and is shown in the status line.
                JObject appt = JsonConvert.DeserializeObject<JObject>(cleaned.Substring(s, en - s + 1));
                // Prüfung ob Termin erkannt wurde
                bool hasAppt = appt["has_appointment"]?.Value<bool>() ?? true;
                // A missing or empty start_date means there is no usable date, even when
                // has_appointment is true.
                if (!hasAppt || string.IsNullOrWhiteSpace((string)appt["start_date"]))
                {
                    var antworten = MessageBox.Show(
                        L("Kein konkreter Termin erkannt.", "No specific appointment detected.") + "\n\n" + L("Möchtest du trotzdem einen normalen E-Mail-Reply im Entwurf öffnen?", "Do you want to open a normal email reply draft anyway?"),
                        L("Kein Termin erkannt", "No appointment detected"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (antworten == DialogResult.Yes)
                    {
                        try
                        {
                            MailItem reply = mail.Reply();
                            reply.Display(Type.Missing);
                            lblStatus.Text = L("Normaler Reply-Entwurf offen. KI-Vorschlag im Ausgangsfenster.", "Normal reply draft open. AI suggestion in the left window.");
                        }
                        catch (System.Exception exReply) { lblStatus.Text = string.Format(L("Reply konnte nicht geöffnet werden: {0}", "Could not open reply: {0}"), exReply.Message); }
                    }
                    return;
                }

                // The sender is passed separately so the dialog can make sure they appear in the
                // attendee list. The source mail is passed on for the footer.
                ShowAppointmentDialog(appt, mail.SenderEmailAddress, mail);
            }
            catch (System.Exception ex) { lblStatus.Text = string.Format(L("Fehler: {0}", "Error: {0}"), ex.Message); }
        }

        /// <summary>
        /// Zeigt einen Dialog zum Anpassen und Erstellen eines Termins.
        /// </summary>
        private void ShowAppointmentDialog(JObject appt, string senderEmail, MailItem sourceMail = null)
        {
            using (Form form = new Form())
            {
                form.Text = L("Termin erstellen", "Create Appointment");
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.AutoScaleMode = AutoScaleMode.Dpi;

                // y is the running top coordinate. Rows advance 36 px, the description 122,
                // attendees 46 and the buttons 36: 16, 52, 88, 124, 160, 282, 328, ending at 364
                // and a client height of 384.
                int y = 16;
                // Subject
                form.Controls.Add(new Label { Text = L("Betreff:", "Subject:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                TextBox tbSubject = new TextBox { Left = 160, Top = y, Width = 510, Height = 24, Font = new Font("Segoe UI", 9f), Text = appt["subject"]?.ToString() ?? "" };
                form.Controls.Add(tbSubject);
                y += 36;

                // Date
                form.Controls.Add(new Label { Text = L("Datum:", "Date:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                DateTimePicker dtpDate = new DateTimePicker { Left = 160, Top = y, Width = 160, Format = DateTimePickerFormat.Short };
                // A missing or unparseable start_date leaves the picker at its default value, the
                // current date.
                if (DateTime.TryParse(appt["start_date"]?.ToString(), out DateTime parsedDate)) dtpDate.Value = parsedDate;
                form.Controls.Add(dtpDate);
                y += 36;

                // Time
                form.Controls.Add(new Label { Text = L("Beginn:", "Start:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                // The defaults apply only when the key is absent. A present but empty value leaves
                // the box empty, and the start time is then not set at creation.
                TextBox tbStart = new TextBox { Left = 160, Top = y, Width = 80, Height = 24, Font = new Font("Segoe UI", 9f), Text = appt["start_time"]?.ToString() ?? "09:00" };
                form.Controls.Add(tbStart);
                form.Controls.Add(new Label { Text = L("Ende:", "End:"), Left = 260, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                TextBox tbEnd = new TextBox { Left = 320, Top = y, Width = 80, Height = 24, Font = new Font("Segoe UI", 9f), Text = appt["end_time"]?.ToString() ?? "10:00" };
                form.Controls.Add(tbEnd);
                y += 36;

                // Location
                form.Controls.Add(new Label { Text = L("Ort:", "Location:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                TextBox tbLocation = new TextBox { Left = 160, Top = y, Width = 510, Height = 24, Font = new Font("Segoe UI", 9f), Text = appt["location"]?.ToString() ?? "" };
                form.Controls.Add(tbLocation);
                y += 36;

                // Mail body / description
                form.Controls.Add(new Label { Text = L("Beschreibung:", "Description:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                TextBox tbBody = new TextBox { Left = 160, Top = y, Width = 510, Height = 110, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9f), Text = appt["body"]?.ToString() ?? "" };
                form.Controls.Add(tbBody);
                y += 122;

                // Attendees
                form.Controls.Add(new Label { Text = L("Teilnehmer:", "Attendees:"), Left = 12, Top = y + 3, AutoSize = true, Font = new Font("Segoe UI", 9f) });
                // The sender is put first unless already listed, compared case-insensitively. For
                // ["a@x", "B@y"], a sender "b@y" leaves the list unchanged, while a sender "c@z"
                // gives "c@z; a@x; B@y".
                List<string> attendeesList = appt["attendees"]?.ToObject<List<string>>() ?? new List<string>();
                if (!string.IsNullOrEmpty(senderEmail) && !attendeesList.Any(a => a.Equals(senderEmail, StringComparison.OrdinalIgnoreCase)))
                    attendeesList.Insert(0, senderEmail);
                TextBox tbAttendees = new TextBox { Left = 160, Top = y, Width = 510, Height = 24, Font = new Font("Segoe UI", 9f), Text = string.Join("; ", attendeesList) };
                form.Controls.Add(tbAttendees);
                y += 46;

                // Create + Cancel
                Button btnCreate = new Button { Text = L("⊞  Termin erstellen", "⊞  Create Appointment"), Left = 210, Top = y, Width = 200, Height = 36,
                    BackColor = Color.FromArgb(0, 70, 127), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f), DialogResult = DialogResult.OK };
                Button btnCancel = new Button { Text = L("Abbrechen", "Cancel"), Left = 430, Top = y, Width = 130, Height = 36, DialogResult = DialogResult.Cancel };
                // Styles only the Cancel button. The Create button keeps its own flat blue look.
                StyleFlatButton(btnCancel, Color.FromArgb(235, 235, 235), Color.FromArgb(30, 30, 30));
                form.Controls.Add(btnCreate);
                form.Controls.Add(btnCancel);

                y += 36;
                form.ClientSize = new Size(700, y + 20);
                // Maps the dialog's accept and cancel keys to the two buttons.
                form.AcceptButton = btnCreate;
                form.CancelButton = btnCancel;

                // Any result other than OK returns without creating anything, and the using block
                // disposes the form with all its controls.
                if (DialogAnzeigen(form) != DialogResult.OK) return;

                // Erstellen
                try
                {
                    // A new empty appointment is created from the add-in's application object.
                    // Only the edited dialog values are copied into it.
                    AppointmentItem appointment = (AppointmentItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olAppointmentItem);
                    appointment.Subject = tbSubject.Text;
                    appointment.Location = tbLocation.Text;
                    appointment.Body = WithFooter(tbBody.Text, isAppointment: true, sourceMail: sourceMail);

                    // The picker's date part plus the parsed time: "14:30" adds 14 h 30 min. Text
                    // that does not parse leaves Start or End at the item's own value.
                    DateTime date = dtpDate.Value.Date;
                    if (TimeSpan.TryParse(tbStart.Text, out TimeSpan tStart)) appointment.Start = date + tStart;
                    if (TimeSpan.TryParse(tbEnd.Text, out TimeSpan tEnd)) appointment.End = date + tEnd;

                    // Attendees may be separated by ';' or ','. Blank pieces are dropped, and each
                    // trimmed entry is added as a recipient before ResolveAll, whose result is not
                    // checked.
                    foreach (string att in tbAttendees.Text.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string r = att.Trim();
                        if (!string.IsNullOrEmpty(r)) appointment.Recipients.Add(r);
                    }
                    appointment.Recipients.ResolveAll();

                    // The appointment is only displayed, not saved or sent, so the user finishes
                    // it in the Outlook window.
                    appointment.Display(Type.Missing);
                }
                catch (System.Exception ex) { MessageBox.Show(L("Fehler beim Erstellen: ", "Error creating: ") + ex.Message); }
            }
        }

        // ===== Rechnungs-PDF-Datum-Extraktion =====
        // Extrahiert ein aussagekräftiges Rechnungsdatum aus dem Text eines Rechnungs-PDFs.
        // Datum mit Label-Nähe (z. B. "Rechnungsdatum") wird bevorzugt, ansonsten das erste
        // plausible Datum. Gibt null zurück, wenn kein Datum erkennbar ist.
        private DateTime? TryExtractInvoiceDateFromPdf(string pdfPath)
        {
            try
            {
                // PdfPig opens the file. Any exception here or during text and date processing
                // returns null.
                using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(pdfPath))
                {
                    // Text der ersten ein bis zwei Seiten zusammenfuehren (reicht fuer Rechnungsdatum)
                    var sb = new System.Text.StringBuilder();
                    // At most the first two pages are read. Words are joined with spaces, so all
                    // indices below refer to positions in this combined text.
                    int pages = Math.Min(2, document.NumberOfPages);
                    for (int i = 1; i <= pages; i++)
                    {
                        var page = document.GetPage(i);
                        sb.Append(string.Join(" ", page.GetWords().Select(w => w.Text))).Append(' ');
                    }
                    string text = sb.ToString();

                    // Kandidaten: sowohl numerische Datumsangaben (dd.mm.yyyy, dd.mm.yy) als auch deutsche
                    // ausgeschriebene Monate (12. März 2025).
                    var candidates = new List<(int index, int length, DateTime date)>();
                    // Numeric dates are read day first, with '.' or '/' as separators. For
                    // example, "12.03.25" gives day 12, month 3 and year 25, which becomes 2025. A
                    // slash date like 03/04/2024 is read as 3 April.
                    foreach (Match mm in Regex.Matches(text, @"\b(\d{1,2})[.\/](\d{1,2})[.\/](\d{2,4})\b"))
                    {
                        if (int.TryParse(mm.Groups[1].Value, out int d) && int.TryParse(mm.Groups[2].Value, out int mo) && int.TryParse(mm.Groups[3].Value, out int y))
                        {
                            if (y < 100) y += 2000;
                            // Impossible combinations such as 31.02.2024, or month 15 from a
                            // month-first date, throw in the DateTime constructor and are skipped.
                            try { candidates.Add((mm.Index, mm.Length, new DateTime(y, mo, d))); }
                            catch { /* unplausible Wertekombination, ignorieren */ }
                        }
                    }
                    // Written German dates such as "12. März 2025". The matched month name is
                    // turned into a number through GermanMonthMap.
                    foreach (Match mm in Regex.Matches(text, @"\b(\d{1,2})\.\s*(Januar|Februar|März|Maerz|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember)\s+(\d{4})\b", RegexOptions.IgnoreCase))
                    {
                        if (int.TryParse(mm.Groups[1].Value, out int d2) && int.TryParse(mm.Groups[3].Value, out int y2) && GermanMonthMap.TryGetValue(mm.Groups[2].Value, out int mo2))
                        {
                            try { candidates.Add((mm.Index, mm.Length, new DateTime(y2, mo2, d2))); }
                            catch { /* unplausible Wertekombination, ignorieren */ }
                        }
                    }

                    // Jahr muss plausibel sein (>= 2000) und nicht in der Zukunft liegen
                    candidates = candidates.Where(c => c.date.Year >= 2000 && c.date <= DateTime.Now.AddDays(2)).OrderBy(c => c.index).ToList();
                    if (candidates.Count == 0) return null;

                    // Datumsangaben im vorderen Teil des Dokuments bevorzugen
                    List<(int index, int length, DateTime date)> earlyCandidates = candidates.Where(c => c.index < text.Length * 0.7).ToList();
                    var search = earlyCandidates.Count > 0 ? earlyCandidates : candidates;

                    // Rechnungsdatum-Label-Nähe: Datum höchstens 40 Zeichen vom Label entfernt
                    var labelPattern = new Regex(
                        @"(Rechnungsdatum|Rechnungs-Datum|Invoice\s*Date|Belegdatum|Datum)",
                        RegexOptions.IgnoreCase);
                    var labels = labelPattern.Matches(text).Cast<Match>().ToList();
                    var nearLabel = search
                        .Select(c => (date: c.date, dist: labels.Count > 0 ? labels.Min(lm => Math.Abs(lm.Index - c.index)) : int.MaxValue))
                        .Where(c => c.dist <= 40)
                        .OrderBy(c => c.dist)
                        .ToList();
                    // OrderBy is stable, so among equal distances the date appearing first wins.
                    if (nearLabel.Count > 0) return nearLabel[0].date;

                    // Fallback: erstes plausibles Datum
                    return search[0].date;
                }
            }
            catch { return null; }
        }

        // Rechnungs-PDFs aus Mails extrahieren und mit Rechnungsdatum im Dateinamen ablegen.
        // Anhänge ohne "Rechnung"/"Invoice" im Dateinamen werden ebenfalls geprüft.
        private async void BtnExtractInvoices_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            MailItem mail = GetCurrentMail();
            if (mail == null)
            { lblStatus.Text = L("Bitte zuerst eine Mail auswählen.", "Please select an email first."); return; }

            _currentActionAccount = GetAccountForMail(mail);
            _currentFeature = "Rechnung extrahieren";
            lblStatus.Text = L("Prüfe Anhänge...", "Checking attachments...");

            // Outlook attachments are indexed from 1 to Count.
            int count = mail.Attachments.Count;
            var kandidaten = new List<int>();
            var inhaltKandidaten = new List<int>();

            for (int i = 1; i <= count; i++)
            {
                Attachment att = mail.Attachments[i];
                string dateiname = (att.FileName ?? "").ToLower();
                // Only PDF and common image extensions are considered, matched on the lower-cased
                // file name.
                if (!(dateiname.EndsWith(".pdf") || dateiname.EndsWith(".png") || dateiname.EndsWith(".jpg") || dateiname.EndsWith(".jpeg") || dateiname.EndsWith(".tif") || dateiname.EndsWith(".tiff"))) continue;

                // Attachments named like an invoice are queued first and all others after them.
                // Membership in inhaltKandidaten later also decides the target folder.
                if (dateiname.Contains("rechnung") || dateiname.Contains("invoice")) kandidaten.Add(i);
                else inhaltKandidaten.Add(i); // z. B. "MB-13350.pdf" kann ebenfalls eine Rechnung sein
            }
            // Dateinamen-Heuristik nicht konklusiv? → dennoch Inhalt durchsehen
            kandidaten.AddRange(inhaltKandidaten);

            // This is zero only when no attachment has one of the accepted extensions.
            if (kandidaten.Count <= 0)
            { lblStatus.Text = L("Kein Rechnungs-PDF im Mail erkannt.", "No invoice PDF detected in mail."); return; }

            lblStatus.Text = string.Format(L("Extrahiere {0} Rechnungsdatum...", "Extracting {0} invoice date..."), kandidaten.Count);

            int gespeichert = 0;

            for (int k = 0; k < kandidaten.Count; k++)
            {
                int i = kandidaten[k];
                Attachment att = mail.Attachments[i];
                string originalDateiname = att.FileName;
                // Only the file-name part of the attachment name is used, so the temp file lands
                // directly in the temp folder.
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(originalDateiname));
                try 
                {
                    att.SaveAsFile(tmpPath);
                    // Files PdfPig cannot read, including images, give null and fall back to a
                    // mail date.
                    DateTime? extrahiertesDatum = TryExtractInvoiceDateFromPdf(tmpPath);
                    // Falls back to the mail's received time, or to now when that is
                    // DateTime.MinValue. The new name is "<yyyy-MM-dd> " plus the original name,
                    // so "MB-13350.pdf" becomes "<date> MB-13350.pdf".
                    DateTime datum = extrahiertesDatum ?? (mail.ReceivedTime != DateTime.MinValue ? mail.ReceivedTime : DateTime.Now);
                    string dateiname = datum.ToString("yyyy-MM-dd") + " " + System.IO.Path.GetFileNameWithoutExtension(originalDateiname) + System.IO.Path.GetExtension(originalDateiname);
                    
                    Folder ablageOrdner;
                    // Invoice-named attachments are filed in the default Inbox. Other attachments
                    // go to the folder holding the source mail. A Parent that is not a Folder
                    // gives null and fails on Items.Add, which the per-attachment catch handles.
                    if (!inhaltKandidaten.Contains(i))
                        ablageOrdner = (Folder)mail.Application.GetNamespace("MAPI")
                            .GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                    else
                        ablageOrdner = mail.Parent as Folder;
                    // A new mail item is created and saved in the chosen folder as a stored item.
                    // It is not sent.
                    MailItem newMail = (MailItem)ablageOrdner.Items.Add(OlItemType.olMailItem);
                    newMail.Subject = L("Rechnung/Beleg ", "Invoice/Document ") + dateiname;
                    string tmpDateiname = System.IO.Path.Combine(System.IO.Path.GetTempPath(), dateiname);
                    // The renamed copy is what gets attached, so the stored attachment carries the
                    // date-prefixed name. An existing file of that name is overwritten.
                    File.Copy(tmpPath, tmpDateiname, true);
                    newMail.Attachments.Add(tmpDateiname);
                    newMail.Save();
                    gespeichert += 1;
                    // Both temp files are deleted only after a successful save. An exception skips
                    // these two lines.
                    File.Delete(tmpDateiname);
                    File.Delete(tmpPath);
                }
                catch (System.Exception exFile) { txtResult.AppendText(string.Format(L("Fehler bei {0}: {1}\n", "Error with {0}: {1}\n"), originalDateiname, exFile.Message)); }
            }

            // Reports saved files against all candidates. Failed attachments are listed
            // individually in txtResult.
            lblStatus.Text = string.Format(L("{0} von {1} Rechnungen mit korrigierten Datum gespeichert.", "{0} of {1} invoices saved with corrected date."), gespeichert, kandidaten.Count);
        }

        /// <summary>
        /// Starts an HTML translation of the selected mail into the language chosen in cmbLanguage.
        /// </summary>
        private async void BtnTranslate_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            // "Deutsch" is used when no language is selected.
            string zielsprache = cmbLanguage.SelectedItem?.ToString() ?? "Deutsch";
            MailItem mail = GetCurrentMail();
            if (mail == null) { lblStatus.Text = L("Bitte Mail auswählen.", "Please select an email."); return; }

            _currentActionAccount = GetAccountForMail(mail);
            ResetMode();
            // The source mail and the translation flag are stored in shared fields before the
            // translation call.
            _originalMailForTranslation = mail;
            _translationMode = true;
            _currentFeature = $"Mail übersetzen: {zielsprache} (HTML)";

            await TranslateMailAsync(mail, zielsprache);
        }

        /// <summary>
        /// Übersetzt den HTML-Körper einer Mail und öffnet das Ergebnis als Kopie.
        /// </summary>
        private async Task TranslateHtmlIntoCopyAsync(MailItem mail, string zielsprache)
        {
            lblStatus.Text = string.Format(L("HTML-Mail nach {0} übersetzen...", "Translating HTML email to {0}..."), zielsprache);
            txtResult.Text = "";

            // The subject is kept so the copy can be titled "Translation:" plus the original
            // subject.
            string orig_subject = mail.Subject;

            try
            {
                // The instruction is always German with the target language inserted. The raw
                // HTMLBody follows after a blank line, so the answer is expected to be HTML.
                string instruktion = $"Übersetze den folgenden HTML-Körper einer E-Mail nach {zielsprache}. " +
                    "Behalte alle HTML-Tags, Listenstruktur, Tabulatoren und Formatierung unverändert — nur der Text innerhalb der Tags wird übersetzt. " +
                    "KEINE Markdown-Codeblöcke (```) verwenden. " +
                    "Kein Text außerhalb der Tags. Kein Metatext.";

                // Uses the non-streaming call because the whole HTML is needed before it can be
                // placed into a mail.
                string translatedBody = await CallClaudeAsync(instruktion + "\n\n" + mail.HTMLBody);
                if (!string.IsNullOrEmpty(translatedBody))
                {
                    // The original mail is left untouched. A copy receives the new subject and the
                    // translated HTML with the footer, and is then displayed.
                    MailItem finalMail = (MailItem)mail.Copy();
                    finalMail.Subject = L("Übersetzung: ", "Translation: ") + orig_subject;
                    finalMail.HTMLBody = WithFooter(translatedBody, isAppointment: true, sourceMail: mail);
                    finalMail.Display(Type.Missing);
                    lblStatus.Text = string.Format(L("HTML-Übersetzung nach {0} fertig.", "HTML translation to {0} done."), zielsprache);
                    // txtResult shows the returned HTML as raw text, including its tags.
                    txtResult.Text = translatedBody;
                }
                else
                {
                    // An empty answer creates no copy and only sets the failure status.
                    lblStatus.Text = L("HTML-Übersetzung fehlgeschlagen.", "HTML translation failed.");
                }
            }
            catch (System.Exception ex)
            {
                lblStatus.Text = string.Format(L("HTML-Übersetzung fehlgeschlagen: {0}", "HTML translation failed: {0}"), ex.Message);
            }
        }

        // Erkennt welchen Routing-Pfad der Relay fuer die gelieferte Antwort verwendet hat
        // (Header X-Routing).
        private static string GetRoutingLabel(System.Net.Http.HttpResponseMessage response)
        {
            // Only the response headers are searched, not the content headers.
            IEnumerable<string> values;
            // If the header is missing, an empty label is returned.
            if (!response.Headers.TryGetValues("X-Routing", out values)) return "";
            // Only the first header value is mapped. Unknown values, or a null first value, fall
            // through to the empty default.
            string raw = values.FirstOrDefault();
            switch (raw)
            {
                case "eu-bedrock": return "AWS/Frankfurt";
                case "anthropic-direct": return "Anthropic (USA)";
                default: return "";
            }
        }
    }
}
