/*
 * Supplies the event handlers, status updates and small helpers used by the AI task pane. Static
 * factories return closures that capture the controls they change: the value label, the width
 * preset buttons, the date pickers and the attachment column of a list view. Instance methods
 * write progress, results and errors into lblStatus and txtResult, mostly in German or English
 * through L. Other helpers choose the date nearest a label, put translated segments back into
 * HTML, and open results as a new or forwarded mail. StichwortAbfrage connects a keyword form to
 * an awaitable TaskCompletionSource, so a caller can await its result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;
namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Hinweistexte unter Antworten/Terminen in der aktuellen Sprache setzen
        private static void ApplyFooterTexts(string curLang, TextBox txtReply, TextBox txtNoInput, TextBox txtAppt)
        {
            // Any language code other than "en" gets the German defaults.
            bool en = curLang == "en";
            // Each defaults array must hold at least three entries, in the order reply footer,
            // no-input footer, appointment footer.
            string[] vorgaben = en ? ThisAddIn.FooterDefaultsEn : ThisAddIn.FooterDefaultsDe;
            txtReply.Text = FooterToDisplay(vorgaben[0]);
            txtNoInput.Text = FooterToDisplay(vorgaben[1]);
            txtAppt.Text = FooterToDisplay(vorgaben[2]);
        }

        // Gespeicherte Texte trennen Zeilen mit "\n", ein mehrzeiliges Textfeld braucht Environment.NewLine.
        private static string FooterToDisplay(string text) => text.Replace("\n", Environment.NewLine);

        private static bool IsNewAccount(List<string> accountList, string email)
        {
            return !accountList.Any(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Case-insensitive equality; two nulls also count as the same id.
        /// </summary>
        private static bool SameId(string value, string id)
        {
            return string.Equals(value, id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a closure that shows the current track bar value, so a value of 12 becomes
        /// "12pt".
        /// </summary>
        private static EventHandler TrackBarWertAnzeigen(Label lblValue, TrackBar trk)
        {
            return (s, ev) => lblValue.Text = string.Format("{0}pt", trk.Value);
        }

        /// <summary>
        /// Keeps the archive credentials button enabled exactly while the archive checkbox is
        /// ticked.
        /// </summary>
        private static EventHandler ArchivKontoButtonAbgleichen(Button btnArchiveCreds, CheckBox chkArchive)
        {
            return (s, ev) => btnArchiveCreds.Enabled = chkArchive.Checked;
        }

        // Breiten-Voreinstellung anwenden und den gewählten Button hervorheben
        private static EventHandler BreitenVorgabeAnwenden(int breite, Button btnW, List<Button> widthButtons)
        {
            // The preset is applied first, then every button is reset to grey. The chosen button
            // is highlighted blue afterwards, so it stays highlighted even though it is also in
            // widthButtons.
            return (s, ev) =>
            {
                Globals.ThisAddIn.ApplyTaskPaneWidthPreset(breite);
                foreach (Button b in widthButtons)
                {
                    b.BackColor = Color.FromArgb(235, 235, 235);
                    b.ForeColor = Color.FromArgb(30, 30, 30);
                }
                btnW.BackColor = Color.FromArgb(0, 120, 212);
                btnW.ForeColor = Color.White;
            };
        }

        /// <summary>
        /// Holds the state of one keyword prompt. Every way of closing the form ends in
        /// Geschlossen, which completes warten with bestaetigt. Only Uebernehmen sets bestaetigt,
        /// so cancelling or closing the window yields false. warten must be assigned before the
        /// form can close.
        /// </summary>
        private sealed class StichwortAbfrage
        {
            public Form form;
            public TextBox txtStichworte;
            public string stichworte;
            public bool bestaetigt;
            public TaskCompletionSource<bool> warten;

            public void Uebernehmen(object s, EventArgs e)
            {
                // The keywords are stored before Close, so they are already available when the
                // awaiting code resumes.
                stichworte = txtStichworte.Text.Trim();
                bestaetigt = true;
                // Close raises FormClosed, which in turn completes the task through Geschlossen.
                form.Close();
            }

            public void Schliessen(object s, EventArgs e)
            {
                form.Close();
            }

            public void Aktivieren(object s, EventArgs e)
            {
                // Activation can fail when the form is already closing or disposed, so errors here
                // are ignored.
                try
                {
                    form.Activate();
                    form.BringToFront();
                    txtStichworte.Focus();
                }
                catch { }
            }

            public void Geschlossen(object s, FormClosedEventArgs e)
            {
                // TrySetResult rather than SetResult, so a second completion attempt does nothing
                // instead of throwing.
                warten.TrySetResult(bestaetigt);
            }
        }

        /// <summary>
        /// Wraps the reply call in a delegate that can be invoked later, with the last argument
        /// fixed to false.
        /// </summary>
        private Func<Task> AntwortMitKI(Outlook.MailItem mail, IWin32Window besitzer, string absenderName,
            Func<Outlook.MailItem> antwortErzeugen, string betreffText, string koerperText)
        {
            return () => AntwortSchreibenAsync(mail, besitzer, absenderName, antwortErzeugen, betreffText, koerperText, false);
        }

        private string FertigText(string routingLabel)
        {
            // An empty label gives "Done."; a label "X" gives "Done - X" (German: "Fertig - X").
            return string.IsNullOrEmpty(routingLabel) ? L("Fertig.", "Done.") : L("Fertig", "Done") + " - " + routingLabel;
        }

        private void ZeigeFehler(Exception ex)
        {
            // Prefers the inner exception's message, which for wrapped exceptions such as those
            // from tasks carries the actual cause.
            lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message);
        }

        private void ZeigeSchnellantworten(string[] replies, Outlook.MailItem mail, string routingLabel)
        {
            ShowQuickReplyDialog(replies, mail);
            lblStatus.Text = FertigText(routingLabel);
        }

        private void ZeigeCoaching(string feedback, string routingLabel)
        {
            ShowCoachingDialog(feedback);
            // The coaching result only shows feedback, so the status states that the draft was not
            // changed.
            lblStatus.Text = FertigText(routingLabel) + " " + L("Entwurf unverändert.", "Draft unchanged.");
        }

        private void KeineAntwortErhalten()
        {
            lblStatus.Text = L("Keine Antwort erhalten.", "No response received.");
        }

        // Markierten Text im Mail-Fenster durch den neuen Text ersetzen
        private void AuswahlErsetzen(Word.Range targetRange, string newText, string routingLabel)
        {
            string fertig = FertigText(routingLabel);
            try
            {
                // Assigning Range.Text replaces the marked range in the mail editor. This COM call
                // fails if the mail window was closed in the meantime, which the catch reports.
                targetRange.Text = newText;
                lblStatus.Text = fertig + " " + L("Auswahl im Mail-Fenster ersetzt.", "Selection replaced in the mail window.");
            }
            catch
            {
                lblStatus.Text = L("Fehler beim Einfügen — Mail-Fenster evtl. inzwischen geschlossen.", "Error inserting — the mail window may have been closed meanwhile.");
            }
        }

        // Ergebnis zu einem Anhang in einer neuen Mail öffnen
        private void AnhangErgebnisAlsMail(Outlook.Attachment selected)
        {
            try
            {
                // The new mail is displayed before the result text is inserted through
                // InsertTextViaWordEditor.
                var mail = (Outlook.MailItem)Globals.ThisAddIn.Application.CreateItem(Outlook.OlItemType.olMailItem);
                mail.Subject = L("Anhang", "Attachment") + ": " + selected.FileName;
                mail.Display();
                InsertTextViaWordEditor(mail, txtResult.Text);
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }
        }

        /// <summary>
        /// Unlike ZeigeFehler, only the outer exception message is shown.
        /// </summary>
        private void ZeigeFehlerKurz(Exception ex)
        {
            lblStatus.Text = L("Fehler: ", "Error: ") + ex.Message;
        }

        /// <summary>
        /// Pressing Enter moves focus to txtAnw. SuppressKeyPress stops the key from also reaching
        /// the current textbox.
        /// </summary>
        private static KeyEventHandler EnterSpringtZu(TextBox txtAnw)
        {
            return (s, ev) =>
            {
                if (ev.KeyCode == Keys.Return)
                {
                    ev.SuppressKeyPress = true;
                    txtAnw.Focus();
                }
            };
        }

        private void ParseFehler()
        {
            lblStatus.Text = L("Fehler beim Parsen.", "Error parsing.");
            // Buttons are enabled again so the user can retry after the failure.
            SetButtonsEnabled(true);
        }

        private void ZeigeTermin(JObject appt, Outlook.MailItem mail, string routingLabel)
        {
            // A null sender address is passed on as an empty string.
            ShowAppointmentDialog(appt, mail.SenderEmailAddress ?? "", mail);
            lblStatus.Text = FertigText(routingLabel);
        }

        private static bool IstAbsender(string address, string senderEmail)
        {
            // Case-insensitive comparison; address must not be null.
            return address.Equals(senderEmail, StringComparison.OrdinalIgnoreCase);
        }

        // Schnellauswahl: 1 = diese Woche, 2 = dieser Monat, 3 = dieses Jahr, sonst frei
        private static EventHandler SchnellZeitraumSetzen(ComboBox cmbQuick, DateTimePicker dtpVon, DateTimePicker dtpBis)
        {
            return (s, ev) =>
            {
                DateTime heute = DateTime.Today;
                switch (cmbQuick.SelectedIndex)
                {
                    case 1:
                        // DayOfWeek counts Sunday as 0, so this gives the days since Monday.
                        // Wednesday (3) gives (7+2)%7 = 2, and Sunday (0) gives 6. The week
                        // therefore runs from Monday to Sunday.
                        int seitMontag = (7 + ((int)heute.DayOfWeek - 1)) % 7;
                        dtpVon.Value = heute.AddDays(-seitMontag);
                        dtpBis.Value = dtpVon.Value.AddDays(6);
                        // Fixed ranges lock the pickers; the default case (index 0 or any other)
                        // unlocks them for manual input.
                        dtpVon.Enabled = false;
                        dtpBis.Enabled = false;
                        break;
                    case 2:
                        dtpVon.Value = new DateTime(heute.Year, heute.Month, 1);
                        // The first day of the next month minus one day gives the last day of this
                        // month, for example February 29 in a leap year.
                        dtpBis.Value = dtpVon.Value.AddMonths(1).AddDays(-1);
                        dtpVon.Enabled = false;
                        dtpBis.Enabled = false;
                        break;
                    case 3:
                        dtpVon.Value = new DateTime(heute.Year, 1, 1);
                        dtpBis.Value = new DateTime(heute.Year, 12, 31);
                        dtpVon.Enabled = false;
                        dtpBis.Enabled = false;
                        break;
                    default:
                        dtpVon.Enabled = true;
                        dtpBis.Enabled = true;
                        break;
                }
            };
        }

        // Eintrag 4 = benutzerdefinierter Zeitraum
        private static EventHandler BenutzerZeitraumUmschalten(ComboBox cmbZeitraum, DateTimePicker dtpVon, DateTimePicker dtpBis)
        {
            return (s, ev) =>
            {
                // Only index 4 unlocks the pickers; every other entry disables them.
                bool frei = cmbZeitraum.SelectedIndex == 4;
                dtpVon.Enabled = frei;
                dtpBis.Enabled = frei;
            };
        }

        private void SucheFortschritt(int mailCount, int calCount)
        {
            lblStatus.Text = string.Format("⌕ {0} Mails, {1} Termine, analysiere...", mailCount, calCount);
        }

        private void MailsGeprueft(int checkedCount, List<Outlook.MailItem> foundMails)
        {
            lblStatus.Text = string.Format("⌕ Mails: {0} geprüft, {1} gefunden", checkedCount, foundMails.Count);
        }

        private void KalenderGeprueft(int calChecked)
        {
            lblStatus.Text = string.Format("⌕ Kalender: {0} geprüft...", calChecked);
        }

        // Datum steht in einem Zeitraum ("von ... bis ...") und ist daher kein Einzeldatum
        private static bool IstZeitraumKontext(string text, int pos, int len)
        {
            // Looks at up to 15 characters on each side of the date. "von 01.03." or "01.03. -
            // 05.03." counts as a range. The date must lie entirely within text, or Substring
            // throws.
            int start = Math.Max(0, pos - 15);
            string davor = text.Substring(start, pos - start);
            int ende = pos + len;
            string danach = text.Substring(ende, Math.Min(15, text.Length - ende));
            return Regex.IsMatch(davor, "(von|from)\\s*$", RegexOptions.IgnoreCase)
                || Regex.IsMatch(danach, "^\\s*(bis|until|-)", RegexOptions.IgnoreCase)
                || Regex.IsMatch(davor, "(bis|until|-)\\s*$", RegexOptions.IgnoreCase);
        }

        private static int AbstandZumLabel(List<Match> labelMatches, int pos, int len)
        {
            int minAbstand = int.MaxValue;
            foreach (Match label in labelMatches)
            {
                // Gap between the date span and the label span. If the label starts at 35 and the
                // date covers 20 to 30, the gap is 5; overlapping spans give 0. An empty label
                // list leaves int.MaxValue.
                int abstand = label.Index >= pos + len ? label.Index - (pos + len)
                    : pos >= label.Index + label.Length ? pos - (label.Index + label.Length)
                    : 0;
                if (abstand < minAbstand) minAbstand = abstand;
            }
            return minAbstand;
        }

        private static IEnumerable<(DateTime datum, int abstand)> DatumsKandidatenBewerten(string text, List<Match> labelMatches,
            IEnumerable<(int pos, int len, DateTime datum)> kandidaten)
        {
            // Drops dates that sit in a range phrase and pairs each remaining date with its
            // distance to the nearest label, where smaller means closer. The result is lazy and is
            // evaluated only when enumerated.
            return kandidaten
                .Where(c => !IstZeitraumKontext(text, c.pos, c.len))
                .Select(c => (c.datum, AbstandZumLabel(labelMatches, c.pos, c.len)));
        }

        private static bool StichwortImBetreff(string subj, string kw)
        {
            // The keyword is escaped so regex characters in it match literally. The word
            // boundaries keep "Rech" from matching inside "Rechnung".
            return Regex.IsMatch(subj, "\\b" + Regex.Escape(kw) + "\\b", RegexOptions.IgnoreCase);
        }

        private void UebersetzungStarten(List<string> segments)
        {
            txtResult.Text = string.Format("Übersetze {0} Segmente...", segments.Count);
        }

        private void UebersetzungFortschritt(Dictionary<string, string> translations, List<string> segments)
        {
            lblStatus.Text = string.Format("Übersetzt: {0}/{1}...", translations.Count, segments.Count);
        }

        // Segment durch die Übersetzung ersetzen, führende/abschließende Leerzeichen und Umbrüche bleiben erhalten
        private static string UebersetzungEinsetzen(Match m, Dictionary<string, string> translations)
        {
            // The lookup key is the HTML-decoded, trimmed segment text, so dictionary keys must be
            // stored in that form. Without a translation, the match is returned unchanged.
            string key = WebUtility.HtmlDecode(m.Value).Trim();
            string uebersetzt;
            if (translations.TryGetValue(key, out uebersetzt))
            {
                // Leading whitespace is kept only when the first character is a space, CR or LF.
                // For "\n  Hallo " this keeps "\n  " in front and " " at the end.
                string vorne = m.Value.Length > 0 && (m.Value[0] == ' ' || m.Value[0] == '\r' || m.Value[0] == '\n')
                    ? m.Value.Substring(0, m.Value.Length - m.Value.TrimStart().Length) : "";
                char letztes = m.Value.Length > 0 ? m.Value[m.Value.Length - 1] : '\0';
                string hinten = m.Value.Length > 0 && (letztes == ' ' || letztes == '\r' || letztes == '\n')
                    ? m.Value.Substring(m.Value.TrimEnd().Length) : "";
                // The translation is HTML-encoded again, so characters such as < or & in it stay
                // text in the HTML body.
                return vorne + WebUtility.HtmlEncode(uebersetzt) + hinten;
            }
            return m.Value;
        }

        // Ergebnis melden und die übersetzte Mail als Weiterleitung ohne Empfänger öffnen
        private void UebersetzungAbschliessen(Outlook.MailItem mail, List<string> segments, Dictionary<string, string> translations, string translateRoutingLabel)
        {
            // For 10 segments and 8 translations, the note reports 2 segments that could not be
            // translated.
            string hinweis = translations.Count < segments.Count
                ? string.Format(" (⚠ {0} Segmente konnten nicht übersetzt werden)", segments.Count - translations.Count)
                : "";
            txtResult.Text = string.Format("✅ {0}/{1} Segmente übersetzt.{2}", translations.Count, segments.Count, hinweis);
            lblStatus.Text = FertigText(translateRoutingLabel);
            try
            {
                // Forward creates a copy of the mail. Outlook collections are 1-based, so index 1
                // is removed until no recipients remain.
                Outlook.MailItem weiterleitung = mail.Forward();
                while (weiterleitung.Recipients.Count > 0)
                {
                    weiterleitung.Recipients.Remove(1);
                }
                weiterleitung.Subject = "[Übersetzt] " + mail.Subject;
                // The body comes from the field _translatedHtml, which must already hold the
                // translated HTML when this runs.
                weiterleitung.HTMLBody = _translatedHtml;
                weiterleitung.Display();
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }
        }

        private void UebersetzungFehlgeschlagen(List<string> segments, string errorDetail)
        {
            // Only the segment total is filled in; the translated count is always shown as 0.
            txtResult.Text = string.Format("❌ Übersetzung fehlgeschlagen (0 von {0} Segmenten übersetzt).\n\nFehlerdetails:\n{1}", segments.Count, errorDetail);
            lblStatus.Text = L("Fehler bei der Übersetzung.", "Error during translation.");
        }

        private void ClaudeAnfrageAnzeigen(string routingLabel)
        {
            lblStatus.Text = L("Claude fragt", "Asking Claude via") + " " + routingLabel + "...";
        }

        private void ErgebnisAnzeigen(string final, string routingLabel)
        {
            txtResult.Text = final;
            lblStatus.Text = FertigText(routingLabel);
        }

        private void ApiFehlerAnzeigen(HttpResponseMessage response, string errMsg)
        {
            // The numeric HTTP status, for example 429, goes to the status line; the error text
            // goes to the result box.
            lblStatus.Text = string.Format("API Fehler {0}", (int)response.StatusCode);
            txtResult.Text = errMsg;
        }

        // Bisher empfangenen Text anzeigen und ans Ende scrollen
        private void StreamTextAnzeigen(string cur)
        {
            txtResult.Text = cur;
            // Putting the caret at the end and then calling ScrollToCaret keeps the newest
            // streamed text in view.
            txtResult.SelectionStart = txtResult.Text.Length;
            txtResult.ScrollToCaret();
        }

        private void AnfrageFehlerAnzeigen(Exception ex, string msg)
        {
            lblStatus.Text = L("Fehler: ", "Error: ") + msg;
            // The status shows the short message, while the result box gets the full exception
            // text including the stack trace.
            txtResult.Text = ex.ToString();
        }

        // Spalte 1 zeigt nur eine Büroklammer, wenn die Mail Anhänge hat
        private static DrawListViewSubItemEventHandler AnhangsSpalteZeichnen(ListView liste, Font klammerSchrift)
        {
            // Owner-draws only column 1; all other columns use default drawing. Any non-empty
            // subitem text draws a centred paperclip instead of the text, and an empty one leaves
            // only the background.
            return (s, ev) =>
            {
                if (ev.ColumnIndex != 1)
                {
                    ev.DrawDefault = true;
                    return;
                }
                if (ev.Item.Selected)
                {
                    // A selected row is filled with the highlight colour, so the column matches
                    // the rest of the selected line.
                    using (var hintergrund = new SolidBrush(SystemColors.Highlight))
                    {
                        ev.Graphics.FillRectangle(hintergrund, ev.Bounds);
                    }
                }
                else
                {
                    ev.DrawBackground();
                }
                if (string.IsNullOrEmpty(ev.SubItem.Text)) return;
                TextRenderer.DrawText(ev.Graphics, "📎", klammerSchrift, ev.Bounds,
                    ev.Item.Selected ? SystemColors.HighlightText : liste.ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
        }

        /// <summary>
        /// Returns a handler that disposes the paperclip font captured by the drawing handler; any
        /// exception from Dispose is ignored.
        /// </summary>
        private static EventHandler SchriftFreigeben(Font klammerSchrift)
        {
            return (s, ev) =>
            {
                try
                {
                    klammerSchrift.Dispose();
                }
                catch { }
            };
        }
    }
}
