/*
 * Rewrites the text selected in an open Outlook mail editor through a Claude request and puts the
 * result back in its place. ImproveSelectionAsync finds the active inspector and checks that it
 * holds a MailItem with a Word editor. It then reads the selection, asks for an optional
 * instruction in a modal dialog and sends the prompt. On success it calls PasteWordInMail inside
 * Invoke. Buttons stay disabled while the request runs, and every COM object gathered on the way
 * is released in the outer finally.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WordInterop = Microsoft.Office.Interop.Word;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Verbrauchsanzeige als Zusatz zur Statuszeile.
        private string UsageInfo() => string.IsNullOrEmpty(lblUsage.Text) ? "" : "  " + lblUsage.Text;

        // Den verbesserten Text an die Stelle der Auswahl setzen und ihn markiert lassen.
        private static void PasteWordInMail(string text, WordInterop.Application wordApp, WordInterop.Range bereich)
        {
            // The start is saved before Text is assigned. The selection then spans exactly the
            // inserted text, e.g. start 40 with a 12-character reply selects 40 to 52.
            int anfang = bereich.Start;
            bereich.Text = text;
            wordApp.Selection.SetRange(anfang, anfang + text.Length);
        }

        /// <summary>
        /// Returns void, so no caller sees completion or exceptions, and every outcome is reported
        /// through lblStatus instead.
        /// </summary>
        private async void ImproveSelectionAsync()
        {
            if (!CheckApiKey()) return;

            // These are declared outside the try so the outer finally can hand each one to
            // ReleaseCom, still null if an early step returned before it was set.
            object currentItem = null;
            object wordEditorObj = null;
            OutlookInterop.Inspector inspector = null;
            WordInterop.Application wordApp = null;
            WordInterop.Selection selection = null;
            WordInterop.Range selRange = null;
            WordInterop.Range targetRange = null;

            try
            {
                // Any exception from ActiveInspector is treated like having no window open, so the
                // MailItem check below reports it.
                try
                {
                    inspector = Globals.ThisAddIn.Application.ActiveInspector();
                }
                catch
                {
                    inspector = null;
                }

                if (inspector != null)
                {
                    try { currentItem = inspector.CurrentItem; } catch { currentItem = null; }
                }

                // A null item also fails this type test, so a missing inspector and a non-mail
                // item get the same message.
                if (!(currentItem is OutlookInterop.MailItem))
                {
                    lblStatus.Text = L("Bitte zuerst ein Mail-Fenster (Antwort/Neue Mail) öffnen.", "Please open a mail window first (Reply/New Email).");
                    return;
                }

                inspector.Activate();

                wordEditorObj = inspector.WordEditor;
                if (!(wordEditorObj is WordInterop.Document wordEditorDoc))
                {
                    lblStatus.Text = L("Konnte das Mail-Fenster nicht lesen.", "Could not read the mail window.");
                    return;
                }

                wordApp = wordEditorDoc.Application;
                selection = wordApp.Selection;
                var selectedText = selection?.Text ?? "";

                // Selections with fewer than two non-blank characters, such as " x ", are
                // rejected.
                if (string.IsNullOrWhiteSpace(selectedText) || selectedText.Trim().Length < 2)
                {
                    lblStatus.Text = L("Bitte zuerst einen Textabschnitt im Mail-Fenster markieren.", "Please select a text passage in the mail window first.");
                    return;
                }

                selRange = selection.Range;
                // The target is fixed as its own range, separate from the Selection object, and it
                // is the range later used for the paste.
                targetRange = selRange.Duplicate;

                string userInstr;
                using (var adjustDialog = new Form
                {
                    Text = L("Markierten Text verbessern", "Improve Selected Text"),
                    Width = 480,
                    Height = 260,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    MaximizeBox = false,
                    MinimizeBox = false
                })
                {
                    var lblInstr = new Label { Text = L("Anweisung (optional, leer = nur Formulierung verbessern):", "Instructions (optional, leave empty to just improve wording):"), Left = 12, Top = 14, Width = 418, Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold) };
                    var txtAdjustInstr = new TextBox { Left = 12, Top = 38, Width = 418, Height = 120, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Font = new System.Drawing.Font("Segoe UI", 9F), TabIndex = 0 };
                    var btnAdjustGo = new Button { Text = L("Generieren", "Generate"), Left = 238, Top = 172, Width = 110, Height = 32, BackColor = System.Drawing.Color.FromArgb(0, 120, 212), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Segoe UI", 9F), DialogResult = DialogResult.OK };
                    var btnAdjustCancel = new Button { Text = L("Abbrechen", "Cancel"), Left = 356, Top = 172, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
                    StyleFlatButton(btnAdjustCancel, System.Drawing.Color.FromArgb(235, 235, 235), System.Drawing.Color.FromArgb(30, 30, 30));
                    adjustDialog.Controls.AddRange(new System.Windows.Forms.Control[] { lblInstr, txtAdjustInstr, btnAdjustGo, btnAdjustCancel });
                    adjustDialog.CancelButton = btnAdjustCancel;
                    adjustDialog.AcceptButton = btnAdjustGo;
                    // Cancelling returns before the buttons are disabled, and the outer finally
                    // still releases the COM objects.
                    if (DialogAnzeigen(adjustDialog) != DialogResult.OK) return;
                    var adjustInstruction = txtAdjustInstr.Text.Trim();
                    // An empty instruction falls back to a default asking for better wording with
                    // the same meaning and language.
                    userInstr = string.IsNullOrEmpty(adjustInstruction) ? "Verbessere die Formulierung, behalte Sinn und Sprache bei." : adjustInstruction;
                }

                SetButtonsEnabled(false);
                lblStatus.Text = L("✏ Passe Auswahl an...", "✏ Adjusting selection...");

                try
                {
                    try
                    {
                        // The prompt is the LangInstruction prefix, then the instruction, then a
                        // demand for plain text only, then the selected text itself.
                        var adjustPrompt = LangInstruction("", selectedText) +
                            "\n\nPasse den folgenden markierten Textabschnitt an: " + userInstr +
                            "\nGib AUSSCHLIESSLICH den angepassten Text zurück, keine Erklärungen, keine Anführungszeichen, kein Markdown." +
                            "\n\nText:\n" + selectedText;

                        // The reply is capped at 1024 tokens.
                        var adjustRequest = CreateClaudeRequest(JsonConvert.SerializeObject(new
                        {
                            model = ThisAddIn.ClaudeModel,
                            max_tokens = 1024,
                            messages = new[] { new { role = "user", content = adjustPrompt } }
                        }), "Auswahl anpassen");
                        var adjustResponse = await _http.SendAsync(adjustRequest);
                        var adjustRouting = GetRoutingLabel(adjustResponse);
                        var adjustBody = await adjustResponse.Content.ReadAsStringAsync();

                        // On an error status the built message is shown and the method returns,
                        // and the inner finally still re-enables the buttons.
                        if (!adjustResponse.IsSuccessStatusCode)
                        {
                            var msg = BuildApiErrorMessage(adjustResponse, adjustBody);
                            Invoke(new Action(() => { lblStatus.Text = "⚠ " + msg; }));
                            return;
                        }

                        // JObject.Parse throws on a body that is not JSON, and that case lands in
                        // the catch below.
                        var newText = ExtractClaudeText(JObject.Parse(adjustBody));

                        if (string.IsNullOrEmpty(newText))
                        {
                            Invoke(new Action(() => { lblStatus.Text = "⚠ " + L("Keine Antwort erhalten.", "No answer received."); }));
                            return;
                        }

                        // The status update and the Word edit run in one Invoke. The paste goes
                        // through targetRange.Application rather than the wordApp read earlier.
                        Invoke(new Action(() =>
                        {
                            ThisAddIn.ProcessingDoneSound();
                            lblStatus.Text = "✅ " + L("Auswahl angepasst", "Selection adjusted") + adjustRouting + UsageInfo();
                            PasteWordInMail(newText, targetRange.Application, targetRange);
                        }));
                        // Not awaited, so the usage text appended just above is the value from
                        // before this refresh.
                        RefreshUsageDisplayAsync();
                    }
                    catch (Exception ex)
                    {
                        // Network, parse and Word errors all end up here as their bare message.
                        Invoke(new Action(() => { lblStatus.Text = "⚠ " + ex.Message; }));
                    }
                }
                finally
                {
                    // This runs on every exit after the buttons were disabled, including the early
                    // returns inside the inner try.
                    Invoke(new Action(() => SetButtonsEnabled(true)));
                }
            }
            finally
            {
                // Objects are released in the reverse order they were obtained, with the derived
                // ranges first and the inspector last.
                ReleaseCom(targetRange);
                ReleaseCom(selRange);
                ReleaseCom(selection);
                ReleaseCom(wordApp);
                ReleaseCom(wordEditorObj);
                ReleaseCom(currentItem);
                ReleaseCom(inspector);
            }
        }
    }
}
