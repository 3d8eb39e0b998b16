/*
 * Sends prompts to Claude through the shared `_http` client and writes the results into the task
 * pane's `txtResult` and `lblStatus` controls. Each public flow first disables the buttons and
 * re-enables them in its `finally` block on every exit path. `CallClaudeStreaming` reads a
 * server-sent-event stream and shows the text as it arrives. `SummarizeAttachment` builds summary
 * prompts for PDF, Word and text attachments and sends them through the streaming calls.
 * `TranslateMailAsync` pulls text fragments out of a mail's HTML, translates them in batches and
 * splices them back into the markup. Successful calls then start `RefreshUsageDisplayAsync`, which
 * updates the token-usage label and may show a one-time limit warning.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Returns true only when the stream was read to its end or stop marker; it returns false
        /// on an HTTP error status or any exception, after writing the reason into the status label
        /// and result box.
        /// </summary>
        private async Task<bool> CallClaudeStreaming(string prompt)
        {
            // Setup UI
            SetButtonsEnabled(false);
            txtResult.Text = "";
            // The status is set only when it is empty, so a message a caller has already placed
            // there is kept.
            if (string.IsNullOrEmpty(lblStatus.Text)) lblStatus.Text = L("Claude schreibt...", "Claude is writing...");

            var sb = new StringBuilder();

            try
            {
                // The body asks for a streamed reply (`stream = true`) with at most 32000 output
                // tokens, sending the prompt as a single user message.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    model = ThisAddIn.ClaudeModel,
                    max_tokens = 32000,
                    stream = true,
                    messages = new[] { new { role = "user", content = prompt } }
                });

                // ResponseHeadersRead: Stream startet sofort, nicht erst nach dem gesamten Body
                var req = CreateClaudeRequest(json);
                var response = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);

                // On an error status the whole body is read at once; a JSON `detail` field is
                // shown if present, otherwise the raw body.
                if (!response.IsSuccessStatusCode)
                {
                    string errBody = await response.Content.ReadAsStringAsync();
                    string errMsg;
                    try { errMsg = Newtonsoft.Json.Linq.JObject.Parse(errBody)["detail"]?.ToString() ?? errBody; }
                    catch { errMsg = errBody; }
                    Invoke(new Action(() => { lblStatus.Text = $"❌ [{(int)response.StatusCode}] {errMsg}"; txtResult.Text = errMsg; }));
                    return false;
                }

                // When a routing label comes back, it is prefixed to the status so the user sees
                // which route answered.
                string routingLabel = GetRoutingLabel(response);
                if (!string.IsNullOrEmpty(routingLabel)) Invoke(new Action(() => { lblStatus.Text = $"({routingLabel}) {L("Claude schreibt...", "Claude is writing...")}"; }));

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    int chunkCount = 0;
                    // Only lines starting with "data: " carry payloads; event-name lines and blank
                    // separator lines are skipped. For example, "data: {"type":"message_stop"}"
                    // becomes the JSON after the six-character prefix.
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        if (!line.StartsWith("data: ")) continue;
                        var data = line.Substring(6).Trim();
                        // The "[DONE]" sentinel also ends reading, as an alternative to the
                        // `message_stop` event handled below.
                        if (data == "[DONE]") break;
                        // A payload that fails to parse is swallowed by the empty catch, so one
                        // malformed line skips only that line.
                        try
                        {
                            var obj = Newtonsoft.Json.Linq.JObject.Parse(data);
                            var type = obj["type"]?.ToString();
                            if (type == "content_block_delta" &&
                                obj["delta"]?["type"]?.ToString() == "text_delta")
                            {
                                // Only `content_block_delta` events whose delta is of type
                                // `text_delta` add text; every other event type is ignored.
                                sb.Append(obj["delta"]["text"]?.ToString() ?? "");
                                // The text box is refreshed only on every 5th delta to limit UI
                                // marshalling. Invoke runs the update before the next line is read,
                                // so no queued snapshot can follow the final Invoke after the loop,
                                // which shows the complete text.
                                if (++chunkCount % 5 == 0)
                                {
                                    // The text is copied to a local string first, so the UI lambda
                                    // gets a fixed value and not the live builder.
                                    string cur = sb.ToString();
                                    Invoke(new Action(() => { txtResult.Text = cur; }));
                                }
                            }
                            else if (type == "message_stop")
                            {
                                // After `message_stop` the loop exits without reading the rest of
                                // the stream.
                                break;
                            }
                        }
                        catch { }
                    }
                }

                // `CleanResult` is applied only to the final text; the periodic snapshots shown
                // during streaming are raw.
                string final = CleanResult(sb.ToString());
                Invoke(new Action(() => { txtResult.Text = final; lblStatus.Text = L("✅ Fertig!", "✅ Done!"); }));
                // `RefreshUsageDisplayAsync` is async void, so it is started here without being
                // awaited, and its own failures never reach this method.
                await Task.Delay(800);
                RefreshUsageDisplayAsync();
                return true;
            }
            catch (Exception ex)
            {
                // The status shows the inner exception's message when there is one, while the
                // result box gets the full exception text.
                string msg = ex.InnerException?.Message ?? ex.Message;
                Invoke(new Action(() => { lblStatus.Text = L("Fehler: ", "Error: ") + msg; txtResult.Text = ex.ToString(); }));
                return false;
            }
            finally { Invoke(new Action(() => SetButtonsEnabled(true))); }
        }

        /// <summary>
        /// Chooses a path by exact string comparison of `ext`, so only ".pdf", ".docx" and ".doc"
        /// get special handling. Any other value, including differently cased ones, is read as
        /// plain text. File read errors are not caught here and propagate to the caller.
        /// </summary>
        private async Task<bool> SummarizeAttachment(string filePath, string ext, string fileName)
        {
            if (ext == ".pdf")
            {
                byte[] pdfBytes = System.IO.File.ReadAllBytes(filePath);
                // 1,468,006 bytes equals 1.4 × 1,048,576, matching the 1.4 MB in the message; the
                // file grows by about a third once Base64-encoded.
                if (pdfBytes.Length > 1_468_006) { Invoke(new Action(() => { lblStatus.Text = L("PDF zu groß (max. 1,4 MB).", "PDF too large (max. 1.4 MB)."); })); return false; }
                string base64 = Convert.ToBase64String(pdfBytes);
                string instruction = $"Fasse dieses Dokument '{fileName}' zusammen.\n\n1. Thema\n2. Wichtigste Inhalte\n3. Relevante Zahlen/Daten\n\nAntworte in der Sprache des Dokuments. Kein Markdown.";
                // The PDF is sent as a Base64 document block followed by the instruction text
                // block in the same user message, with a 1024-token output cap.
                var pdfJson = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    model = ThisAddIn.ClaudeModel, max_tokens = 1024, stream = true,
                    messages = new[] { new { role = "user", content = new object[] {
                        new { type = "document", source = new { type = "base64", media_type = "application/pdf", data = base64 } },
                        new { type = "text", text = instruction }
                    } } }
                });
                return await CallClaudeStreamingJson(pdfJson, instruction.Length);
            }
            if (ext == ".docx" || ext == ".doc")
            {
                // Empty or whitespace-only extracted text ends the call with a status message and
                // false, without sending a request.
                string docText = ExtractWordText(filePath);
                if (string.IsNullOrWhiteSpace(docText)) { Invoke(new Action(() => { lblStatus.Text = L("Konnte nicht gelesen werden.", "Could not be read."); })); return false; }
                // Longer text is cut to its first 10000 characters, and "\n[...]" marks the cut.
                if (docText.Length > 10000) docText = docText.Substring(0, 10000) + "\n[...]";
                return await CallClaudeStreaming($"Fasse das Word-Dokument '{fileName}' zusammen.\n\n1. Thema\n2. Wichtigste Punkte\n3. Zahlen/Daten\n\nAntworte in der Sprache des Dokuments. Kein Markdown.\n\n{docText}");
            }
            string text = System.IO.File.ReadAllText(filePath);
            if (text.Length > 10000) text = text.Substring(0, 10000) + "\n[...]";
            return await CallClaudeStreaming($"Fasse den Text-Anhang '{fileName}' zusammen. Antworte in der Sprache des Dokuments. Kein Markdown.\n\n{text}");
        }

        // Hinweis auf das aufgebrauchte Monatslimit nur einmal je Sitzung.
        private bool _monthlyAlertFired;

        /// <summary>
        /// Fetches the usage summary and updates the usage label. Any failure, including a
        /// non-success status, bad JSON or a missing API key, ends silently, leaving the label
        /// unchanged.
        /// </summary>
        private async void RefreshUsageDisplayAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey)) return;
                // The usage endpoint is derived by swapping the proxy path; if `ClaudeUrl` lacks
                // "/api/claude/proxy", the URL stays unchanged.
                string usageUrl = ThisAddIn.ClaudeUrl.Replace("/api/claude/proxy", "/api/usage/summary");
                // The tick count makes every request URL distinct, so no cache can return an older
                // summary.
                string url = usageUrl + "?_=" + DateTime.UtcNow.Ticks;
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                req.Headers.Add("x-api-key", ThisAddIn.ClaudeApiKey);
                req.Headers.Add("x-windows-user", Environment.UserName);
                var response = await _http.SendAsync(req);
                if (!response.IsSuccessStatusCode) return;
                string body = await response.Content.ReadAsStringAsync();
                var data = Newtonsoft.Json.Linq.JObject.Parse(body);
                // Missing fields count as 0; a value that cannot convert to int throws and is
                // swallowed by the outer catch.
                int usedTokens = data["used_tokens"]?.ToObject<int>() ?? 0;
                int pct        = data["percent"]?.ToObject<int>() ?? 0;
                // E-Mail-Adresse aus dem Backend speichern
                _accountEmail = data["email"]?.ToString() ?? "";
                // Numbers are always formatted with the de-AT culture, whatever language `L`
                // selects.
                var de         = System.Globalization.CultureInfo.GetCultureInfo("de-AT");
                string usedFmt = usedTokens.ToString("N0", de);
                // Colour bands: 100% or more is red, 90–99% orange, lower grey; for example, pct
                // 95 gives orange.
                Color usageColor = pct >= 100 ? Color.FromArgb(200,0,0) : pct >= 90 ? Color.FromArgb(230,120,0) : Color.FromArgb(100,100,100);
                Invoke(new Action(() => {
                    lblUsage.ForeColor = usageColor; lblUsage.Text = $"📊 {usedFmt} / {ThisAddIn.ClaudeMonthlyLimit.ToString("N0", de)} ({pct}%)";
                    // Fire monthly limit alert once
                    if (!_monthlyAlertFired && ThisAddIn.ClaudeMonthlyLimit > 0 && pct >= 100)
                    {
                        // The flag is set before the modal box opens, so another refresh reaching
                        // this point while the box is open sees it and shows nothing.
                        _monthlyAlertFired = true;
                        MessageBox.Show(
                            L($"⚠️ Monatliches AI-Limit aufgebraucht!\n\nVerbrauch: {usedFmt} / {ThisAddIn.ClaudeMonthlyLimit.ToString("N0", de)} Tokens ({pct}%)\n\nWeitere AI-Anfragen werden bis zum Monatswechsel blockiert.",
                              $"⚠️ Monthly AI limit reached!\n\nUsage: {usedFmt} / {ThisAddIn.ClaudeMonthlyLimit.ToString("N0", de)} tokens ({pct}%)\n\nFurther AI requests are blocked until next month."),
                            L("Monatliches Limit erreicht", "Monthly Limit Reached"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Translates the mail's HTML body into `zielsprache` and stores the rewritten markup in
        /// `_translatedHtml`; the mail itself is not modified here. Early returns still pass
        /// through `finally`, which re-enables the buttons.
        /// </summary>
        private async Task TranslateMailAsync(Microsoft.Office.Interop.Outlook.MailItem mail, string zielsprache)
        {
            SetButtonsEnabled(false);
            txtResult.Text = "";
            lblStatus.Text = L("Analysiere...", "Analyzing...");
            try
            {
                string html = mail.HTMLBody ?? "";
                if (string.IsNullOrEmpty(html)) { lblStatus.Text = L("Kein HTML.", "No HTML."); return; }

                // Regex: alle sichtbaren Textfragmente zwischen HTML-Tags erfassen.
                var rgx = new System.Text.RegularExpressions.Regex(@"(?<=>)([ \t\r\n]*[^<]{2,}?[ \t\r\n]*)(?=<)",
                    System.Text.RegularExpressions.RegexOptions.Singleline);

                // `segments` keeps first-seen order, and `seen` drops duplicates, so each distinct
                // fragment is translated once.
                var segments = new System.Collections.Generic.List<string>();
                var seen     = new System.Collections.Generic.HashSet<string>();
                foreach (System.Text.RegularExpressions.Match m in rgx.Matches(html))
                {
                    // Decoding and then trimming produces the key form; the replacement step below
                    // must build its lookup key the same way to find these entries.
                    string txt = System.Net.WebUtility.HtmlDecode(m.Value).Trim();
                    if (txt.Length < 2) continue;
                    // Fragments made only of digits, punctuation and symbols are skipped, such as
                    // "12.05." or "---".
                    if (System.Text.RegularExpressions.Regex.IsMatch(txt, @"^[\d\s\.,\-_\/\\:;!?©®™&%#@+=\(\)\[\]{}°²³\*\|]+$")) continue;
                    if (txt.StartsWith("http")) continue;
                    // Any fragment containing both "@" and "." is skipped as an address, including
                    // ordinary sentences that contain both.
                    if (txt.Contains("@") && txt.Contains(".")) continue;
                    if (seen.Add(txt)) segments.Add(txt);
                }

                if (segments.Count == 0) { lblStatus.Text = L("Kein Text gefunden.", "No text found."); return; }

                lblStatus.Text = $"Übersetze {segments.Count} Segmente...";
                Invoke(new Action(() => { txtResult.Text = string.Join("\n", segments); }));

                var translations = new System.Collections.Generic.Dictionary<string, string>();
                var errors       = new System.Collections.Generic.List<string>();
                string translateRoutingLabel = "";

                // Segments are cut into batches of 25; for example, 60 segments give batches of
                // 25, 25 and 10.
                var queue = new System.Collections.Generic.Queue<string[]>();
                const int batchSize = 25;
                for (int i = 0; i < segments.Count; i += batchSize)
                    queue.Enqueue(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(segments, i), batchSize)));

                // A failed batch of more than four segments is split in half and the halves are
                // re-queued at the back. A failing 25 becomes 12 and 13, then 13 becomes 6 and 7,
                // and so on until batches of four or fewer fail for good.
                while (queue.Count > 0)
                {
                    string[] batch  = queue.Dequeue();
                    bool batchOk    = false;

                    // The batch is sent as a JSON array, and the prompt asks for an array of equal
                    // length so that answers can be matched by position.
                    string prompt = $"Übersetze folgende JSON-Liste von Texten auf {zielsprache}.\n"
                        + "Antworte NUR mit einem JSON-Array gleicher Länge, keine Erklärungen, keine Markdown-Codeblöcke.\n"
                        + "Behalte Zahlen, URLs und E-Mail-Adressen unverändert.\n\n"
                        + Newtonsoft.Json.JsonConvert.SerializeObject(batch);

                    try
                    {
                        // This request is not streamed and allows at most 8192 output tokens.
                        var req      = CreateClaudeRequest(Newtonsoft.Json.JsonConvert.SerializeObject(new
                        {
                            model    = ThisAddIn.ClaudeModel,
                            max_tokens = 8192,
                            messages = new[] { new { role = "user", content = prompt } }
                        }));
                        var response = await _http.SendAsync(req);
                        // The routing label is taken from the first response that returns a
                        // non-empty one.
                        if (string.IsNullOrEmpty(translateRoutingLabel)) translateRoutingLabel = GetRoutingLabel(response);
                        string body  = await response.Content.ReadAsStringAsync();

                        // An error status leaves `batchOk` false, so the batch is split or finally
                        // given up below.
                        if (!response.IsSuccessStatusCode)
                        {
                            errors.Add($"API-Fehler {(int)response.StatusCode}: {body}");
                        }
                        else
                        {
                            var outer   = Newtonsoft.Json.Linq.JObject.Parse(body);
                            string text = ExtractClaudeText(outer);

                            if (string.IsNullOrWhiteSpace(text))
                            {
                                errors.Add($"Leere Antwort von Claude. Vollständige Response: {body}");
                            }
                            else
                            {
                                // Code-Block-Hüllen entfernen falls Claude sie doch hinzugefügt hat
                                text = System.Text.RegularExpressions.Regex.Replace(text, @"^```[\w]*\n?|\n?```$", "").Trim();
                                // Invalid JSON throws here and is caught below, which also leads
                                // to a split.
                                var arr = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(text);
                                if (arr == null || arr.Length == 0)
                                {
                                    errors.Add($"Konnte JSON nicht als Array parsen: {text}");
                                }
                                else
                                {
                                    // Answers are paired with the originals by index. A shorter
                                    // reply leaves the remaining segments untranslated but still
                                    // marks the batch successful; extra entries are ignored, and
                                    // so are empty ones.
                                    for (int j = 0; j < batch.Length && j < arr.Length; j++)
                                        if (!string.IsNullOrEmpty(arr[j]?.Trim()))
                                            translations[batch[j]] = arr[j].Trim();
                                    batchOk = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errors.Add($"Ausnahme bei Batch: {ex.Message}");
                    }

                    if (!batchOk && batch.Length > 4)
                    {
                        int half = batch.Length / 2;
                        queue.Enqueue(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(batch, half)));
                        queue.Enqueue(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(batch, half)));
                    }
                    else if (!batchOk)
                    {
                        errors.Add($"Batch mit {batch.Length} Segmenten endgültig fehlgeschlagen (auch nach Aufteilung).");
                    }

                    // The progress counter counts translated segments, so it can end below the
                    // total when some fail.
                    Invoke(new Action(() => { lblStatus.Text = $"Übersetze... {translations.Count}/{segments.Count}"; }));
                }

                // With no translations at all, the first three recorded errors are shown and the
                // HTML is left untouched.
                if (translations.Count == 0)
                {
                    string errorDetail = errors.Count > 0
                        ? string.Join("\n---\n", System.Linq.Enumerable.Take(errors, 3))
                        : "Unbekannter Fehler (keine Details erfasst).";
                    Invoke(new Action(() =>
                    {
                        lblStatus.Text = "❌ Übersetzung fehlgeschlagen";
                        txtResult.Text = errorDetail;
                    }));
                    return;
                }

                // The same regex runs again over the original HTML. Every occurrence whose
                // decoded, trimmed text has a translation is replaced via `UebersetzungEinsetzen`,
                // duplicates included. Other matches stay as they are.
                string translated = rgx.Replace(html, m =>
                {
                    string orig = System.Net.WebUtility.HtmlDecode(m.Value).Trim();
                    if (translations.TryGetValue(orig, out _))
                        return UebersetzungEinsetzen(m, translations);
                    return m.Value;
                });

                // The translated markup is kept for a later display action; the status text tells
                // the user which button shows it.
                _translatedHtml = translated;
                Invoke(new Action(() =>
                {
                    lblStatus.Text = "✅ Übersetzung fertig!";
                    txtResult.Text = $"✅ {translations.Count}/{segments.Count} Segmente übersetzt"
                        + (!string.IsNullOrEmpty(translateRoutingLabel) ? $"  ({translateRoutingLabel})" : "")
                        + " — klicke '🌐 Übersetzung anzeigen' zum Anzeigen.";
                    // `UebersetzungAbschliessen` runs inside the UI-thread `Invoke`, after the
                    // summary text has been set.
                    UebersetzungAbschliessen(mail, segments, translations, translateRoutingLabel);
                }));
                RefreshUsageDisplayAsync();
            }
            catch (Exception ex)
            {
                // Errors from reading `HTMLBody`, the regex or the final UI steps end here;
                // per-batch failures were already handled inside the loop.
                Invoke(new Action(() => { lblStatus.Text = "❌ " + (ex.InnerException?.Message ?? ex.Message); txtResult.Text = ex.ToString(); }));
            }
            finally { Invoke(new Action(() => SetButtonsEnabled(true))); }
        }
    }
}
