/*
 * Four task-pane button handlers send either the text already in the pane or the selected Outlook
 * mail to Claude through CallClaudeStreaming, then read the result back from txtResult.Text. Each
 * one checks the API key first, builds a German prompt and awaits the streaming call. It then
 * creates a new mail, displays it, waits 300 ms and passes the result to InsertTextViaWordEditor.
 * Errors while creating that draft are swallowed, so the result still stays in the pane.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane
    {
        private async void btnShorten_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            // Existing pane text is shortened only outside translation and new-mail mode.
            // Otherwise, or when the pane is empty, control falls through to shortening the
            // selected mail.
            if (!string.IsNullOrWhiteSpace(txtResult.Text) && !_translationMode && !_newMailMode)
            {
                // Copied before the await so the prompt holds the pane text as it was at click
                // time.
                string existingText = txtResult.Text;
                lblStatus.Text = L("✂ Kürze...", "✂ Shortening...");
                _currentFeature = "Text kürzen";

                await CallClaudeStreaming("Kürze den folgenden Text auf das Wesentliche.\nMax. 40%, wichtige Infos behalten, Sprache des Textes beibehalten, kein Markdown.\n\nText:\n" + existingText);
                // Any failure while creating or filling the draft is ignored, and the shortened
                // text remains in txtResult.
                try
                {
                    MailItem mail = (MailItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olMailItem);
                    mail.Subject = L("Gekürzter Text", "Shortened Text");
                    mail.Display();
                    // The pause gives the displayed window time to open before
                    // InsertTextViaWordEditor writes into it.
                    await Task.Delay(300);
                    InsertTextViaWordEditor(mail, txtResult.Text);
                    // Drops the local reference to the COM mail object once the text is inserted.
                    mail = null;
                }
                catch { }
                // Stops here so the selected-mail path below does not run as well.
                return;
            }

            var selectedMail = GetCurrentMail();
            if (selectedMail == null) return;

            // Stores the selected mail's account in _currentActionAccount before ResetMode runs.
            _currentActionAccount = GetAccountForMail(selectedMail);
            ResetMode();
            lblStatus.Text = L("✂ Kürze Mail...", "✂ Shortening email...");
            _currentFeature = "Mail kürzen";

            string mailBody = "";
            try
            {
                // HTML is preferred and converted to plain text. An empty HTMLBody falls back to
                // Body, and if reading HTMLBody throws, the catch also uses Body.
                string html = selectedMail.HTMLBody ?? "";
                mailBody = string.IsNullOrEmpty(html) ? (selectedMail.Body ?? "") : HtmlToPlainText(html);
            }
            catch { mailBody = selectedMail.Body ?? ""; }

            // LangInstruction gets the subject and body ahead of the fixed instruction. The
            // sender's name is placed in front of the body.
            await CallClaudeStreaming(LangInstruction(selectedMail.Subject, mailBody) + "\n\nKürze die folgende E-Mail auf das Wesentliche.\nFloskeln entfernen, Anrede und Grußformel behalten, kein Markdown.\n\nMail von " + selectedMail.SenderName + ":\n" + mailBody);
            try
            {
                MailItem mail = (MailItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olMailItem);
                mail.Subject = L("Gekürzt", "Shortened") + ": " + selectedMail.Subject;
                mail.Display();
                await Task.Delay(300);
                InsertTextViaWordEditor(mail, txtResult.Text);
                mail = null;
            }
            catch { }

            selectedMail = null;
        }

        private async void btnSummarize_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            var mail = GetCurrentMail();
            if (mail == null) return;

            // Stores the account of the mail being summarized in _currentActionAccount, as the
            // other mail-based handlers do.
            _currentActionAccount = GetAccountForMail(mail);
            ResetMode();
            _currentFeature = "Mail zusammenfassen";

            string mailBody = "";
            try
            {
                string html = mail.HTMLBody ?? "";
                mailBody = string.IsNullOrEmpty(html) ? (mail.Body ?? "") : HtmlToPlainText(html);
            }
            catch { mailBody = mail.Body ?? ""; }

            // Asks for three to five lines with one point per line and no bullet characters, so
            // the result can go into the draft as plain text.
            await CallClaudeStreaming(LangInstruction(mail.Subject, mailBody) + "\n\nFasse die E-Mail in 3-5 kurzen Punkten zusammen. Jeden Punkt in eine eigene Zeile schreiben (durch Zeilenumbruch getrennt), kein Markdown, keine Sternchen oder Aufzählungszeichen.\n\nAbsender: " + mail.SenderName + "\nBetreff: " + mail.Subject + "\n\n" + mailBody);
            try
            {
                MailItem newMail = (MailItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olMailItem);
                newMail.Subject = "Zusammenfassung: " + mail.Subject;
                newMail.Display();
                await Task.Delay(300);
                InsertTextViaWordEditor(newMail, txtResult.Text);
                newMail = null;
            }
            catch { }
            mail = null;
        }

        private async void btnThread_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;

            var mail = GetCurrentMail();
            if (mail == null) return;

            _currentActionAccount = GetAccountForMail(mail);
            ResetMode();
            // Only this handler disables the buttons itself. The finally block re-enables them
            // even if streaming or prompt building throws.
            SetButtonsEnabled(false);
            lblStatus.Text = L("☰ Lese Mail (kompletter Verlauf)...", "☰ Reading email (full history)...");
            txtResult.Text = "";
            _currentFeature = "Thread zusammenfassen";

            try
            {
                string mailBody = "";
                try
                {
                    string html = mail.HTMLBody ?? "";
                    mailBody = string.IsNullOrEmpty(html) ? (mail.Body ?? "") : HtmlToPlainText(html);
                }
                catch { mailBody = mail.Body ?? ""; }

                // N0 formats the length with group separators, for example 12345 becomes "12,345"
                // in an English culture.
                lblStatus.Text = $"☰ {mailBody.Length:N0} Zeichen gelesen, analysiere...";

                // The prompt says the newest message is on top with quoted history below, and asks
                // for a summary from oldest to newest under four headings.
                await CallClaudeStreaming(LangInstruction(mail.Subject, mailBody) + "\n\nDie folgende E-Mail enthält eine komplette E-Mail-Kommunikation (die neueste Nachricht oben, darunter die zitierte Verlaufshistorie mit älteren Nachrichten).\n\nFasse den GESAMTEN Verlauf chronologisch von ALT nach NEU zusammen:\n\n1. Thema\n2. Verlauf (chronologisch, alle Nachrichten berücksichtigen)\n3. Entscheidungen\n4. Aktueller Stand\n\nJeden der vier Punkte klar durch Zeilenumbrüche voneinander trennen, kein Markdown, keine Sternchen.\n\nBetreff: " + mail.Subject + "\n\n" + mailBody);
                try
                {
                    MailItem newMail = (MailItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olMailItem);
                    newMail.Subject = "Thread-Zusammenfassung: " + mail.Subject;
                    newMail.Display();
                    await Task.Delay(300);
                    InsertTextViaWordEditor(newMail, txtResult.Text);
                    newMail = null;
                }
                catch { }
            }
            catch (System.Exception ex)
            {
                // Invoke runs the label update on the control's UI thread.
                this.Invoke(new System.Action(() => {
                    lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message);
                }));
            }
            finally
            {
                this.Invoke(new System.Action(() => { SetButtonsEnabled(true); }));
            }
            mail = null;
        }

        private async void btnTone_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            // Tone only rewrites text already in the pane, so an empty or whitespace-only pane
            // stops here with a hint.
            if (string.IsNullOrWhiteSpace(txtResult.Text)) { lblStatus.Text = L("Bitte zuerst Text generieren.", "Please generate text first."); return; }

            int toneIdx = cmbTone.SelectedIndex;
            // With no selection SelectedIndex is -1, which maps to the first tone. The label then
            // falls back to ToneLabelsDe[0].
            if (toneIdx < 0) toneIdx = 0;
            string toneLabel = cmbTone.SelectedItem?.ToString() ?? ToneLabelsDe[0];
            lblStatus.Text = L("Ton", "Tone") + ": " + toneLabel + "...";

            // An index beyond ToneInstructions, for example 5 with four entries, builds a generic
            // instruction from the label instead.
            string toneInstr = (toneIdx >= 0 && toneIdx < ToneInstructions.Length)
                ? ToneInstructions[toneIdx]
                : "Schreibe in einem " + toneLabel + " Ton um.";

            _currentFeature = "Ton anpassen: " + toneLabel;

            // txtResult.Text is read when the prompt string is built, before the streaming call
            // starts.
            await CallClaudeStreaming(toneInstr + "\nBehalte Inhalt UND Sprache des Ausgangstextes bei. Kein Markdown. Schreibe keinen Abschlussgruß, die Signatur übernimmt das.\n\nText:\n" + txtResult.Text);
            try
            {
                MailItem mail = (MailItem)Globals.ThisAddIn.Application.CreateItem(OlItemType.olMailItem);
                mail.Subject = L("Ton", "Tone") + ": " + toneLabel;
                mail.Display();
                await Task.Delay(300);
                InsertTextViaWordEditor(mail, txtResult.Text);
                mail = null;
            }
            catch { }
        }
    }
}
