/*
 * Searches Outlook mail folders and calendars for a term within a date range, then sends the
 * collected items and a free-text question to CallClaudeStreaming and opens the result in a new
 * draft mail. SearchMailsCalendarAsync first builds a folder list and shows a modal dialog. The
 * dialog's choices overwrite the local defaults before any scan runs. Mails and appointments are
 * written into one StringBuilder, which is capped in length and appended to a fixed prompt. Once
 * the buttons are disabled, a finally block re-enables them on every exit path, including errors
 * and empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Returns without changing the pane when CheckApiKey fails, the dialog is not confirmed
        /// with OK, or mails are requested without a search term.
        /// </summary>
        private async Task SearchMailsCalendarAsync()
        {
            if (!CheckApiKey()) return;
            // Defaults (Suchbegriff und Frage standardmäßig leer)
            string quelle = "Mails", such = "Absender", wert = "", frage = "";
            // Caps the number of mails collected across all searched folders together.
            // Appointments are not limited by it, and the dialog bounds it to 1–500.
            int maxAnzahl = 200;
            // When true, each found mail's body is appended, trimmed to 2000 characters.
            // Appointment bodies are always appended, trimmed to 300.
            bool includeBody = false;
            // Defaults span 30 days back to 14 days ahead, a 44-day window. They only seed the
            // date pickers; the final range is read back from the dialog.
            DateTime von = DateTime.Today.AddDays(-30), bis = DateTime.Today.AddDays(14);
            // The same session is used for the inbox lookups here and again for the calendar
            // lookups during the scan.
            Outlook.NameSpace ns = Globals.ThisAddIn.Application.Session;

            // Ordner-Auswahl
            List<Outlook.MAPIFolder> folders = new List<Outlook.MAPIFolder>(); List<string> folderNames = new List<string>();
            // folders and folderNames are parallel lists, so combo box index i maps to folders[i].
            // Each add happens inside its try, so a failed lookup skips both lists and keeps them
            // aligned. The index stays -1 when there is no explorer or current folder.
            int currentFolderIndex = -1;
            // When a current folder exists it is added first, so it takes index 0 and the "All
            // Accounts" entry moves to index 1.
            try { var cf = Globals.ThisAddIn.Application.ActiveExplorer()?.CurrentFolder; if (cf != null) { currentFolderIndex = folders.Count; folders.Add(cf); folderNames.Add(L("Nur aktueller Ordner", "Current folder only") + ": " + cf.Name); } } catch { }
            // Marks the "All Accounts" entry. It holds the default inbox only as a placeholder;
            // selecting it later expands to every store's inbox.
            int allIndex = folders.Count;
            try { folders.Add(ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox)); folderNames.Add(L("Alle Konten", "All Accounts")); } catch { }
            // One entry per store, labelled with its display name. A store whose inbox lookup
            // throws is skipped, so the default store appears both as "All Accounts" and under its
            // own name.
            try { foreach (Outlook.Store s in ns.Stores) { try { folders.Add(s.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox)); folderNames.Add(s.DisplayName); } catch { } } } catch { }

            // Overwritten from the combo box after OK; it only matters if the dialog code does not
            // set it.
            int selectedFolderIndex = currentFolderIndex >= 0 ? currentFolderIndex : 0;

            // Dialog: Suche & Analyse
            using (Form searchDialog = new Form())
            {
                searchDialog.Text = L("Mails/Kalender suchen & analysieren", "Search & Analyze Emails/Calendar");
                searchDialog.FormBorderStyle = FormBorderStyle.FixedDialog; searchDialog.StartPosition = FormStartPosition.CenterScreen;
                searchDialog.MaximizeBox = false; searchDialog.MinimizeBox = false;
                // GrowAndShrink lets the dialog size itself to the stacked content instead of
                // using a fixed size.
                searchDialog.AutoSize = true; searchDialog.AutoSizeMode = AutoSizeMode.GrowAndShrink; searchDialog.AutoScaleMode = AutoScaleMode.None; searchDialog.Padding = new Padding(12, 10, 12, 10);

                var root = DialogStapel();
                // --- Bereich 1: Wonach soll gesucht werden? (Ordner, Mail/Kalender, Kriterium, Suchbegriff, Zeitraum) ---
                var sucheTabelle = DialogTabelle();
                var cmbFolder = new ComboBox { Width = 370, DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 9F) };
                for (int i = 0; i < folderNames.Count; i++) cmbFolder.Items.Add(folderNames[i]);
                // Preselects the current folder when one exists, otherwise the first entry.
                cmbFolder.SelectedIndex = currentFolderIndex >= 0 ? currentFolderIndex : 0;
                DialogZeile(sucheTabelle, L("Konto (nur bei Mails):", "Account (mail only):"), cmbFolder);
                var cmbQuelle = new ComboBox { Width = 370, DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 9F) };
                // The item order matters: indices 0, 1 and 2 are mapped to "Mails", "Kalender" and
                // "Beide" after OK.
                cmbQuelle.Items.AddRange(new object[] { L("Nur Mails", "Emails Only"), L("Nur Kalender", "Calendar Only"), L("Mails + Kalender", "Emails + Calendar") });
                cmbQuelle.SelectedIndex = 0;
                DialogZeile(sucheTabelle, L("Quelle:", "Source:"), cmbQuelle);
                var cmbSuch = new ComboBox { Width = 370, DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 9F) };
                // Index 0 maps to "Absender" and 1 to "Betreff". This choice only affects the mail
                // search; the calendar search ignores it.
                cmbSuch.Items.AddRange(new object[] { L("Absender (Name oder E-Mail)", "Sender (Name or Email)"), L("Betreff (Stichwort)", "Subject (Keyword)") });
                cmbSuch.SelectedIndex = 0;
                DialogZeile(sucheTabelle, L("Mails suchen nach:", "Search Emails By:"), cmbSuch);
                var txtWert = new TextBox { Width = 370, Font = new System.Drawing.Font("Segoe UI", 9F) };
                DialogZeile(sucheTabelle, L("Suchbegriff:", "Search Term:"), txtWert);
                var cmbQuick = new ComboBox { Width = 370, DropDownStyle = ComboBoxStyle.DropDownList, Font = new System.Drawing.Font("Segoe UI", 9F) };
                // Index 0 leaves the pickers editable; indices 1–3 are filled and locked by the
                // SelectedIndexChanged handler below.
                cmbQuick.Items.AddRange(new object[] { L("Benutzerdefiniert", "Custom"), L("Diese Woche", "This Week"), L("Dieser Monat", "This Month"), L("Dieses Jahr", "This Year") });
                cmbQuick.SelectedIndex = 0;
                DialogZeile(sucheTabelle, L("Zeitraum:", "Time Range:"), cmbQuick);

                var zeitraumPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
                // Both pickers start from the default range in von and bis.
                var dtpVon = new DateTimePicker { Width = 175, Format = DateTimePickerFormat.Short, Value = von, Font = new System.Drawing.Font("Segoe UI", 9F), Margin = new Padding(0, 3, 8, 3) };
                var dtpBis = new DateTimePicker { Width = 175, Format = DateTimePickerFormat.Short, Value = bis, Font = new System.Drawing.Font("Segoe UI", 9F), Margin = new Padding(0, 3, 0, 3) };
                zeitraumPanel.Controls.Add(dtpVon); zeitraumPanel.Controls.Add(dtpBis);
                DialogZeile(sucheTabelle, L("Zeitraum (von/bis):", "Date Range (from/to):"), zeitraumPanel);
                root.Controls.Add(sucheTabelle);
                // Bei "Diese Woche" / "Dieser Monat" / "Dieses Jahr": Datumsfelder automatisch setzen und sperren
                cmbQuick.SelectedIndexChanged += (s, ev) => {
                    // The range is recomputed from today each time the selection changes, not
                    // cached.
                    DateTime today = DateTime.Today;
                    switch (cmbQuick.SelectedIndex)
                    {
                        case 1: // Diese Woche (Montag-So)
                            // DayOfWeek counts Sunday as 0, and adding 6 modulo 7 makes Monday 0
                            // and Sunday 6. Wednesday (3) gives 2, so the week starts two days
                            // back; Sunday (0) gives 6, reaching back to the previous Monday.
                            int dow = ((int)today.DayOfWeek + 6) % 7; // Monday = 0
                            dtpVon.Value = today.AddDays(-dow);
                            dtpBis.Value = dtpVon.Value.AddDays(6);
                            dtpVon.Enabled = false; dtpBis.Enabled = false;
                            break;
                        case 2: // Dieser Monat
                            dtpVon.Value = new DateTime(today.Year, today.Month, 1);
                            // First of next month minus one day yields the last day of this month,
                            // whether that is day 28, 29, 30 or 31.
                            dtpBis.Value = dtpVon.Value.AddMonths(1).AddDays(-1);
                            dtpVon.Enabled = false; dtpBis.Enabled = false;
                            break;
                        case 3: // Dieses Jahr
                            dtpVon.Value = new DateTime(today.Year, 1, 1);
                            dtpBis.Value = new DateTime(today.Year, 12, 31);
                            dtpVon.Enabled = false; dtpBis.Enabled = false;
                            break;
                        default: // Benutzerdefiniert
                            // Switching back to custom only unlocks the pickers; they keep the
                            // values the last quick range put there.
                            dtpVon.Enabled = true; dtpBis.Enabled = true;
                            break;
                    }
                };

                // --- Bereich 2: Frage an Claude (mehrzeilig, unabhängig von den Suchfeldern oben) ---
                var lblQ = DialogText(L("Frage an Claude:", "Question for Claude:"), true);
                lblQ.Margin = new Padding(0, 12, 0, 0); root.Controls.Add(lblQ);
                var hintQ = DialogText(L("z.B. 'Wie viel habe ich bezahlt?', 'Finde Terminüberschneidungen', 'Wann habe ich frei?'", "e.g. 'How much did I pay?', 'Find scheduling conflicts', 'When am I free?'"), false, 520);
                hintQ.ForeColor = System.Drawing.Color.Gray;
                root.Controls.Add(hintQ);
                var txtQuestion = new TextBox { Width = 520, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new System.Drawing.Font("Segoe UI", 9F), Margin = new Padding(0, 2, 0, 4) };
                // Four times the single-line preferred height leaves room for about four lines
                // before the scrollbar is needed.
                txtQuestion.Height = txtQuestion.PreferredHeight * 4;  // Platz für ca. 4 Zeilen
                root.Controls.Add(txtQuestion);

                // --- Bereich 3: Sonstige Optionen ---
                var optionenTabelle = DialogTabelle();
                // Its Maximum of 500 is the upper bound that maxAnzahl can reach.
                var nudMax = new NumericUpDown { Width = 100, Minimum = 1, Maximum = 500, Value = maxAnzahl, Font = new System.Drawing.Font("Segoe UI", 9F) };
                DialogZeile(optionenTabelle, L("Max. Mails:", "Max. Emails:"), nudMax);
                optionenTabelle.Margin = new Padding(0, 8, 0, 0);
                root.Controls.Add(optionenTabelle);
                // A maximum width of 520 with height 0 lets the long label wrap while AutoSize
                // still grows its height.
                var chkBody = new CheckBox { Text = L("Mail-Inhalt einbeziehen (genauer, dauert aber deutlich länger)", "Include email body (more accurate, but takes much longer)"), AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0), Font = new System.Drawing.Font("Segoe UI", 9F), Checked = false, Margin = new Padding(0, 6, 0, 0) };
                root.Controls.Add(chkBody);

                var btnOk = DialogKnopf(L("Suchen && Analysieren", "Search && Analyze"), System.Drawing.Color.FromArgb(70, 40, 100));
                // Setting DialogResult on the buttons closes the modal dialog with that result.
                // AcceptButton and CancelButton below map Enter and Escape to them.
                btnOk.DialogResult = DialogResult.OK;
                var btnCancel = DialogKnopf(L("Abbrechen", "Cancel"));
                btnCancel.DialogResult = DialogResult.Cancel;
                root.Controls.Add(DialogKnopfzeile(btnCancel, btnOk));
                searchDialog.Controls.Add(root);
                searchDialog.AcceptButton = btnOk; searchDialog.CancelButton = btnCancel;

                // Nothing has been disabled or cleared yet, so a cancelled dialog simply returns.
                if (DialogAnzeigen(searchDialog) != DialogResult.OK) return;
                selectedFolderIndex = cmbFolder.SelectedIndex;
                quelle = cmbQuelle.SelectedIndex == 0 ? "Mails" : cmbQuelle.SelectedIndex == 1 ? "Kalender" : "Beide";
                such = cmbSuch.SelectedIndex == 0 ? "Absender" : "Betreff";
                wert = txtWert.Text.Trim();
                // The start is cut to midnight and the end extended to 23:59:59 of the picked day,
                // so items on the last day count.
                von = dtpVon.Value.Date; bis = dtpBis.Value.Date.AddDays(1).AddSeconds(-1);
                // An empty question is replaced by a fixed instruction to summarise, so the prompt
                // always has a task.
                frage = string.IsNullOrWhiteSpace(txtQuestion.Text) ? "Fasse den Inhalt zusammen." : txtQuestion.Text.Trim();
                maxAnzahl = (int)nudMax.Value;
                includeBody = chkBody.Checked;
                // This runs after all values are read. A calendar-only search may have an empty
                // term, which then accepts every appointment in the range. The buttons are still
                // enabled at this point, so a plain return is enough.
                if (quelle != "Kalender" && string.IsNullOrWhiteSpace(wert)) { lblStatus.Text = L("Bitte Suchbegriff für Mails eingeben.", "Please enter a search term for emails."); return; }
            }

            // Disabling here is paired with the finally block at the end, which is the only place
            // the buttons are re-enabled.
            ResetMode(); SetButtonsEnabled(false);
            _currentFeature = "Mails/Kalender suchen & analysieren";
            lblStatus.Text = L("⌕ Durchsuche...", "⌕ Searching...");
            txtResult.Text = "";

            try
            {
                // The mail section is written first and the appointment section second; the whole
                // text becomes the tail of the prompt.
                StringBuilder inhalt = new StringBuilder();
                int mailCount = 0, calCount = 0;
                // Store display names, joined later without duplicates or blanks into
                // _currentActionAccount.
                var usedAccounts = new List<string>();   // Mail-Postfächer + Kalender, deren Daten der Analyse dienen

                // === MAILS durchsuchen ===
                if (quelle != "Kalender")
                {
                    List<Outlook.MailItem> foundMails = new List<Outlook.MailItem>();
                    int checkedCount = 0;
                    List<Outlook.MAPIFolder> searchFolders = new List<Outlook.MAPIFolder>();
                    // For "All Accounts", every store inbox is searched except the current-folder
                    // entry and the placeholder. If nothing remains, the placeholder inbox is
                    // searched on its own.
                    if (selectedFolderIndex == allIndex)
                    {
                        for (int i = 0; i < folders.Count; i++) if (i != currentFolderIndex && i != allIndex) searchFolders.Add(folders[i]);
                        if (searchFolders.Count == 0 && folders.Count > 0) searchFolders.Add(folders[allIndex]);
                    }
                    else searchFolders.Add(folders[selectedFolderIndex]);

                    // The same store name can be added more than once here; Distinct removes
                    // repeats when the names are joined.
                    foreach (Outlook.MAPIFolder folder in searchFolders) { try { usedAccounts.Add(folder.Store?.DisplayName ?? ""); } catch { } }
                    // Doubling single quotes keeps the term inside the quoted LIKE literal. For
                    // example, o'neil becomes '%o''neil%'.
                    string safe = wert.Replace("'", "''");
                    // A sender search matches the term as a substring of the from-name property or
                    // of a second property addressed by its tag. Otherwise the subject is matched.
                    string filter = such == "Absender"
                        ? "@SQL=(\"urn:schemas:httpmail:fromname\" LIKE '%" + safe + "%') OR (\"http://schemas.microsoft.com/mapi/proptag/0x0C1F001E\" LIKE '%" + safe + "%')"
                        : "@SQL=\"urn:schemas:httpmail:subject\" LIKE '%" + safe + "%'";

                    foreach (Outlook.MAPIFolder folder in searchFolders)
                    {
                        // The cap is checked before each folder and inside the item loop, so the
                        // total across all folders stays at or below maxAnzahl.
                        if (foundMails.Count >= maxAnzahl) break;
                        try
                        {
                            Outlook.Items items;
                            bool filterOk = true;
                            // If Restrict throws, the unfiltered items are scanned and filterOk is
                            // cleared, so the match is done in code below.
                            try { items = folder.Items.Restrict(filter); }
                            catch { items = folder.Items; filterOk = false; }
                            // Outlook Items collections are 1-based, hence idx runs from 1 to
                            // Count.
                            for (int idx = 1; idx <= items.Count && foundMails.Count < maxAnzahl; idx++)
                            {
                                checkedCount++;
                                // The scan runs synchronously, so DoEvents every 25 items keeps
                                // the pane responsive. A status update is queued every 100 items.
                                if (checkedCount % 25 == 0) { Application.DoEvents(); }
                                if (checkedCount % 100 == 0) BeginInvoke((Action)(() => lblStatus.Text = string.Format("⌕ Mails: {0} geprüft, {1} gefunden", checkedCount, foundMails.Count)));
                                Outlook.MailItem mail = null;
                                // Items that are not mails cast to null and are skipped, as are
                                // items whose read throws. Both still count as checked.
                                try { mail = items[idx] as Outlook.MailItem; } catch { continue; }
                                if (mail == null) continue;
                                DateTime received;
                                try { received = mail.ReceivedTime; } catch { continue; }
                                // The date range is applied in code on both paths, because the
                                // Restrict query only covers the sender or subject.
                                if (received < von || received > bis) continue;
                                // On the filtered path each item already matched the query, so
                                // only the date check applies.
                                if (filterOk) foundMails.Add(mail);
                                else
                                {
                                    string senderDisplay = ""; try { senderDisplay = mail.SenderName ?? ""; } catch { }
                                    string senderEmail = ""; try { senderEmail = mail.SenderEmailAddress ?? ""; } catch { }
                                    string subject = ""; try { subject = mail.Subject ?? ""; } catch { }
                                    // The fallback mirrors the query with case-insensitive
                                    // substring tests on sender name and sender address, or on the
                                    // subject.
                                    bool match = such == "Absender"
                                        ? (senderDisplay.IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0 || senderEmail.IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0)
                                        : (subject.IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0);
                                    if (match) foundMails.Add(mail);
                                }
                            }
                        }
                        catch { }
                    }
                    mailCount = foundMails.Count;
                    if (foundMails.Count > 0)
                    {
                        inhalt.AppendLine(string.Format("=== {0} E-MAILS ('{1}') ===", foundMails.Count, wert));
                        foreach (Outlook.MailItem m in foundMails)
                        {
                            try
                            {
                                string sender = ""; try { sender = m.SenderName ?? ""; } catch { }
                                string subject = ""; try { subject = m.Subject ?? ""; } catch { }
                                // Falls back to DateTime.MinValue if the received time cannot be
                                // read, so the line is still written.
                                DateTime rt = DateTime.MinValue; try { rt = m.ReceivedTime; } catch { }
                                inhalt.AppendLine(string.Format("--- Von: {0} | {1:dd.MM.yyyy} | Betreff: {2} ---", sender, rt, subject));
                                // The HTML body is preferred and converted to plain text. The
                                // plain Body is used when HTMLBody is empty or reading it throws.
                                // Either is capped at 2000 characters.
                                if (includeBody) { string body = ""; try { var html = m.HTMLBody ?? ""; body = !string.IsNullOrEmpty(html) ? TrimBody(HtmlToPlainText(html), 2000) : TrimBody(m.Body ?? "", 2000); } catch { try { body = TrimBody(m.Body ?? "", 2000); } catch { } } inhalt.AppendLine(body); }
                                inhalt.AppendLine();
                            }
                            catch { }
                        }
                    }
                }

                // === KALENDER durchsuchen ===
                if (quelle != "Mails")
                {
                    BeginInvoke((Action)(() => lblStatus.Text = L("⌕ Durchsuche Kalender...", "⌕ Searching calendar...")));
                    List<Outlook.MAPIFolder> calFolders = new List<Outlook.MAPIFolder>();
                    // Stores without a calendar folder are skipped by the inner try.
                    try { calFolders.Add(ns.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)); } catch { }
                    try { foreach (Outlook.Store s in ns.Stores) { try { calFolders.Add(s.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar)); } catch { } } } catch { }
                    // Calendar store names are added only if not already listed from the mail
                    // search.
                    foreach (Outlook.MAPIFolder folder in calFolders) { try { var cn = folder.Store?.DisplayName ?? ""; if (!usedAccounts.Contains(cn)) usedAccounts.Add(cn); } catch { } }

                    List<Outlook.AppointmentItem> foundApps = new List<Outlook.AppointmentItem>();
                    var seenCalIds = new HashSet<string>();
                    foreach (Outlook.MAPIFolder folder in calFolders)
                    {
                        try
                        {
                            Outlook.Items calItems = folder.Items;
                            // With recurrences expanded, Count is not usable, which is why the
                            // loop below walks GetFirst/GetNext instead of indexing.
                            calItems.IncludeRecurrences = true;
                            // The ascending sort by start lets the loop stop at the first item
                            // past bis.
                            calItems.Sort("[Start]", false);
                            // The dates are written in the current culture's short date and time
                            // format ("g"), because the Restrict string compares [Start] against
                            // text.
                            string filter = "[Start] >= '" + von.ToString("g", System.Globalization.CultureInfo.CurrentCulture) + "' AND [Start] <= '" + bis.ToString("g", System.Globalization.CultureInfo.CurrentCulture) + "'";
                            Outlook.Items calFiltered;
                            // If Restrict rejects the filter, the unfiltered items are walked. The
                            // range check and the break below still bound the results.
                            try { calFiltered = calItems.Restrict(filter); }
                            catch { calFiltered = calItems; }
                            int calChecked = 0;
                            Outlook.AppointmentItem item = calFiltered.GetFirst() as Outlook.AppointmentItem;
                            while (item != null)
                            {
                                calChecked++;
                                if (calChecked % 25 == 0) { Application.DoEvents(); }
                                // Progress is reported less often than for mails, every 500 items,
                                // since unfiltered calendars can hold many occurrences.
                                if (calChecked % 500 == 0) BeginInvoke((Action)(() => lblStatus.Text = string.Format("⌕ Kalender: {0} geprüft...", calChecked)));
                                DateTime start;
                                try { start = item.Start; }
                                catch { item = calFiltered.GetNext() as Outlook.AppointmentItem; continue; }
                                // Because the items are sorted by start, the first one past the
                                // range ends this folder's walk.
                                if (start > bis) break;
                                // The default calendar is added again by the store loop. EntryID
                                // deduplication keeps it from being listed twice. HashSet.Add runs
                                // only for items inside the range.
                                // The occurrences of a series share one EntryID, so the start is
                                // part of the key.
                                if (start >= von && start <= bis && seenCalIds.Add(item.EntryID + "|" + start.Ticks))
                                {
                                    // Gezielte Suche in Betreff, Teilnehmern, Organisator und Kategorie
                                    if (!string.IsNullOrWhiteSpace(wert))
                                    {
                                        // such is not consulted here, so the sender/subject choice
                                        // only shapes the mail search. Without a term, every
                                        // appointment in range is accepted.
                                        bool calMatch = (item.Subject ?? "").IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0
                                            || (item.RequiredAttendees ?? "").IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0
                                            || (item.Organizer ?? "").IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0
                                            || (item.Categories ?? "").IndexOf(wert, StringComparison.OrdinalIgnoreCase) >= 0;
                                        if (calMatch) foundApps.Add(item);
                                    }
                                    else foundApps.Add(item);
                                }
                                item = calFiltered.GetNext() as Outlook.AppointmentItem;
                            }
                        }
                        catch { }
                    }
                    calCount = foundApps.Count;
                    if (foundApps.Count > 0)
                    {
                        // Results from several calendars are merged and re-sorted by start so the
                        // listing is chronological across stores.
                        foundApps = foundApps.OrderBy(a => a.Start).ToList();
                        // The header shows bis with the date format only, so the 23:59:59 end
                        // prints as the last chosen day.
                        inhalt.AppendLine(string.Format("=== {0} TERMINE ({1:dd.MM.yyyy} - {2:dd.MM.yyyy}) ===", foundApps.Count, von, bis));
                        foreach (Outlook.AppointmentItem a in foundApps)
                        {
                            try
                            {
                                // Category, location, attendees, the all-day flag and a
                                // 300-character body are added only when present. A failure on one
                                // appointment skips just that one.
                                inhalt.AppendLine(string.Format("--- {0:dd.MM.yyyy HH:mm} - {1:HH:mm} | {2} ---", a.Start, a.End, a.Subject));
                                if (!string.IsNullOrWhiteSpace(a.Categories)) inhalt.AppendLine("Kategorie(n): " + a.Categories);
                                if (!string.IsNullOrWhiteSpace(a.Location)) inhalt.AppendLine("Ort: " + a.Location);
                                if (!string.IsNullOrWhiteSpace(a.RequiredAttendees)) inhalt.AppendLine("Teilnehmer: " + a.RequiredAttendees);
                                if (a.AllDayEvent) inhalt.AppendLine("Ganztägig");
                                if (!string.IsNullOrWhiteSpace(a.Body)) inhalt.AppendLine(TrimBody(a.Body, 300));
                                inhalt.AppendLine();
                            }
                            catch { }
                        }
                    }
                }

                // An empty result only sets the status; the finally block still re-enables the
                // buttons.
                if (mailCount == 0 && calCount == 0) { Invoke((Action)(() => lblStatus.Text = L("Nichts gefunden.", "Nothing found."))); return; }
                // Blanks and repeats are dropped, so the names A, A and an empty name yield "A".
                _currentActionAccount = string.Join(", ", usedAccounts.Where(a => !string.IsNullOrEmpty(a)).Distinct());
                Invoke((Action)(() => lblStatus.Text = string.Format("⌕ {0} Mails, {1} Termine, analysiere...", mailCount, calCount)));
                string all = inhalt.ToString();
                // The text is cut at 90000 characters with a marker appended. The cut can fall in
                // the middle of an item.
                if (all.Length > 90000) all = all.Substring(0, 90000) + "\n[...]";
                string userName = Globals.ThisAddIn.GetCurrentUserName();
                // The prompt is built as: user name and counts, then an instruction to list each
                // item chronologically, then the question, then formatting rules, then the
                // collected data.
                await CallClaudeStreaming(
                    string.Format("Analysiere die folgenden Daten für {0} ({1} E-Mails, {2} Termine).\n\n", userName, mailCount, calCount) +
                    "WICHTIG: Liste zuerst JEDEN gefundenen Termin bzw. jede gefundene Mail einzeln und chronologisch auf (Datum, Betreff, ggf. Teilnehmer/Absender) - keine reine thematische Zusammenfassung ohne die konkreten Einzeldaten. Beantworte auf Basis dieser Auflistung anschließend die folgende Frage.\n\n" +
                    "AUFGABE: " + frage + "\n\n" +
                    "Kein Markdown. Strukturierte, klare Antwort auf Deutsch. Gliedere JEDEN Abschnitt (auch Fließtext wie eine Gesamtbewertung) in mehrere kurze Absätze mit jeweils nur 1-3 Sätzen, getrennt durch Leerzeile - kein langer zusammenhängender Textblock.\n\n" +
                    all);
                // After the awaited call, whatever txtResult holds is placed into a new draft. Any
                // failure here is swallowed, so it never replaces the status text with an error.
                try {
                    Outlook.MailItem draft = (Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);
                    draft.Subject = "Analyse: Mails/Kalender";
                    draft.Display(System.Type.Missing);
                    InsertTextViaWordEditor(draft, txtResult.Text);
                } catch { }
            }
            catch (Exception ex) { Invoke((Action)(() => lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message))); }
            finally { Invoke((Action)(() => SetButtonsEnabled(true))); }
        }

    }
}
