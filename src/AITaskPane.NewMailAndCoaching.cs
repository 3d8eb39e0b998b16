/*
 * Adds model-backed features and an archive call to the Outlook task pane. ResolveSearchTerms
 * turns a user question into at most four space-separated full-text search terms. The action-item
 * handler has CallClaudeStreaming extract action items, then copies txtResult.Text into a newly
 * displayed mail. The coaching handler sends the draft in txtResult for feedback and shows it
 * through ZeigeCoaching. CallArchiveApi posts JSON with the stored archive credentials, reads the
 * reply in chunks while reporting progress, and returns either parsed JSON or an error message
 * rather than throwing.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Archiv-Suchbegriffe ermitteln - Claude formuliert die Volltext-Suchbegriffe
        // aus der Nutzerfrage.
        private async Task<string> ResolveSearchTerms(string frage)
        {
            // The prompt asks for bare terms only, because the reply is split on whitespace and
            // used directly as the search string. All terms are ANDed, so fewer terms give wider
            // results.
            string prompt = "Aus der folgenden Frage sollen Suchbegriffe für eine Volltextsuche in einem Mailarchiv werden.\n" +
                "Antworte NUR mit den Suchbegriffen, getrennt durch Leerzeichen, ohne Anführungszeichen, ohne Erklärung, höchstens vier Begriffe.\n" +
                "Nimm Eigennamen, Firmennamen, Produktnamen und Fachbegriffe. Lass Füllwörter, Fragewörter und allgemeine Wörter wie 'Mail' oder 'Anfrage' weg.\n" +
                "Alle Begriffe werden mit UND verknüpft - im Zweifel lieber weniger.\n\n" +
                "Frage: " + frage;

            JObject req = new JObject();
            req["model"] = ThisAddIn.ClaudeModel;
            // Caps the reply at 100 tokens, since only a few short words are expected.
            req["max_tokens"] = 100;
            req["messages"] = new JArray(new JObject { ["role"] = "user", ["content"] = prompt });

            HttpRequestMessage httpReq = CreateClaudeRequest(req.ToString(), "Mailarchiv: Suchbegriffe");
            var response = await _http.SendAsync(httpReq);
            string responseString = await response.Content.ReadAsStringAsync();
            // A non-success status yields an empty string rather than an exception. There is no
            // try here, so exceptions from SendAsync still reach the caller.
            if (!response.IsSuccessStatusCode) return "";

            // Null text becomes "", so the split below yields nothing and the method returns "".
            string text = ExtractClaudeText(JObject.Parse(responseString)) ?? "";
            // Anführungszeichen und Kommas entfernen, höchstens vier Begriffe übernehmen
            string[] woerter = text.Replace("\"", " ").Replace(",", " ")
                                   .Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Example: the reply "Müller, Angebot, Q3, Preise, Rabatt" has its commas turned into
            // spaces, splits into five words, and returns "Müller Angebot Q3 Preise".
            return string.Join(" ", woerter.Take(4));
        }

        // -----------------------------------------------------------------------
        // Action-Items -> als neue E-Mail erstellen.
        // -----------------------------------------------------------------------
        private async void btnActionItems_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            Outlook.MailItem mail = GetCurrentMail();
            if (mail == null) return;

            _currentActionAccount = GetAccountForMail(mail);
            ResetMode();
            lblStatus.Text = L("Extrahiere Aktionspunkte...", "Extracting action items...");
            _currentFeature = "Aktionspunkte";

            string userName = Globals.ThisAddIn.GetCurrentUserName();
            string cleanBody = "";
            // Prefers the HTML body, converted by HtmlToPlainText. An empty HTML body, or any
            // exception while reading or converting it, falls back to the plain Body.
            try
            {
                string htmlBody = mail.HTMLBody ?? "";
                cleanBody = string.IsNullOrEmpty(htmlBody) ? (mail.Body ?? "") : HtmlToPlainText(htmlBody);
            }
            catch { cleanBody = mail.Body ?? ""; }

            // The target language comes from L, the same switch used for UI strings, so the output
            // follows the pane's language rather than the mail's.
            string zielSprache = L("Deutsch", "Englisch");
            // Awaited because the new mail below takes its body from txtResult.Text, so this call
            // has to finish first.
            await CallClaudeStreaming(
                "WICHTIG - SPRACHE: Antworte AUSSCHLIESSLICH auf " + zielSprache + ", unabhängig von der Sprache der Original-Mail. " +
                "Diese Sprachregel hat Vorrang vor allen anderen Anweisungen.\n\n" +
                "Analysiere die E-Mail und extrahiere Aktionspunkte für " + userName + ".\n" +
                "Nummerierte Liste: Was tun, Deadline, Priorität.\nKein Markdown. Falls keine: '" + L("Keine Aktionspunkte gefunden.", "No action items found.") + "'\n\n" +
                "Absender: " + mail.SenderName + "\nBetreff: " + mail.Subject + "\n\n" + cleanBody);

            // Any failure while creating or filling the mail is swallowed, and the result stays
            // only in the pane.
            try
            {
                Outlook.MailItem neueMail = (Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);
                neueMail.Subject = L("Aktionspunkte", "Action Items") + ": " + mail.Subject;
                neueMail.Display();
                // Pauses 300 ms after Display so the newly opened inspector exists before text is
                // inserted through its editor.
                await Task.Delay(300);
                InsertTextViaWordEditor(neueMail, txtResult.Text);
            }
            catch { }
        }

        // Coaching: Feedback zu Ton, Klarheit und Wirkung des aktuellen Entwurfs
        private async void btnCoaching_Click(object sender, EventArgs e)
        {
            if (!CheckApiKey()) return;
            string entwurf = txtResult.Text;
            // This check runs before the buttons are disabled, so returning early here needs no
            // re-enabling.
            if (string.IsNullOrWhiteSpace(entwurf))
            {
                lblStatus.Text = L("Bitte zuerst einen Entwurf erzeugen (z.B. Antwort schreiben).", "Please generate a draft first (e.g. Write Reply).");
                return;
            }
            // Buttons stay disabled until the finally block, which re-enables them on every path,
            // including the early returns after an API error or empty feedback.
            SetButtonsEnabled(false);
            lblStatus.Text = L("◎ Analysiere Entwurf...", "◎ Analyzing draft...");

            try
            {
                string prompt = LangInstruction("", entwurf) +
                    "\n\nAnalysiere den folgenden E-Mail-Entwurf und gib Feedback zu Ton, Klarheit und Wirkung. " +
                    "Gib NUR kurze Stichpunkte zurück (was gut ist, was besser formuliert werden könnte, z.B. wenn etwas unfreundlich, unklar oder zu vage wirkt). " +
                    "Verändere den Text selbst NICHT, schreibe ihn nicht um. Kein Markdown, keine Sternchen, max. 5 Stichpunkte.\n\nEntwurf:\n" + entwurf;

                // Serialized with JsonConvert, this anonymous object gives the same JSON shape as
                // the JObject built in ResolveSearchTerms.
                var body = new
                {
                    model = ThisAddIn.ClaudeModel,
                    max_tokens = 1024,
                    messages = new[] { new { role = "user", content = prompt } }
                };

                HttpRequestMessage httpReq = CreateClaudeRequest(JsonConvert.SerializeObject(body), "Coaching");
                HttpResponseMessage response = await _http.SendAsync(httpReq);
                // The routing label is read from the response before the body and becomes the
                // status text on success.
                string routingLabel = GetRoutingLabel(response);
                string responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    string msg = BuildApiErrorMessage(response, responseString);
                    this.Invoke((Action)(() => { lblStatus.Text = msg; }));
                    return;
                }

                string feedback = ExtractClaudeText(JObject.Parse(responseString));
                if (string.IsNullOrEmpty(feedback))
                {
                    lblStatus.Text = L("Kein Feedback erhalten.", "No feedback received.");
                    return;
                }

                this.Invoke((Action)(() =>
                {
                    lblStatus.Text = routingLabel;
                    ZeigeCoaching(feedback, routingLabel);
                }));
                // Called without await, so the handler moves on to finally without waiting for the
                // usage refresh.
                RefreshUsageDisplayAsync();
            }
            catch (Exception ex)
            {
                this.Invoke((Action)(() =>
                {
                    // Prefers the inner exception's message, which usually names the underlying
                    // cause of a wrapped network error.
                    lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message);
                }));
            }
            finally
            {
                this.Invoke((Action)(() => SetButtonsEnabled(true)));
            }
        }

        /// <summary>
        /// Returns (parsed JSON, null) on success or (null, message) on failure. fortschritt, if
        /// given, receives percentages from 0 to 100.
        /// </summary>
        private async Task<(JObject, string)> CallArchiveApi(string endpunkt, JObject koerper, Action<int> fortschritt = null)
        {
            // Writes the credentials into the caller's object, so the passed JObject is changed.
            koerper["user"] = _archiveUser;
            koerper["password"] = _archivePassword;

            try
            {
                HttpRequestMessage httpReq = new HttpRequestMessage(HttpMethod.Post, ArchiveUrl(endpunkt));
                httpReq.Content = new StringContent(koerper.ToString(), Encoding.UTF8, "application/json");
                // Sends the Claude API key plus machine, Windows user and build identifiers as
                // headers to the archive server.
                httpReq.Headers.Add("x-api-key", ThisAddIn.ClaudeApiKey);
                httpReq.Headers.Add("x-computer", Environment.MachineName);
                httpReq.Headers.Add("x-windows-user", Environment.UserName);
                httpReq.Headers.Add("x-plugin-build", BuildVersion);

                // Timeout 120s. ResponseHeadersRead: der Inhalt wird gestreamt und
                // inkrementell gelesen, statt komplett gepuffert zu werden.
                using (CancellationTokenSource timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                using (HttpResponseMessage httpResp = await _http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token))
                {
                    // ContentLength is null when the server does not announce a length; progress
                    // is then not reported.
                    long? gesamtBytes = httpResp.Content.Headers.ContentLength;

                    string respString;
                    using (System.IO.Stream stream = await httpResp.Content.ReadAsStreamAsync())
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        byte[] puffer = new byte[65536];
                        long gelesen = 0;
                        int n;
                        // The same token bounds every read, so the 120 s limit covers the whole
                        // body as well as the headers.
                        while ((n = await stream.ReadAsync(puffer, 0, puffer.Length, timeoutCts.Token)) > 0)
                        {
                            ms.Write(puffer, 0, n);
                            gelesen += n;
                            // Fortschritt in Prozent melden, ggf. über den UI-Thread
                            if (fortschritt != null && gesamtBytes.HasValue && gesamtBytes.Value > 0)
                            {
                                // Example: 131072 of 262144 bytes read gives 50. Math.Min keeps
                                // the value at 100 if more bytes arrive than were announced.
                                int proz = (int)Math.Min(100, gelesen * 100 / gesamtBytes.Value);
                                // BeginInvoke posts the update without waiting, so the UI thread
                                // does not hold up the read loop.
                                if (this.InvokeRequired) this.BeginInvoke((Action)(() => fortschritt(proz)));
                                else fortschritt(proz);
                            }
                        }
                        // Decodes only after all chunks are collected, so a multi-byte UTF-8
                        // character split across two reads still decodes correctly.
                        respString = Encoding.UTF8.GetString(ms.ToArray());
                    }

                    if (!httpResp.IsSuccessStatusCode)
                    {
                        string detail = respString;
                        // If the error body is JSON with a "detail" field, that becomes the
                        // message; otherwise the raw body is used.
                        try { detail = JObject.Parse(respString)["detail"]?.ToString() ?? respString; } catch { }
                        // On 401 the stored archive credentials are discarded through
                        // ForgetArchiveCredentials, so they are not sent again.
                        if (httpResp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            ForgetArchiveCredentials();
                        return (null, detail);
                    }
                    // A success body that is not JSON throws here, and the general catch returns
                    // its message.
                    return (JObject.Parse(respString), null);
                }
            }
            catch (OperationCanceledException)
            {
                // Expiry of the timeout token surfaces as OperationCanceledException and is mapped
                // to a localized timeout text.
                return (null, L("Zeitüberschreitung – der Server hat nicht geantwortet.",
                                                                       "Timeout – the server did not respond."));
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }

    }
}
