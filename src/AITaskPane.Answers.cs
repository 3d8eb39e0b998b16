/*
 * Lets the task pane write an Outlook reply with Claude, answer a question about archived mails,
 * and open, reply to or forward an archived mail. OeffneMailAlsAsync either opens the stored raw
 * message, hands a reply to AntwortSchreibenAsync with a builder for the reply window, or builds a
 * forward itself. AntwortSchreibenAsync asks for optional keywords in a non-modal window, sends a
 * prompt through CallClaudeStreaming and puts the result into the reply's editor.
 * AntwortenAufArchivAsync turns search hits into one prompt, sends it without streaming and
 * returns the answer text or an error text.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Exception = System.Exception;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// With a null mail, antwortErzeugen must be supplied, because both reply paths otherwise
        /// call mail.ReplyAll(). OeffneMailAlsAsync uses it that way.
        /// </summary>
        async private Task AntwortSchreibenAsync(MailItem mail, System.Windows.Forms.IWin32Window besitzer, string absenderName, Func<MailItem> antwortErzeugen, string betreffText, string koerperText, bool ohneKI)
        {
            // Dieser Teil MUSS auf dem Oberflächenthread laufen: COM-Aufrufe und
            // Dialoge gehören dorthin. Darum zuerst wechseln.
            if (this.InvokeRequired)
            {
                ArchivSpur("Antwortvorgang NICHT auf dem UI-Faden - wird umgeleitet");
                // Invoke runs the lambda on the UI thread and returns the Task it started, so
                // awaiting it waits for the whole re-entered call. The early return keeps the rest
                // from running twice.
                await (Task)this.Invoke((Func<Task>)(() => this.AntwortSchreibenAsync(mail, besitzer, absenderName, antwortErzeugen, betreffText, koerperText, ohneKI)));
                return;
            }

            // reales Eingangs-Konto setzen, damit die Antwort nicht ins
            // Hauptkonto faellt wenn ueber diesen Pfad beantwortet wird
            if (mail != null) { try { _currentActionAccount = GetAccountForMail(mail); } catch { } }
            // Explicit texts take precedence over the mail's own properties. For example, a null
            // betreffText with a mail whose Subject is "X" yields "X", and with no mail either the
            // result is "".
            string betreff = betreffText ?? (mail?.Subject ?? ""), koerper = koerperText ?? (mail?.Body ?? ""), absender = absenderName ?? (mail?.SenderName ?? "");
            ArchivSpur("Antwortvorgang beginnt, Stichwortdialog wird gebaut");
            string meinName = Globals.ThisAddIn.GetCurrentUserName();

            string stil = "freundlich und professionell";

            if (ohneKI)
            {
                ArchivSpur("Antwort ohne KI - Fenster wird geoeffnet");
                try
                {
                    // Without AI the reply window opens empty and the keyword dialog is never
                    // built.
                    var antw = antwortErzeugen != null ? antwortErzeugen() : mail.ReplyAll();
                    antw.Display(); try { antw.GetInspector.Activate(); } catch { }
                }
                catch (Exception ex)
                {
                    MeldungVorn(L("Das Antwortfenster konnte nicht erstellt werden: ",
                       "The reply window could not be created: ") + ex.Message,
                       L("Antwort schreiben", "Write reply"));
                }
                return;
            }

            // Ein Fenster reicht. Steht das Stichwortfenster schon offen, holen
            // weitere Aufrufe es nur in den Vordergrund.
            if (_stichwortFenster != null && !_stichwortFenster.IsDisposed)
            {
                try { _stichwortFenster.Activate(); } catch { }
                return;
            }

            string stichworte = null;
            bool bestaetigt = false;
            // The form is shown non-modally, so this completion source is what lets the method
            // await the user's choice.
            var warten = new TaskCompletionSource<bool>();
            var form = DialogFenster(L("Antwort schreiben", "Write Reply"));
            _stichwortFenster = form;
            try
            {
                var stapel = DialogStapel();
                var lblFrage = DialogText(L("Stichworte / Inhalte für die Antwort (optional):",
                    "Keywords / content for the reply (optional):"), true);
                var txtStichworte = new TextBox
                { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
                 TabIndex = 0,
                  Font = new Font("Segoe UI", 9f), Width = 440, Margin = new Padding(0, 2, 0, 4) };
                // Makes the box six of its single-line preferred heights tall.
                txtStichworte.Height = txtStichworte.PreferredHeight * 6;
                var btnOk = DialogKnopf(L("Generieren", "Generate"), Color.FromArgb(0, 120, 212));
                var btnAbbruch = DialogKnopf(L("Abbrechen", "Cancel"));
                // The first TrySetResult wins. After OK sets true, the FormClosed handler's false
                // from form.Close() is ignored.
                btnOk.Click += (s, ea) => { stichworte = txtStichworte.Text.Trim(); bestaetigt = true; warten.TrySetResult(true); form.Close(); };
                btnAbbruch.Click += (s, ea) => { warten.TrySetResult(false); form.Close(); };
                stapel.Controls.Add(lblFrage); stapel.Controls.Add(txtStichworte); stapel.Controls.Add(DialogKnopfzeile(btnAbbruch, btnOk));
                form.Controls.Add(stapel); form.CancelButton = btnAbbruch; form.AcceptButton = btnOk;
                // Closing the window by any other route, such as the title-bar close button,
                // counts as a cancel.
                form.FormClosed += (s, ea) => warten.TrySetResult(false);
                form.Shown += (s, ea) =>
                {
                    // garantiert nach vorn und fokussiert, sonst laeuft alles im Hintergrund
                    form.Activate();
                    txtStichworte.Focus();
                };
                ArchivSpur("Stichwortfenster wird angezeigt");
                var hauptfenster = OutlookHauptfenster();
                // With Outlook's main window as owner the dialog stays above it. Without one,
                // TopMost keeps it from opening behind Outlook.
                if (hauptfenster != null) form.Show(hauptfenster); else { form.TopMost = true; form.Show(); }
                // On cancel the finally block still runs, clearing _stichwortFenster and disposing
                // the form.
                if (!await warten.Task) { ArchivSpur("Stichwortfenster abgebrochen"); return; }
                ArchivSpur("Stichwortfenster bestaetigt");
            }
            finally { _stichwortFenster = null; try { form.Dispose(); } catch { } }

            // Records the feature name and the raw keywords in pane fields that other members of
            // the class share.
            _currentFeature = "Antwort schreiben"; _lastUserInput = stichworte ?? "";
            // Empty keywords add no line to the prompt at all, rather than an empty instruction.
            string stichwortZeile = string.IsNullOrEmpty(stichworte) ? "" : "\nDiese Stichworte/Inhalte sollen in der Antwort vorkommen: " + stichworte + "\n";

            ArchivSpur("Anfrage an Claude beginnt");
            // The mail body is passed through TrimBody with a limit of 10000 before being
            // embedded. A false result from the call ends the method without opening a reply
            // window.
            if (!await CallClaudeStreaming("Du hilfst " + meinName + " beim Verfassen einer Antwort.\n" +
                meinName + " erhielt diese Mail von " + absender + ":\n\nBetreff: " + betreff + "\n" + TrimBody(koerper, 10000) + "\n\n" +
                "Schreibe die Antwort. Stil: " + stil + "\n" + stichwortZeile + LangInstruction(betreff, koerper) + "\nBeginne mit Anrede, kein Betreff, kein Markdown. Schreibe keinen Abschlussgruß, die Signatur übernimmt das.")) return;

            // Antwort im Outlook-Standardfenster
            try
            {
                ArchivSpur("Antwortfenster wird erzeugt");
                // The reply window is created only after the request succeeded, so a cancelled or
                // failed request leaves no empty draft behind.
                var antw = antwortErzeugen != null ? antwortErzeugen() : mail.ReplyAll();
                antw.Display();
                ArchivSpur("Antwortfenster angezeigt, Text wird eingesetzt");
                try { antw.GetInspector.Activate(); } catch { }
                // Takes the contents of txtResult, passes it through WithFooter and writes it into
                // the open reply's editor. This is why Display must come first.
                InsertTextViaWordEditor(antw, WithFooter(txtResult.Text, false, mail));
                ArchivSpur("Text eingesetzt");
            }
            catch (Exception ex)
            {
                MeldungVorn(L("Das Antwortfenster konnte nicht erstellt werden: ",
                    "The reply window could not be created: ") + ex.Message,
                    L("Antwort schreiben", "Write reply"));
            }
        }

        /// <summary>
        /// gesamtzahl is the full hit count, while eckdaten and nachrichten may hold only part of
        /// the hits. The prompt tells the model which of these to trust for which kind of question.
        /// </summary>
        async private Task<string> AntwortenAufArchivAsync(string frage, int gesamtzahl, JArray eckdaten, JArray nachrichten, JArray monate)
        {
            var promptText = new StringBuilder();
            promptText.AppendLine("Du beantwortest eine Frage ausschließlich auf Grundlage der unten stehenden E-Mails aus einem Archiv.");
            promptText.AppendLine("Regeln:");
            promptText.AppendLine("- Antworte nur mit dem, was in den Mails steht. Rate nichts dazu.");
            promptText.AppendLine("- Steht die Antwort nicht darin, sage das klar.");
            promptText.AppendLine("- Antworte in der Sprache der Frage, kein Markdown, keine Sternchen.");
            promptText.AppendLine();
            promptText.AppendLine("So soll die Antwort aufgebaut sein:");
            promptText.AppendLine("1. ZUERST ein Satz, der die Frage direkt beantwortet.");
            promptText.AppendLine("2. Dann eine Leerzeile.");
            promptText.AppendLine("3. Dann die Einzelheiten, EINE PRO ZEILE, jede Zeile beginnt mit");
            promptText.AppendLine("   einem Bindestrich und endet mit der Quelle in eckigen Klammern,");
            promptText.AppendLine("   z. B.: - Rechnung 26155 an Anna Muster, 25.08.2026 [15]");
            promptText.AppendLine("4. Wenn es Gruppen gibt (z. B. ausgehend/eingehend), jede Gruppe mit");
            promptText.AppendLine("   einer eigenen Überschriftszeile und einer Leerzeile davor.");
            promptText.AppendLine("5. Zum Schluss, falls nötig, ein kurzer Hinweis auf Unsicherheiten.");
            promptText.AppendLine("Halte die Zeilen kurz. Setze echte Zeilenumbrüche, keine langen Absätze.");
            promptText.AppendLine();
            promptText.AppendLine("Frage: " + frage);
            promptText.AppendLine();
            // For example, 240 hits with 100 listed and 5 full texts produces "240 Treffer … 100 …
            // ersten 5", so the model knows the list is partial.
            promptText.AppendLine("Die Suche im Archiv ergab " + gesamtzahl + " Treffer. Davon sind unten " + eckdaten.Count + " mit Datum, Absender und Betreff aufgelistet; von den ersten " + nachrichten.Count + " liegt zusätzlich der vollständige Text bei.");
            promptText.AppendLine();

            // The monthly table is the only source the prompt allows for counts. Without it, the
            // model is told to admit that no full basis exists instead of counting the list.
            if (monate != null && monate.Count > 0)
            {
                promptText.AppendLine("TREFFER JE MONAT (aus der Datenbank, umfasst ALLE " + gesamtzahl + " Treffer - nicht nur die aufgelisteten):");
                foreach (JObject zeile in monate) promptText.AppendLine(zeile["month"] + ": " + zeile["count"]);
                promptText.AppendLine();
                promptText.AppendLine("Für JEDE Frage nach Anzahl, Verteilung oder Zeitraum nimm ausschließlich diese Tabelle. Sie ist vollständig und exakt. Zähle NIEMALS die Liste darunter ab, um eine Menge anzugeben - sie ist nur ein Ausschnitt.");
                promptText.AppendLine("Gib die Tabelle NICHT Monat für Monat wieder. Bei mehr als zwölf Monaten nenne Jahressummen und höchstens die drei auffälligsten Monate einzeln. Halte die ganze Antwort unter zwanzig Zeilen.");
            }
            else
            {
                promptText.AppendLine("Für Fragen nach Anzahl oder Verteilung liegt keine vollständige Grundlage vor. Sage das, statt die Liste abzuzählen.");
            }

            promptText.AppendLine("Die LISTE dient dazu, einzelne Mails zu benennen und einzuordnen. Für Fragen nach Inhalten nimm die VOLLTEXTE.");

            if (nachrichten.Count == 0)
            {
                promptText.AppendLine("Es liegen KEINE Volltexte bei. Wenn die Frage den Inhalt einer Mail betrifft, sage, dass dafür die Volltexte nötig sind (Häkchen „Volltexte mitschicken“).");
            }
            promptText.AppendLine();
            promptText.AppendLine("LISTE ALLER TREFFER (Datum | Absender | Betreff):");
            // A date string longer than ten characters keeps only its first ten. A true
            // has_attachment adds an attachment marker after the subject.
            foreach (JObject zeile in eckdaten) { string d = zeile["date"]?.ToString() ?? ""; if (d.Length >= 10) d = d.Substring(0, 10); promptText.AppendLine(d + " | " + zeile["from"] + " | " + zeile["subject"] + (zeile["has_attachment"] != null && zeile["has_attachment"].Value<bool>() ? " [Anhang]" : "")); }
            promptText.AppendLine();
            if (nachrichten.Count > 0) promptText.AppendLine("VOLLTEXTE DER OBERSTEN TREFFER:");
            // Numbering starts at 1 so that the bracketed numbers match the source references the
            // prompt asks for, such as [15].
            int nr = 1;
            foreach (JObject n in nachrichten)
            {
                promptText.AppendLine();
                // Replace swaps every "T" in the date string for a space, not only the separator
                // between date and time.
                promptText.AppendLine("[" + nr++ + "] " + (n["date"]?.ToString() ?? "").Replace("T", " ") + " | Von: " + n["from"] + " | An: " + n["to"]);
                promptText.AppendLine("Betreff: " + n["subject"]);
                if (n["attachments"] is JArray anhangsNamen && anhangsNamen.Count > 0) promptText.AppendLine("Anhänge: " + string.Join(", ", anhangsNamen.Select(a => a.ToString())));
                promptText.AppendLine(n["text"]?.ToString() ?? "");
                // A true gekuerzt flag marks the text as shortened, so the model does not treat
                // the excerpt as the whole mail.
                if (n["gekuerzt"] != null && n["gekuerzt"].Value<bool>()) promptText.AppendLine("[… gekürzt]");
            }

            JObject body = new JObject { ["model"] = ThisAddIn.ClaudeModel, ["max_tokens"] = 4000, ["messages"] = new JArray { new JObject { ["role"] = "user", ["content"] = promptText.ToString() } } };

            var claudeAnfrage = CreateClaudeRequest(body.ToString(), "Mailarchiv: Frage (" + nachrichten.Count + " Volltexte, " + eckdaten.Count + " Eckdaten)"); var antw = await _http.SendAsync(claudeAnfrage); string roh = await antw.Content.ReadAsStringAsync();
            // An HTTP failure is returned as readable text built from the response, not thrown, so
            // callers always get a string.
            if (!antw.IsSuccessStatusCode) return BuildApiErrorMessage(antw, roh);
            JObject json = JObject.Parse(roh);
            string antwort = ExtractClaudeText(json);
            // A stop_reason of "max_tokens" means the answer hit the 4000-token cap, so a hint to
            // ask more narrowly is appended.
            if ((json["stop_reason"]?.ToString() ?? "") == "max_tokens") antwort += Environment.NewLine + Environment.NewLine + L("[Die Antwort wurde an der Laengengrenze abgeschnitten. Bitte enger fragen, etwa nach einem einzelnen Jahr oder Monat.]",
                    "[The answer was cut off at the length limit. Please ask a narrower question, e.g. about a single year or month.]");
            return antwort;
        }

        /// <summary>
        /// Oeffnet eine gespeicherte Mail im Original, beantwortet sie oder leitet sie weiter.
        /// `modus`: `"oeffnen"`, `"antwort"`, sonst Weiterleitung.
        /// </summary>
        async private Task OeffneMailAlsAsync(Newtonsoft.Json.Linq.JObject json, string modus, System.Windows.Forms.IWin32Window fenster)
        {
            // Same marshalling as in AntwortSchreibenAsync: COM items and dialogs are created only
            // on the UI thread.
            if (this.InvokeRequired)
            {
                ArchivSpur("NICHT auf dem UI-Faden - wird umgeleitet (" + modus + ")");
                await (Task)this.Invoke((Func<Task>)(() => this.OeffneMailAlsAsync(json, modus, fenster)));
                return;
            }
            if (modus == "oeffnen")
            {
                try
                {
                    // Decodes the base64 "raw" field, writes it to a .eml file and lets the shell
                    // open it with the associated program. A missing field or bad base64 ends up
                    // in the catch block.
                    string datei = ArchivDateiSchreiben(System.Convert.FromBase64String(json["raw"].ToString()), ".eml");
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = datei, UseShellExecute = true });
                }
                catch (Exception ex) { MeldungVorn(L("Die Nachricht konnte nicht geöffnet werden: ", "The message could not be opened: ") + ex.Message, L("Mailarchiv", "Mail archive")); }
                return;
            }
            string betreff = json["subject"]?.ToString() ?? "", absender = json["from"]?.ToString() ?? "";

            string zitat = ArchivZitatHtml(json);
            // A missing _mit_ki flag counts as true, so AI is used unless the flag explicitly says
            // otherwise.
            bool mitKi = json["_mit_ki"] == null || json["_mit_ki"].Value<bool>();
            if (modus == "antwort")
            {
                try
                {
                    // The mail argument is null because the archived mail is not an Outlook item.
                    // The builder lambda creates the reply window from subject, sender and HTML
                    // quote instead.
                    await AntwortSchreibenAsync(null, fenster, absender,
                        () => ArchivAntwortFensterBauen(betreff, absender, zitat),
                        betreff, json["text"]?.ToString() ?? "", !mitKi);
                }
                catch (Exception ex) { MeldungVorn(L("Die Antwort konnte nicht vorbereitet werden: ", "The reply could not be prepared: ") + ex.Message, L("Mailarchiv", "Mail archive")); }
                return;
            }
            try
            {
                // Forwards are built from a new blank item, because the archived mail has no
                // Outlook item to call Forward on.
                var neu = Globals.ThisAddIn.Application.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem) as Microsoft.Office.Interop.Outlook.MailItem;
                neu.Subject = L("WG: ", "FW: ") + betreff;
                // Display(false) opens the window non-modally. The quote and attachments are added
                // after it is shown.
                neu.Display(false); try { neu.GetInspector.Activate(); } catch { }
                ArchivZitatAnhaengen(neu, zitat);
                ArchivAnhaengeAnfuegen(neu, json);
            }
            catch (Exception ex) { MeldungVorn(L("Die Weiterleitung konnte nicht erstellt werden: ", "The forward could not be created: ") + ex.Message, L("Mailarchiv", "Mail archive")); }
        }
    }
}
