/*
 * Handles the task pane's mail buttons for forwarding, rating importance, quick replies, composing
 * new mail and reading attachments. Most handlers follow the same path: check the API key, take
 * the current mail, record the account and feature name in shared fields, call ResetMode, then
 * build a German prompt. The result comes back either through CallClaudeStreaming into txtResult
 * or through a direct request. That text is then read back from txtResult.Text and put into a
 * newly opened Outlook item, so the await must finish before the text is read. Errors go to
 * lblStatus or txtResult, and the handlers that disable buttons re-enable them in a finally block.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // ----------------------------------------------------------------
        // Mail weiterleiten
        // ----------------------------------------------------------------
        private async void btnForward_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail();
            if (mail == null) return;
            // The dialog returns a name and an optional note. A blank or whitespace name cancels
            // here, before ResetMode or any shared field has changed.
            var namePrompt = ShowNamePromptDialog();
            string recipientName = namePrompt.name;
            string keywords = namePrompt.hinweis;
            if (string.IsNullOrWhiteSpace(recipientName)) return;

            ResetMode();
            lblStatus.Text = L("✉ Generiere Weiterleitungstext...", "✉ Generating forward text...");
            // The account and feature name are stored in fields shared by the handlers of this
            // class, so they describe the most recent action.
            _currentActionAccount = GetAccountForMail(mail);
            string currentUser = Globals.ThisAddIn.GetCurrentUserName();
            _currentFeature = "Mail weiterleiten";
            // A missing note is stored as an empty string, never null.
            _lastUserInput = keywords ?? "";
            string body;
            try
            {
                // The HTML body is preferred and converted to plain text. An empty HTMLBody falls
                // back to Body, and any exception while reading or converting also falls back to
                // Body.
                string htmlForText = mail.HTMLBody ?? "";
                body = string.IsNullOrEmpty(htmlForText) ? (mail.Body ?? "") : HtmlToPlainText(htmlForText);
            }
            catch { body = mail.Body ?? ""; }

            // The keyword line is added only when keywords are present. For example, a note of
            // "Freitag" appends a line asking for "Freitag" to appear in the text.
            string extra = string.IsNullOrEmpty(keywords) ? "" : "\nDiese Stichworte/Inhalte sollen zusätzlich vorkommen: " + keywords + "\n";

            // The streamed answer lands in txtResult, and the forward below reads it from there
            // after the await completes.
            await CallClaudeStreaming(
                LangInstruction(mail.Subject, body) + "\n\n" +
                currentUser + " möchte die folgende E-Mail an " + recipientName + " weiterleiten und schreibt dazu ein paar kurze, persönliche einleitende Worte.\n" +
                "Fasse den Inhalt der Mail in 2-4 Sätzen zusammen und adressiere den Text direkt an " + recipientName + " (z.B. mit einer passenden Anrede).\n" +
                "Gliedere den GESAMTEN Text in viele kurze Absätze mit jeweils nur 1-2 Sätzen, getrennt durch eine Leerzeile (Anrede separat, kurzer persönlicher Kommentar separat, und auch die Zusammenfassung selbst auf mehrere kurze Absätze verteilt statt in einem Block). Kein Absatz soll mehr als 2 Sätze enthalten.\n" +
                "Kein Betreff, kein Markdown. Schreibe keinen Abschlussgruß, die Signatur übernimmt das.\n" +
                extra +
                "\nAbsender der Original-Mail: " + mail.SenderName + "\nBetreff: " + mail.Subject + "\n\n" + body);

            try
            {
                // The forward is created only after generation finishes. It is displayed before
                // the text goes in, and the original mail is passed to WithFooter.
                Outlook.MailItem forward = mail.Forward();
                forward.Display();
                InsertTextViaWordEditor(forward, WithFooter(txtResult.Text, false, mail));
                lblStatus.Text = L("Weiterleitung geöffnet.", "Forward window opened.");
            }
            catch (Exception ex)
            {
                // A failure here only changes the status label. The generated text stays in
                // txtResult, so it can still be copied.
                lblStatus.Text = L("Fehler: ", "Error: ") + ex.Message;
            }
        }

        // ----------------------------------------------------------------
        // Wichtigkeit
        // ----------------------------------------------------------------
        private async void btnWichtigkeit_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail();
            if (mail == null) return;
            _currentActionAccount = GetAccountForMail(mail);

            ResetMode();
            lblStatus.Text = L("Bewerte Wichtigkeit...", "Assessing importance...");
            _currentFeature = "Wichtigkeit bewerten";
            string currentUser = Globals.ThisAddIn.GetCurrentUserName();
            string body = "";
            try
            {
                string htmlForText = mail.HTMLBody ?? "";
                body = string.IsNullOrEmpty(htmlForText) ? (mail.Body ?? "") : HtmlToPlainText(htmlForText);
            }
            catch { body = mail.Body ?? ""; }

            // The labels and priority words follow the UI language through L. The prompt asks the
            // model to keep these labels unchanged so the regex below can find them. With an
            // English UI, the expected answer looks like "Priority: High".
            string kwPriority = L("Priorität", "Priority");
            string kwReason = L("Begründung", "Reason");
            string kwHigh = L("Hoch", "High");
            string kwNormal = L("Normal", "Normal");
            string kwLow = L("Niedrig", "Low");

            await CallClaudeStreaming(
                LangInstruction(mail.Subject, body) + "\n\n" +
                "Bewerte, wie wichtig/dringend diese E-Mail für " + currentUser + " ist.\n" +
                "Antworte IMMER exakt in diesem Format, die Wörter '" + kwPriority + ":' und '" + kwReason + ":' bleiben dabei immer auf " + L("Deutsch", "Englisch") + ", unabhängig von der Sprache der Mail:\n" +
                kwPriority + ": " + kwHigh + "/" + kwNormal + "/" + kwLow + "\n" + kwReason + ": <1-2 kurze Sätze, in der Sprache der Original-Mail>\nKein Markdown.\n\n" +
                "Absender: " + mail.SenderName + "\nBetreff: " + mail.Subject + "\n\n" + body);

            // Falls back to the UI-language word for Normal when no priority can be parsed, and is
            // then used for the summary mail.
            string applied = kwNormal;
            try
            {
                // The label must equal kwPriority, but the value may be any of the five words in
                // either language, case-insensitive. For example, "Priority: high" matches with an
                // English UI and captures "high". The same text does not match with a German UI,
                // whose label is "Priorität".
                var m = Regex.Match(txtResult.Text, Regex.Escape(kwPriority) + @":\s*(Hoch|Normal|Niedrig|High|Low)", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    applied = m.Groups[1].Value;
                    // Lower-casing lets "Hoch", "HIGH" and "high" map alike. Any word that is
                    // neither high nor low, meaning only "normal", becomes olImportanceNormal.
                    string priorityWord = applied.ToLowerInvariant();
                    bool high = priorityWord == "hoch" || priorityWord == "high";
                    bool low = priorityWord == "niedrig" || priorityWord == "low";
                    mail.Importance = high ? Outlook.OlImportance.olImportanceHigh
                                     : low ? Outlook.OlImportance.olImportanceLow
                                     : Outlook.OlImportance.olImportanceNormal;
                    // Save writes the new importance to the stored item. Without it the change
                    // would stay only on the open object.
                    mail.Save();
                    // The status changes only on a match. Otherwise it keeps the text that
                    // CallClaudeStreaming left.
                    lblStatus.Text = L("Fertig. Wichtigkeit in Outlook gesetzt: ", "Done. Importance set in Outlook: ") + m.Groups[1].Value + ".";
                }
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }

            // Zeigt das Ergebnis zusätzlich in einem neuen Mail-Fenster an.
            try
            {
                // A summary mail is created whether or not parsing succeeded. In it, applied holds
                // the word exactly as the model wrote it, or the fallback.
                Outlook.MailItem newItem = (Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);
                newItem.Subject = L("Wichtigkeit", "Importance") + ": " + mail.Subject;
                newItem.Display();
                // Waits 600 ms after Display before inserting the priority. Any exception while
                // creating or filling this window is swallowed.
                await Task.Delay(600);
                InsertPriorityIntoHtmlBody(newItem, applied, txtResult.Text);
            }
            catch { }
        }

        // ----------------------------------------------------------------
        // Schnellantworten
        // ----------------------------------------------------------------
        private async void btnQuickReply_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            var mail = GetCurrentMail();
            if (mail == null) return;
            _currentActionAccount = GetAccountForMail(mail);

            ResetMode();
            // Buttons are disabled here, and the finally block re-enables them on every path,
            // including the early returns below.
            SetButtonsEnabled(false);
            lblStatus.Text = L("⚡ Generiere...", "⚡ Generating...");
            txtResult.Text = "";
            try
            {
                string currentUser = Globals.ThisAddIn.GetCurrentUserName();
                // This prompt uses the raw Body instead of the HTML conversion used elsewhere. The
                // body text is passed through TrimBody with a limit of 10000.
                string prompt =
                    LangInstruction(mail.Subject, mail.Body) + "\n\n" +
                    "Generiere 3 kurze Antworten für " + currentUser + ".\n" +
                    "Option 1: freundlich\nOption 2: direkt\nOption 3: formell\n" +
                    "Jede max. 3 Sätze, kein Markdown. Schreibe keinen Abschlussgruß, die Signatur übernimmt das.\n" +
                    "NUR JSON: [\"A1\",\"A2\",\"A3\"]\n\n" +
                    "Mail von " + mail.SenderName + ":\n" +
                    "Betreff: " + mail.Subject + "\n" +
                    TrimBody(mail.Body ?? "", 10000);

                // Unlike the other handlers, this one sends a single non-streaming request capped
                // at 1024 tokens. The whole JSON answer is needed before the replies can be split.
                var request = CreateClaudeRequest(JsonConvert.SerializeObject(new
                {
                    model = ThisAddIn.ClaudeModel,
                    max_tokens = 1024,
                    messages = new[] { new { role = "user", content = prompt } }
                }), "Schnellantworten");

                var response = await _http.SendAsync(request);
                // The routing label is taken from the response before the body is read, and is
                // shown in the status line later.
                var routingLabel = GetRoutingLabel(response);
                string json = await response.Content.ReadAsStringAsync();
                // An HTTP error is shown in red in txtResult and the handler returns. The finally
                // block still re-enables the buttons.
                if (!response.IsSuccessStatusCode)
                {
                    string msg = BuildApiErrorMessage(response, json);
                    this.Invoke(new Action(() => { txtResult.ForeColor = Color.FromArgb(180, 0, 0); txtResult.Text = msg; lblStatus.Text = L("Fehler.", "Error."); }));
                    return;
                }

                string text = ExtractClaudeText(JObject.Parse(json));
                // Empty model output becomes "[]", so it deserializes to an empty array and ends
                // in "No replies" instead of a parse error.
                if (string.IsNullOrEmpty(text)) text = "[]";
                // Removes a leading Markdown fence with an optional language tag and a trailing
                // fence. For example, "```json\n[\"a\"]\n```" becomes "[\"a\"]".
                text = Regex.Replace(text, @"^```[\w]*\n?|\n?```$", "").Trim();

                string[] replies;
                try
                {
                    // A null result becomes an empty array. Invalid JSON only sets the status to
                    // Error and leaves txtResult empty.
                    replies = JsonConvert.DeserializeObject<string[]>(text) ?? new string[0];
                }
                catch
                {
                    lblStatus.Text = L("Fehler.", "Error.");
                    return;
                }
                if (replies.Length == 0)
                {
                    lblStatus.Text = L("Keine Antworten.", "No replies.");
                    return;
                }

                this.Invoke(new Action(() =>
                {
                    txtResult.ForeColor = Color.Black;
                    // Numbers the replies and separates them with blank lines, for example "1.
                    // A1\r\n\r\n2. A2".
                    txtResult.Text = string.Join("\r\n\r\n", replies.Select((r, i) => (i + 1) + ". " + r));
                    lblStatus.Text = L("Fertig.", "Done.") + (routingLabel == null ? "" : " " + routingLabel);
                }));
                // The replies, the source mail and the routing label are handed on, so the chosen
                // answer can be applied to that mail.
                ZeigeSchnellantworten(replies, mail, routingLabel);
                RefreshUsageDisplayAsync();
            }
            catch (Exception ex)
            {
                this.Invoke(new Action(() => { txtResult.ForeColor = Color.FromArgb(180, 0, 0); txtResult.Text = L("Fehler: ", "Error: ") + ex.Message; lblStatus.Text = L("Fehler.", "Error."); }));
            }
            finally
            {
                this.Invoke(new Action(() => SetButtonsEnabled(true)));
            }
        }

        // ----------------------------------------------------------------
        // Mail Composer
        // ----------------------------------------------------------------
        private async void btnMailComposer_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            // The account is read before the dialog and read again after it closes.
            _currentActionAccount = GetCurrentAccount();

            string newSubject = "";
            string newPrompt = "";
            using (var dlg = new Form())
            {
                dlg.Text = L("Neue Mail schreiben", "Write New Email");
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.AutoSize = true;
                dlg.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                dlg.AutoScaleMode = AutoScaleMode.None;
                dlg.Padding = new Padding(12, 10, 12, 10);

                var stack = DialogStapel();
                var table = DialogTabelle();
                var txtSubj = new TextBox { Width = 340, Font = new Font("Segoe UI", 9f), TabIndex = 0 };
                DialogZeile(table, L("Betreff:", "Subject:"), txtSubj, false);
                stack.Controls.Add(table);

                stack.Controls.Add(DialogText(L("Was soll die Mail enthalten?", "What should the email contain?"), true, 0));
                var txtAnw = new TextBox { Width = 430, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9f), TabIndex = 1, Margin = new Padding(0, 2, 0, 4) };
                txtAnw.Height = txtAnw.PreferredHeight * 6;
                stack.Controls.Add(txtAnw);

                var btnGen = DialogKnopf(L("Generieren", "Generate"), Color.FromArgb(0, 120, 212)); btnGen.DialogResult = DialogResult.OK;
                var btnCan = DialogKnopf(L("Abbrechen", "Cancel"), null);              btnCan.DialogResult = DialogResult.Cancel;
                // Enter in the subject box moves focus to the instructions instead of being typed.
                // SuppressKeyPress keeps the key from reaching the text box.
                txtSubj.KeyDown += (s, ev) => {
                    if (ev.KeyCode == Keys.Return)
                    {
                        ev.SuppressKeyPress = true;
                        txtAnw.Focus();
                    }
                };
                stack.Controls.Add(DialogKnopfzeile(btnCan, btnGen));

                dlg.Controls.Add(stack);
                dlg.CancelButton = btnCan;

                // Cancel or closing the dialog returns with nothing changed. The subject is
                // optional, but empty instructions stop here with a status message.
                if (DialogAnzeigen(dlg) != DialogResult.OK) return;
                if (string.IsNullOrWhiteSpace(txtAnw.Text))
                {
                    lblStatus.Text = L("Bitte Anweisung eingeben.", "Please enter instructions.");
                    return;
                }
                newSubject = txtSubj.Text.Trim();
                newPrompt = txtAnw.Text.Trim();
            }

            ResetMode();
            // The new-mail mode and subject are set before streaming starts, because there is no
            // source mail for this feature.
            _newMailMode = true;
            _newMailSubject = newSubject;
            _currentActionAccount = GetCurrentAccount();
            _lastUserInput = newPrompt ?? "";
            _currentFeature = "Neue Mail schreiben";
            string myName = Globals.ThisAddIn.GetCurrentUserName();
            // The output language follows the UI language, since there is no incoming mail to
            // detect it from.
            string lang = L("Deutsch","Englisch");
            await CallClaudeStreaming(
                "Schreibe eine professionelle E-Mail auf " + lang + " von " + myName + ".\n" +
                (string.IsNullOrEmpty(newSubject) ? "" : "Betreff: " + newSubject + "\n") +
                "Inhalt: " + newPrompt +
                "\nBeginne mit Anrede, kein Betreff im Text, kein Markdown. Schreibe keinen Abschlussgruß, die Signatur übernimmt das.");

            try
            {
                Outlook.MailItem window = (Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);
                if (!string.IsNullOrEmpty(newSubject)) window.Subject = newSubject;
                window.Display();
                // Waits 300 ms after Display before inserting. No source mail is passed to
                // WithFooter here, so it gets null.
                await Task.Delay(300);
                InsertTextViaWordEditor(window, WithFooter(txtResult.Text, false, null));
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }
        }

        // ----------------------------------------------------------------
        // Anhang lesen
        // ----------------------------------------------------------------
        // Nach erfolgreichem Lesen: Ergebnis in normaler Farbe von oben zeigen.
        private void FinalizeAttachmentResult()
        {
            // Resets the error color and scrolls to the start, so a long summary is shown from its
            // first line.
            txtResult.ForeColor = SystemColors.WindowText;
            txtResult.SelectionStart = 0;
            txtResult.ScrollToCaret();
        }

        private async void btnAttachmentRead_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            var mail = GetCurrentMail(); if (mail == null) return;
            _currentActionAccount = GetAccountForMail(mail);
            // Outlook's Attachments collection is 1-based. A single attachment is taken directly.
            // Otherwise the dialog chooses one, and a null result cancels.
            if (mail.Attachments.Count == 0) { lblStatus.Text = L("Keine Anhänge.", "No attachments."); return; }

            Outlook.Attachment selected = mail.Attachments.Count == 1
                ? mail.Attachments[1]
                : ShowAttachmentDialog(mail.Attachments);
            if (selected == null) return;

            // The extension is lower-cased before the whitelist check. "Report.PDF" passes as
            // ".pdf", while ".xlsx" is rejected with a German-only message.
            string ext = System.IO.Path.GetExtension(selected.FileName).ToLower();
            string[] supported = { ".pdf", ".docx", ".doc", ".txt", ".csv", ".md" };
            if (!supported.Contains(ext)) { lblStatus.Text = "'" + ext + "' nicht unterstützt."; return; }

            ResetMode();
            SetButtonsEnabled(false);
            lblStatus.Text = L("▤ Lese...", "▤ Reading...");
            txtResult.Text = "";
            _currentFeature = "Anhang lesen";

            // Each invalid file-name character becomes an underscore. For example, "a:b.txt"
            // becomes "a_b.txt", and two invalid characters in a row become two underscores.
            string safeName = string.Join("_", selected.FileName.Split(System.IO.Path.GetInvalidFileNameChars()));
            // A fresh GUID folder for each call keeps files with the same name from colliding. The
            // finally block deletes the whole folder recursively and ignores any failure.
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OAA_" + Guid.NewGuid().ToString("N"));
            string tempPath = System.IO.Path.Combine(tempDir, safeName);
            try
            {
                System.IO.Directory.CreateDirectory(tempDir);
                // The attachment is written to disk first, because summarizing works on the saved
                // file path. Only a successful summary leads to the result view and the result
                // mail.
                selected.SaveAsFile(tempPath);
                // FinalizeAttachmentResult is only called when reading reported success.
                if (await SummarizeAttachment(tempPath, ext, selected.FileName)) { this.Invoke(new Action(FinalizeAttachmentResult)); AnhangErgebnisAlsMail(selected); }
            }
            catch (Exception ex) { this.Invoke(new Action(() => { txtResult.ForeColor = Color.FromArgb(180, 0, 0); txtResult.Text = L("Fehler beim Lesen: ", "Error reading file: ") + ex.Message; lblStatus.Text = L("Fehler.", "Error."); })); }
            finally
            {
                try { System.IO.Directory.Delete(tempDir, true); } catch { }
                // Buttons come back only after the temporary folder has been cleaned up, on both
                // the success and the error path.
                this.Invoke(new Action(() => SetButtonsEnabled(true)));
            }
        }
    }
}
