/*
 * Two toolbar actions for the task pane. The invite action sends the current mail to the Claude
 * API with its received date and today's date, then parses the JSON reply and passes it to
 * ZeigeTermin. The invoice action shows a dialog for account and time range. It then scans inbox
 * items whose subject contains an active keyword and saves their PDF attachments into monthly
 * subfolders of the export path, renaming them by a date read from the PDF. Both actions disable
 * the buttons while they run, report through lblStatus and txtResult, and re-enable the buttons in
 * a finally block.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Application = Microsoft.Office.Interop.Outlook.Application;
using NameSpace = Microsoft.Office.Interop.Outlook.NameSpace;
using Action = System.Action;
using Exception = System.Exception;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Build-Angabe hinter Fehlermeldungen, für Rückfragen beim Support.
        private static readonly string _buildHint = " (" + BuildVersion + ")";

        /// <summary>
        /// Puts the message in the result box and sets the status line to the localized error word;
        /// the invite handler reaches it through Invoke.
        /// </summary>
        private void ShowErrorResult(string text)
        {
            txtResult.Text = text;
            lblStatus.Text = L("Fehler.", "Error.");
        }

        /// <summary>
        /// Used when the model's reply, after fence stripping, is not valid JSON; the subject is
        /// quoted in the message and ParseFehler is then called.
        /// </summary>
        private void ShowApptError(MailItem mail)
        {
            txtResult.Text = L("In der Mail „" + mail.Subject + "\" wurden keine Termindaten erkannt.", "No appointment data was recognized in the email \"" + mail.Subject + "\".");
            ParseFehler();
        }

        /// <summary>
        /// Runs from the invite handler's finally on every path after the buttons were disabled; a
        /// null subject becomes an empty label.
        /// </summary>
        private void RestoreNormalView(MailItem mail)
        {
            SetButtonsEnabled(true);
            UpdateSubjectLabel(mail.Subject ?? "");
        }

        /// <summary>
        /// Async void event handler, so every failure after the initial checks is caught inside and
        /// routed to the result box instead of escaping.
        /// </summary>
        private async void btnInvite_Click(object sender, EventArgs e)
        {
            // These early returns happen before the buttons are disabled and before the try, so no
            // RestoreNormalView is needed for them.
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail(); if (mail == null) return;
            _currentActionAccount = GetAccountForMail(mail);
            ResetMode();
            // Buttons stay disabled until RestoreNormalView runs in the finally block, including
            // after an API error or a parse failure.
            SetButtonsEnabled(false);
            lblStatus.Text = L("⊞ Analysiere Termin...", "⊞ Analyzing appointment...");
            txtResult.Text = "";
            _currentFeature = "Meeting-Einladung erstellen";
            try
            {
                string body = "";
                // Prefers the HTML body converted to plain text. An empty HTML body falls back to
                // Body, and any exception from reading HTMLBody also falls back to Body.
                try { var html = mail.HTMLBody ?? ""; body = string.IsNullOrEmpty(html) ? mail.Body ?? "" : HtmlToPlainText(html); }
                catch { body = mail.Body ?? ""; }

                // Weekday names in the prompt follow the UI language, so the model sees e.g.
                // "(Monday)" or "(Montag)" after the yyyy-MM-dd date.
                var inviteCulture = new System.Globalization.CultureInfo(ThisAddIn.UiLanguage == "en" ? "en-US" : "de-DE");

                string receivedDateString;
                try
                {
                    // ReceivedTime can throw for items without a received time; the current time
                    // then stands in as the anchor date.
                    var received = mail.ReceivedTime;
                    receivedDateString = $"{received.ToString("yyyy-MM-dd", inviteCulture)} ({received.ToString("dddd", inviteCulture)})";
                }
                catch
                {
                    var now = DateTime.Now;
                    receivedDateString = $"{now.ToString("yyyy-MM-dd", inviteCulture)} ({now.ToString("dddd", inviteCulture)})";
                }

                // Both anchors are sent so the model can tell the received date, which governs
                // relative expressions, from the current date.
                string todayDateString   = $"{DateTime.Now.ToString("yyyy-MM-dd", inviteCulture)} ({DateTime.Now.ToString("dddd", inviteCulture)})";

                // The prompt fixes the JSON keys that ZeigeTermin reads, anchors relative day
                // words to the received date, and prescribes next working day 09:00–10:00 when the
                // mail names no date at all.
                string prompt = "Analysiere diese E-Mail und extrahiere alle Termininformationen.\n"
                    + "Antworte NUR mit diesem JSON (keine anderen Texte):\n"
                    + "{\"subject\":\"Betreff\",\"start_date\":\"YYYY-MM-DD\",\"start_time\":\"HH:MM\",\"end_time\":\"HH:MM\",\"location\":\"Ort oder leer\",\"body\":\"Kurze Beschreibung in der Sprache der Original-Mail\",\"attendees\":[\"email@beispiel.com\"]}\n\n"
                    + $"WICHTIG zur Datumsberechnung:\nDie E-Mail wurde empfangen am: {receivedDateString}\nHeute ist: {todayDateString}\n"
                    + "Relative Angaben wie \"morgen\", \"übermorgen\", \"nächsten Montag\" oder \"kommende Woche\" beziehen sich IMMER auf das Empfangsdatum der E-Mail, nicht auf heute. Rechne sie daraus aus und gib ein konkretes Datum zurück. Rate niemals ein Datum.\n\n"
                    + "Falls die E-Mail überhaupt kein Datum nennt: start_date=nächster Werktag nach dem Empfangsdatum, start_time=09:00, end_time=10:00.\n"
                    + $"E-Mail von {mail.SenderName} <{mail.SenderEmailAddress}>:\nBetreff: {mail.Subject}\n\n{body}";
                // Single user message with a 1024-token limit; the anonymous object serializes to
                // the messages API request shape.
                var req = CreateClaudeRequest(JsonConvert.SerializeObject(new { model = ThisAddIn.ClaudeModel, max_tokens = 1024, messages = new[] { new { role = "user", content = prompt } } }));
                var resp = await _http.SendAsync(req);
                // The routing label is read from the response before the body is consumed and is
                // passed on to ZeigeTermin for display.
                string routingLabel = GetRoutingLabel(resp);
                var respBody = await resp.Content.ReadAsStringAsync();
                // Non-success status shows the built API error text; the return still passes
                // through finally, so the buttons come back.
                if (!resp.IsSuccessStatusCode) { Invoke(new Action(() => ShowErrorResult(BuildApiErrorMessage(resp, respBody)))); return; }
                var responseObj = JObject.Parse(respBody);
                var text = ExtractClaudeText(responseObj);
                // An empty reply becomes "{}", which parses to an empty object and goes on to
                // ZeigeTermin rather than to ShowApptError.
                if (string.IsNullOrEmpty(text)) text = "{}";
                // Removes a leading code fence with optional language tag and a trailing fence,
                // e.g. "```json\n{...}\n```" becomes "{...}"; without Multiline, ^ and $ match
                // only the ends of the whole text.
                text = Regex.Replace(text, @"^```[\w]*\n?|\n?```$", "").Trim();
                JObject appt;
                try { appt = JObject.Parse(text); }
                catch { Invoke(new Action(() => ShowApptError(mail))); return; }
                // ResetMode runs again on the UI thread right before the appointment is shown.
                Invoke(new Action(() => { ResetMode(); ZeigeTermin(appt, mail, routingLabel); }));
                // Usage nach dem Invoke aktualisieren
                RefreshUsageDisplayAsync();
            }
            catch (Exception ex) { Invoke(new Action(() => ShowErrorResult(L("Fehler: ", "Error: ") + ex.Message + _buildHint))); }
            finally { Invoke(new Action(() => RestoreNormalView(mail))); }
        }

        // ----------------------------------------------------------------
        // Rechnungen extrahieren
        // ----------------------------------------------------------------
        private async void btnInvoices_Click(object sender, EventArgs e)
        {
            // Outlook-Ordner für Dialog vorbereiten
            Microsoft.Office.Interop.Outlook.NameSpace session = Globals.ThisAddIn.Application.Session;
            // Parallel lists: index 0 is the default inbox (or null) under the "all accounts"
            // name, and indexes 1 and up are the per-store inboxes.
            var folderList  = new List<Microsoft.Office.Interop.Outlook.MAPIFolder>();
            var folderNames = new List<string>();

            try
            {
                // If GetDefaultFolder fails here, an empty entry 0 keeps the stores at index 1 and
                // up, where the combo box and the "start at 1" loops expect them.
                folderList.Add(session.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox));
                folderNames.Add(L("Alle Konten", "All Accounts"));
            }
            catch { folderList.Add(null); folderNames.Add(L("Alle Konten", "All Accounts")); }

            // A store whose inbox lookup throws is skipped; an exception from enumerating Stores
            // itself ends the loop with whatever was collected.
            try
            {
                foreach (Microsoft.Office.Interop.Outlook.Store store in session.Stores)
                {
                    try
                    {
                        folderList.Add(store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox));
                        folderNames.Add(store.DisplayName);
                    }
                    catch { }
                }
            }
            catch { }

            // Dialog
            Microsoft.Office.Interop.Outlook.MAPIFolder selectedFolder = null;
            // Defaults match the dialog's first range option; they are overwritten once the dialog
            // returns OK.
            string selectedZeitraum = "AbHeute";
            DateTime datumVon = DateTime.Today;
            // MaxValue serves as an open upper bound for "from today".
            DateTime datumBis = DateTime.MaxValue;

            // The dialog is disposed when the block ends; cancelling returns before any button
            // state has changed.
            using (var dlg = new System.Windows.Forms.Form())
            {
                dlg.Text            = L("Rechnungen extrahieren", "Extract Invoices");
                dlg.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                dlg.StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen;
                dlg.MaximizeBox     = false;
                dlg.MinimizeBox     = false;
                dlg.AutoSize        = true;
                dlg.AutoSizeMode    = AutoSizeMode.GrowAndShrink;
                dlg.AutoScaleMode   = AutoScaleMode.None;
                dlg.Padding         = new Padding(12, 10, 12, 10);

                var mainStack = DialogStapel();

                var cmbKonto = new System.Windows.Forms.ComboBox
                {
                    Width         = 420,
                    DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                    Font          = new System.Drawing.Font("Segoe UI", 9f)
                };
                // The synthetic first entry takes combo index 0, so combo index n (n ≥ 1) maps
                // directly to folderList[n] and folderNames[n].
                cmbKonto.Items.Add(L("— Alle Konten durchsuchen —", "— Search All Accounts —"));
                for (int i = 1; i < folderList.Count; i++)
                    cmbKonto.Items.Add(folderNames[i]);
                cmbKonto.SelectedIndex = 0;

                mainStack.Controls.Add(DialogText(L("Konto auswählen:", "Select Account:"), true));
                mainStack.Controls.Add(cmbKonto);

                var cmbZeitraum = new System.Windows.Forms.ComboBox
                {
                    Width         = 420,
                    DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                    Font          = new System.Drawing.Font("Segoe UI", 9f),
                    Margin        = new Padding(0, 10, 0, 2)
                };
                // Entry order must match the switch below: 0 from today, 1 week, 2 month, 3 year,
                // 4 custom.
                cmbZeitraum.Items.AddRange(new object[] { L("Ab heute", "From Today"), L("Diese Woche", "This Week"), L("Diesen Monat", "This Month"), L("Dieses Jahr", "This Year"), L("Benutzerdefiniert", "Custom") });
                cmbZeitraum.SelectedIndex = 0;

                mainStack.Controls.Add(DialogText(L("Zeitraum:", "Time Range:"), true));
                mainStack.Controls.Add(cmbZeitraum);

                // Datumsfelder in einer zweispaltigen Tabelle
                var tblDatum = DialogTabelle();
                // Pickers start disabled and default to today through one month later; only the
                // custom entry enables them.
                var dtpVon = new System.Windows.Forms.DateTimePicker
                {
                    Width   = 190,
                    Format  = System.Windows.Forms.DateTimePickerFormat.Short,
                    Value   = DateTime.Today,
                    Enabled = false,
                    Font    = new System.Drawing.Font("Segoe UI", 9f)
                };
                var dtpBis = new System.Windows.Forms.DateTimePicker
                {
                    Width   = 190,
                    Format  = System.Windows.Forms.DateTimePickerFormat.Short,
                    Value   = DateTime.Today.AddMonths(1),
                    Enabled = false,
                    Font    = new System.Drawing.Font("Segoe UI", 9f)
                };

                DialogZeile(tblDatum, L("Von:", "From:"), dtpVon);
                DialogZeile(tblDatum, L("Bis:", "To:"), dtpBis);
                tblDatum.Margin = new Padding(0, 10, 0, 0);

                mainStack.Controls.Add(tblDatum);

                // Index 4 is the custom entry; every other choice disables both pickers again.
                cmbZeitraum.SelectedIndexChanged += (s, ev) =>
                {
                    bool benutzerdefiniert = cmbZeitraum.SelectedIndex == 4;
                    dtpVon.Enabled = benutzerdefiniert;
                    dtpBis.Enabled = benutzerdefiniert;
                };

                var btnOk = DialogKnopf(L("Weiter", "Next"), Color.FromArgb(0, 100, 80));
                btnOk.DialogResult = DialogResult.OK;
                var btnCancel = DialogKnopf(L("Abbrechen", "Cancel"));
                btnCancel.DialogResult = DialogResult.Cancel;

                mainStack.Controls.Add(DialogKnopfzeile(btnCancel, btnOk));

                dlg.Controls.Add(mainStack);
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                // Anything but OK leaves the handler with nothing changed.
                if (DialogAnzeigen(dlg) != DialogResult.OK) return;

                // Index 0 yields null, which the folder selection below reads as "all accounts".
                selectedFolder = cmbKonto.SelectedIndex == 0 ? null : folderList[cmbKonto.SelectedIndex];

                var today = DateTime.Today;
                switch (cmbZeitraum.SelectedIndex)
                {
                    case 0:
                        datumVon = today;
                        datumBis = DateTime.MaxValue;
                        selectedZeitraum = "AbHeute";
                        break;
                    case 1:
                        // DayOfWeek counts Sunday as 0, so Sunday gives (0−1+7)%7 = 6 and
                        // Wednesday gives (3−1+7)%7 = 2, making every week run Monday to Sunday.
                        int daysSinceMonday = ((int)today.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
                        datumVon = today.AddDays(-daysSinceMonday);
                        // Subtracting one second gives Sunday 23:59:59, because the scan compares
                        // with inclusive bounds.
                        datumBis = datumVon.AddDays(7).AddSeconds(-1);
                        selectedZeitraum = "DieseWoche";
                        break;
                    case 2:
                        // First day of the month 00:00 through the last day 23:59:59, whatever the
                        // month's length.
                        datumVon = new DateTime(today.Year, today.Month, 1);
                        datumBis = datumVon.AddMonths(1).AddSeconds(-1);
                        selectedZeitraum = "DiesenMonat";
                        break;
                    case 3:
                        datumVon = new DateTime(today.Year, 1, 1);
                        // Calendar year up to 23:59:59 on 31 December.
                        datumBis = new DateTime(today.Year, 12, 31, 23, 59, 59);
                        selectedZeitraum = "DiesesJahr";
                        break;
                    default:
                        // Custom range covers whole days, from the start of "from" to the last
                        // second of "to". If "from" is after "to", every keyword match lands in
                        // dateFiltered.
                        datumVon = dtpVon.Value.Date;
                        datumBis = dtpBis.Value.Date.AddDays(1).AddSeconds(-1);
                        selectedZeitraum = "Benutzerdefiniert";
                        break;
                }
            }

            // Gespeicherten Export-Pfad laden
            string exportPath = LoadInvoiceExportPath();

            // Disabled only after the dialog succeeds; the finally at the end re-enables the
            // buttons.
            SetButtonsEnabled(false);
            lblStatus.Text = L("€ Suche Rechnungen...", "€ Searching for invoices...");
            txtResult.Text = "";

            // With "all accounts" only the store inboxes (index 1 and up) are scanned. Index 0 is
            // used only when no store was found; if it is null, folder.Items throws and the folder
            // counts as an error.
            var folders = new List<Microsoft.Office.Interop.Outlook.MAPIFolder>();
            if (selectedFolder == null)
            {
                // Alle Konten: alle Posteingänge außer dem Standard-Posteingang
                for (int i = 1; i < folderList.Count; i++)
                    folders.Add(folderList[i]);
                if (folders.Count == 0 && folderList.Count > 0)
                    folders.Add(folderList[0]);
            }
            else
                folders.Add(selectedFolder);

            // Paths relative to the export folder, listed in the summary mail.
            List<string> savedFiles = new List<string>();

            // Betreff-Keywords laden, leere und deaktivierte Zeilen herausfiltern.
            // Findet eine Mail kein einziges Keyword, wird sie ignoriert.
            var aktiveKeywords = LoadInvoiceKeywords()
                .Where(k => k.Enabled && !string.IsNullOrWhiteSpace(k.Word))
                .Select(k => k.Word)
                .ToList();
            // With no enabled, non-blank keyword, the built-in default list is used, so the scan
            // never runs with an empty filter.
            if (aktiveKeywords.Count == 0) aktiveKeywords = DefaultInvoiceKeywords.ToList();

            // Schreibweise z. B. "'invoice'/'rechnung'/'gutschrift'"
            var keywordsAnzeige = string.Join("'/'", aktiveKeywords);

            // found counts mails that pass both the keyword and the date test. duplicates counts
            // PDFs not kept because the target name exists. skippedByError counts unreadable
            // folders, items, subjects and failed mails alike.
            int found = 0, duplicates = 0, saved = 0, dateFiltered = 0, skippedByError = 0;

            try
            {
                foreach (var folder in folders)
                {
                    Microsoft.Office.Interop.Outlook.Items items = null;
                    int total = 0;
                    // A folder whose Items or Count cannot be read is skipped as one error.
                    try
                    {
                        items = folder.Items;
                        total = items.Count;
                    }
                    catch { skippedByError++; continue; }

                    // Outlook collections are 1-based; total is read once before the loop.
                    for (int i = 1; i <= total; i++)
                    {
                        // Outlook-UI zwischendurch freigeben, sonst friert das
                        // Info-Fenster bei großen Postfächern mehrere Sekunden ein.
                        if (i % 25 == 0)
                        {
                            // Every 25th item updates the progress text; Task.Yield lets the UI
                            // message loop run, and the handler then resumes on the UI thread.
                            lblStatus.Text = L(
                                $"€ {i}/{total} geprüft, {saved} gespeichert...",
                                $"€ {i}/{total} checked, {saved} saved...");
                            await Task.Yield();
                        }

                        Microsoft.Office.Interop.Outlook.MailItem mail = null;
                        // Non-mail items such as reports cast to null and are skipped without
                        // being counted.
                        try { mail = items[i] as Microsoft.Office.Interop.Outlook.MailItem; }
                        catch { skippedByError++; continue; }
                        if (mail == null) continue;

                        string subject = "";
                        try { subject = mail.Subject ?? ""; } catch { skippedByError++; continue; }

                        // Case-insensitive substring match, e.g. keyword "rechnung" matches the
                        // subject "Ihre Rechnung Nr. 5". Mails without a match appear in no
                        // counter.
                        if (!aktiveKeywords.Any(k => subject.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                            continue;

                        DateTime received = DateTime.MinValue;
                        // If ReceivedTime throws, the current time is used, so such a mail passes
                        // "from today" and any range that includes now.
                        try { received = mail.ReceivedTime; } catch { received = DateTime.Now; }

                        // Both bounds are inclusive.
                        if (received < datumVon || received > datumBis) { dateFiltered++; continue; }
                        found++;

                        // One exception anywhere in a mail's attachment handling abandons that
                        // mail's remaining attachments and counts a single error.
                        try
                        {
                            // Invalid file-name characters are replaced by "_", e.g. "a/b" becomes
                            // "a_b"; an unreadable sender gives an empty segment.
                            string senderEmail = "";
                            try { senderEmail = mail.SenderEmailAddress ?? ""; } catch { }
                            string safeEmail = string.Join("_", senderEmail.Split(Path.GetInvalidFileNameChars()));

                            // The month folder comes from the received date and is created before
                            // attachments are checked, so a matching mail without PDFs still
                            // creates it.
                            string zielOrdner = Path.Combine(exportPath, received.ToString("yyyy-MM"));
                            if (!Directory.Exists(zielOrdner)) Directory.CreateDirectory(zielOrdner);

                            // Attachments are 1-based as well.
                            int attachCount = mail.Attachments.Count;
                            for (int a = 1; a <= attachCount; a++)
                            {
                                var att = mail.Attachments[a];
                                string fileName = att.FileName ?? "";
                                // Only names ending in .pdf, in any letter case, are exported.
                                if (!fileName.ToLower().EndsWith(".pdf")) continue;

                                string timestamp = received.ToString("yyyyMMdd-HHmm");
                                string safeName  = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
                                // Name pattern: yyyyMMdd-HHmm_sender_originalname, inside the
                                // yyyy-MM folder of the received date.
                                string filePath  = Path.Combine(zielOrdner, $"{timestamp}_{safeEmail}_{safeName}");

                                // An existing file of that name counts as a duplicate, so
                                // repeating a scan over the same range does not overwrite earlier
                                // exports.
                                if (File.Exists(filePath)) { duplicates++; continue; }
                                att.SaveAsFile(filePath);

                                // Datum aus Dokument lesen, wenn anders als Versanddatum
                                string pdfSource = filePath;
                                // The PDF date lookup runs on the thread pool so the UI is not
                                // blocked; the path is copied into its own variable because
                                // filePath may be reassigned below.
                                var docDate = await Task.Run(() => TryExtractInvoiceDateFromPdf(pdfSource));
                                // Only a date on a different day triggers a move. The file is
                                // renamed to yyyyMMdd_sender_name in the document date's month
                                // folder and loses the time part.
                                if (docDate.HasValue && docDate.Value.Date != received.Date)
                                {
                                    string docTimestamp = docDate.Value.ToString("yyyyMMdd");
                                    string docFileName  = $"{docTimestamp}_{safeEmail}_{safeName}";
                                    string docFolder    = Path.Combine(exportPath, docDate.Value.ToString("yyyy-MM"));
                                    if (!Directory.Exists(docFolder)) Directory.CreateDirectory(docFolder);
                                    string newPath = Path.Combine(docFolder, docFileName);
                                    // If the document-date name already exists, the just-saved
                                    // copy is deleted and counted as a duplicate. The check above
                                    // cannot catch this because it tests the received-date name.
                                    if (!File.Exists(newPath)) { File.Move(filePath, newPath); filePath = newPath; }
                                    else                       { File.Delete(filePath); duplicates++; continue; }
                                }

                                // Counted once per PDF after it reaches its final place.
                                saved++;
                                // Strips the export path and leading separators, e.g. exportPath
                                // "C:\X" and file "C:\X\yyyy-MM\f.pdf" give "yyyy-MM\f.pdf".
                                savedFiles.Add(filePath.Substring(exportPath.Length).TrimStart('\\', '/'));
                            }
                        }
                        catch { skippedByError++; }
                    }
                }

                // Reached only when the scan loop finished without an unhandled exception.
                lblStatus.Text = L("Fertig.", "Done.");

                // Maps the internal range key back to its localized label; the default covers
                // "AbHeute".
                string ZeitraumBezeichnung(string zeitraum)
                {
                    switch (zeitraum)
                    {
                        case "DieseWoche":        return L("Diese Woche", "This Week");
                        case "DiesenMonat":       return L("Dieser Monat", "This Month");
                        case "DiesesJahr":        return L("Dieses Jahr", "This Year");
                        case "Benutzerdefiniert": return L("Benutzerdefiniert", "Custom");
                        default:                  return L("Ab heute", "From Today");
                    }
                }

                string zeitraumLabel = ZeitraumBezeichnung(selectedZeitraum);

                // The error line appears only when at least one item or folder was skipped.
                string skipInfo = skippedByError == 0 ? "" :
                    L($"\nWegen Fehler übersprungen: {skippedByError}", $"\nSkipped due to errors: {skippedByError}");

                // keywordsAnzeige joined with "'/'" and wrapped in single quotes renders as
                // 'a'/'b'/'c'.
                txtResult.Text = L(
                    $"Rechnungssuche abgeschlossen (Zeitraum: {zeitraumLabel}):\n\n" +
                    $"Mails mit '{keywordsAnzeige}' im Betreff im Zeitraum: {found}\n" +
                    $"PDFs gespeichert: {saved}\n" +
                    $"Duplikate übersprungen: {duplicates}\n" +
                    $"Außerhalb Zeitraum übersprungen: {dateFiltered}{skipInfo}\n\n" +
                    $"Zielordner: {exportPath}\n" +
                    $"(Unterordner pro Monat: JJJJ-MM)",
                    $"Invoice search completed (time range: {zeitraumLabel}):\n\n" +
                    $"Emails with '{keywordsAnzeige}' in the subject within the time range: {found}\n" +
                    $"PDFs saved: {saved}\n" +
                    $"Duplicates skipped: {duplicates}\n" +
                    $"Outside time range skipped: {dateFiltered}{skipInfo}\n\n" +
                    $"Target folder: {exportPath}\n" +
                    $"(Subfolder per month: YYYY-MM)");

                // Summary-Mail ins Vorschaufenster
                try
                {
                    // The summary mail is displayed first, and its text is then inserted with
                    // InsertTextViaWordEditor. Any failure here is ignored because the result box
                    // already holds the counts.
                    var newMail = (Microsoft.Office.Interop.Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
                    newMail.Subject = $"{L("Rechnungen extrahiert", "Invoices Extracted")} – {DateTime.Now:dd.MM.yyyy HH:mm}";
                    newMail.Display();

                    var summaryText = new System.Text.StringBuilder();
                    summaryText.AppendLine($"{L("Rechnungsexport vom", "Invoice export from")} {DateTime.Now:dd.MM.yyyy HH:mm}");
                    summaryText.AppendLine(L("Zeitraum", "Time Range") + ": " + zeitraumLabel);
                    summaryText.AppendLine(L("Zielordner", "Target folder") + ": " + exportPath);
                    summaryText.AppendLine();
                    summaryText.AppendLine($"{L("Gefundene Mails", "Emails found")}: {found}");
                    summaryText.AppendLine($"{L("Gespeicherte PDFs", "PDFs saved")}: {saved}");
                    summaryText.AppendLine($"{L("Duplikate übersprungen", "Duplicates skipped")}: {duplicates}");
                    if (skippedByError > 0) summaryText.AppendLine($"{L("Wegen Fehler übersprungen", "Skipped due to errors")}: {skippedByError}");
                    if (savedFiles.Count > 0)
                    {
                        summaryText.AppendLine();
                        summaryText.AppendLine(L("Gespeicherte Dateien:", "Files saved:"));
                        foreach (var f in savedFiles)
                            summaryText.AppendLine($"  • {f}");
                    }
                    InsertTextViaWordEditor(newMail, summaryText.ToString());
                }
                catch { }

                // Explorer öffnen
                try { System.Diagnostics.Process.Start("explorer.exe", exportPath); } catch { }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when present; in that case the result
                // box keeps no counts, since it is filled only after the loop.
                lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message);
            }
            finally { SetButtonsEnabled(true); }
        }
    }
}
