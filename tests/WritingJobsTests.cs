/*
 * Drives each writing job as a user would: pick a sample mail, click a pane button, answer its
 * dialog and read the inspector window the add-in opens, waiting until the body holds an expected
 * phrase. The rule tests at the end call private methods directly through Rufe and Setze. xUnit
 * makes a new instance per test, so the constructor's footer setup and Dispose's restore wrap
 * every test, and the footers and closings checked in the drafts come from the defaults saved
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static OutlookAIAssistant.Tests.Sitzung;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant.Tests
{
    // The pane's writing jobs: button click → server stand-in → draft or result; then the rules
    // they rest on. Footers are switched on for the sample account here and restored afterwards.
    [Collection("Pane")]
    public class WritingJobsTests : IDisposable
    {
        /// <summary>
        /// The account whose footers are switched on; MailWaehlen picks mails from this account's
        /// Inbox.
        /// </summary>
        const string Konto = "anna.schneider@nordlicht.example";
        readonly Sitzung s = new Sitzung();
        /// <summary>
        /// Field initializers run before the constructor body, so these snapshots hold the settings
        /// from before the constructor saves the defaults.
        /// </summary>
        readonly List<string> alteKonten = ThisAddIn.FooterAccounts.ToList();
        readonly string[] alteTexte = { ThisAddIn.FooterTextReply, ThisAddIn.FooterTextReplyNoInput, ThisAddIn.FooterTextAppointment,
            ThisAddIn.FooterTextReplyEn, ThisAddIn.FooterTextReplyNoInputEn, ThisAddIn.FooterTextAppointmentEn, ThisAddIn.SignatureTextDe, ThisAddIn.SignatureTextEn };
        readonly bool alteSignatur = ThisAddIn.SignatureEnabled;

        public WritingJobsTests()
        {
            var de = ThisAddIn.FooterDefaultsDe; var en = ThisAddIn.FooterDefaultsEn;
            // Arguments: accounts, three German texts, three English texts, signature flag, German
            // and English signature.
            Globals.ThisAddIn.SaveFooterSettings(new List<string> { Konto }, de[0], de[1], de[2], en[0], en[1], en[2], true, ThisAddIn.SignatureDefaultDe, ThisAddIn.SignatureDefaultEn);
        }

        public void Dispose() => Globals.ThisAddIn.SaveFooterSettings(alteKonten, alteTexte[0], alteTexte[1], alteTexte[2], alteTexte[3], alteTexte[4], alteTexte[5], alteSignatur, alteTexte[6], alteTexte[7]);

        // A click whose handler opens a modal dialog first must not wait for it.
        void Los(string id) => s.Host.Window.BeginInvoke((Action)(() => s.Klick(id)));
        /// <summary>
        /// Static flags too, so rule methods like CountOccurrences are found as well.
        /// </summary>
        object Rufe(string name, params object[] args) => Sitzung.Ui(() => typeof(AITaskPane).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(s.Pane, args));
        void Setze(string feld, object wert) => Sitzung.Ui(() => typeof(AITaskPane).GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(s.Pane, wert));
        /// <summary>
        /// Outlook's Selection is indexed from 1.
        /// </summary>
        Outlook.MailItem Gewaehlt() => (Outlook.MailItem)s.Host.Application.ActiveExplorer().Selection[1];

        // The body of the inspector window with that title, once it holds the text.
        internal static string Entwurf(string titel, string enthaelt)
        {
            // Waits up to 40 seconds for the window, then until its body holds the phrase, since
            // the text may arrive after the window opens.
            var form = Sitzung.Fenster(titel, 40);
            var box = Sitzung.Ui(() => Sitzung.Alle(form).OfType<RichTextBox>().First());
            return Sitzung.Warten(() => box.Text.Contains(enthaelt) ? box.Text : null);
        }

        static void Tippen(Form form, params string[] texte)
        {
            // Text boxes are filled in the depth-first order Sitzung.Alle returns.
            var felder = Sitzung.Ui(() => Sitzung.Alle(form).OfType<TextBox>().ToList());
            Sitzung.Ui(() => { for (int i = 0; i < texte.Length; i++) felder[i].Text = texte[i]; });
        }


        [Fact]
        public void ReplyWritesDraftWithClosingAndInputFooter()
        {
            s.MailWaehlen("Reklamation Lieferung 4711");
            s.Klick("reply");
            var dlg = Sitzung.Fenster("Antwort schreiben");
            Tippen(dlg, "Ersatzteile kommen Dienstag per Express");
            Druecken(dlg, "Generieren");
            string text = Entwurf("RE: Reklamation Lieferung 4711", "Mit freundlichen Grüßen");
            // Only the part before the closing is searched, so the input must be in the generated
            // text and not only in the footer.
            Assert.Contains("Ersatzteile kommen Dienstag per Express", text.Substring(0, text.IndexOf("Mit freundlichen Grüßen")));
            Assert.Contains("Montageschienen", text);
            // The input-based footer quotes the user's input.
            Assert.Contains("„Ersatzteile kommen Dienstag per Express\" mit Unterstützung", text);
        }

        [Fact]
        public void QuickReplyOpensChosenReplyAsReplyAllDraft()
        {
            s.MailWaehlen("Projekt Phoenix: Kickoff-Termin");
            s.Klick("quickreply");
            var dlg = Sitzung.Fenster("Schnellantwort auswählen");
            // Reply rows are panels with a hand cursor; the first row's first control holds the
            // reply text.
            var zeile = Sitzung.Ui(() => Sitzung.Alle(dlg).OfType<Panel>().First(p => p.Cursor == Cursors.Hand));
            string antwort = Sitzung.Ui(() => zeile.Controls[0].Text);
            // Panel has no PerformClick, so its protected OnClick is called by reflection, posted
            // so the test thread stays free.
            s.Host.Window.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(zeile, new object[] { EventArgs.Empty })));
            string text = Entwurf("RE: ", "ohne weitere Eingaben");
            // The draft starts with the chosen reply, followed by the no-input footer and the
            // closing.
            Assert.StartsWith(antwort, text);
            Assert.Contains("Mit freundlichen Grüßen", text);
        }

        [Fact]
        public void NewMailWritesSubjectAndTextFromInput()
        {
            Los("newmail");
            var dlg = Sitzung.Fenster("Neue Mail schreiben");
            // First field subject, second the content of the new mail.
            Tippen(dlg, "Inventur Lager Nord", "Bitte alle Teams die Inventurlisten bis Freitag ins Laufwerk legen.");
            Druecken(dlg, "Generieren");
            string text = Entwurf("Inventur Lager Nord", "Inventurlisten");
            Assert.StartsWith("Hallo", text);
            Assert.Contains("„Bitte alle Teams die Inventurlisten bis Freitag ins Laufwerk legen\"", text);
        }

        [Fact]
        public void AppointmentIsReviewedAndSavedToCalendar()
        {
            s.MailWaehlen("Supplier review meeting");
            s.Klick("appointment");
            var dlg = Sitzung.Fenster("Termin erstellen");
            // The appointment window that follows is titled with the generated subject and is
            // saved with its Save button.
            Druecken(dlg, "Termin erstellen");
            var termin = Sitzung.Fenster("Supplier review meeting on Friday");
            Druecken(termin, "Save");
            var kalender = s.Host.Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar).Items.OfType<Outlook.AppointmentItem>();
            // The newest calendar item is the one just saved; subject, times, attendee and body
            // are checked against the sample mail.
            var a = Sitzung.Ui(() => kalender.Last());
            Assert.Equal("Supplier review meeting on Friday, December 18", a.Subject);
            Assert.Equal(new DateTime(2026, 12, 18, 14, 0, 0), a.Start);
            Assert.Equal(new DateTime(2026, 12, 18, 15, 0, 0), a.End);
            Assert.Contains("sarah.johnson@harbor-partners.example", a.RequiredAttendees);
            Assert.Contains("This appointment was created", a.Body);
        }

        [Fact]
        public void ForwardAddressesNamedPersonInDraft()
        {
            s.MailWaehlen("Urlaubsvertretung");
            Los("forward");
            var dlg = Sitzung.Fenster("Mail weiterleiten");
            // First field the name to address, second left empty.
            Tippen(dlg, "Jonas", "");
            Druecken(dlg, "Weiter");
            string text = Entwurf("FW: Urlaubsvertretung", "ohne weitere Eingaben");
            // The draft greets the person typed in.
            Assert.StartsWith("Hallo Jonas,", text);
            Assert.Contains("-----Original Message-----", text);
        }

        [Fact]
        public void PrioritySetsImportanceAndShowsRating()
        {
            s.MailWaehlen("Reklamation Lieferung 4711");
            var mail = Gewaehlt();
            // Set to normal first, so a change to high can only come from the job.
            Sitzung.Ui(() => mail.Importance = Outlook.OlImportance.olImportanceNormal);
            s.Klick("priority");
            string text = Entwurf("Wichtigkeit: Reklamation", "Begründung");
            Assert.StartsWith("Priorität: Hoch", text);
            Assert.Equal(Outlook.OlImportance.olImportanceHigh, mail.Importance);
        }

        [Fact]
        public void ToneRewritesResultIntoDraft()
        {
            string entwurf = "Sehr geehrter Herr Hoffmann, die fehlenden Montageschienen sind heute verschickt worden. Die Schraubenpackung folgt morgen mit der Spedition. Wir bitten die Verzögerung zu entschuldigen und prüfen unsere Abläufe. Ihre Baustelle soll nicht noch einmal warten müssen.";
            // Puts a draft into the result box and picks tone index 2, whose window title is "Ton:
            // Direkt".
            Sitzung.Ui(() => { s.Feld<RichTextBox>("txtResult").Text = entwurf; s.Feld<ComboBox>("cmbTone").SelectedIndex = 2; });
            s.Klick("tonerow");
            string text = Entwurf("Ton: Direkt", "Montageschienen");
            // The direct version of this draft is expected to be shorter.
            Assert.True(text.Length < entwurf.Length);
        }

        [Theory]
        [InlineData("shorten", "Vertragsentwurf Wartungsvertrag", "Gekürzt: Vertragsentwurf", "Wartungsvertrags")]
        [InlineData("summarize", "Reklamation Lieferung 4711", "Zusammenfassung: Reklamation", "20 Montageschienen")]
        [InlineData("threadsummarize", "AW: AW: Projekt Phoenix", "Thread-Zusammenfassung: AW: AW: Projekt Phoenix", "grundsätzlich")]
        [InlineData("actionitems", "Projekt Phoenix: Kickoff-Termin", "Aktionspunkte: ", "Budgetübersicht")]
        public void TextJobsOpenDraftFromMail(string id, string betreff, string titel, string wort)
        {
            // Cleared first so a result left from an earlier test cannot satisfy the check.
            Sitzung.Ui(() => s.Feld<RichTextBox>("txtResult").Text = "");
            s.MailWaehlen(betreff);
            s.Klick(id);
            // "." only waits until the body holds any sentence.
            string text = Entwurf(titel, ".");
            string ergebnis = s.Text("txtResult").Replace("\r", "");
            // Carriage returns are removed before comparing; the draft must start with the more
            // than 20-character result shown in the pane.
            Assert.True(ergebnis.Length > 20 && text.StartsWith(ergebnis), ergebnis + "\n-----\n" + text);
            Assert.True(text.Contains(wort), text);
        }

        [Fact]
        public void CoachingShowsFeedbackOrHint()
        {
            Sitzung.Ui(() => s.Feld<RichTextBox>("txtResult").Text = "");
            s.Klick("coaching");
            // With an empty result box only a status hint appears and no dialog opens.
            Assert.StartsWith("Bitte zuerst einen Entwurf", s.Text("lblStatus"));
            Sitzung.Ui(() => s.Feld<RichTextBox>("txtResult").Text = "Hallo Klaus, die Teile kommen irgendwann. Wir können auch nichts dafür, dass die Spedition langsam ist.");
            s.Klick("coaching");
            var dlg = Sitzung.Fenster("Coaching-Feedback");
            // The feedback quotes the weak phrase from the draft.
            Assert.Contains("Spedition langsam", Sitzung.Ui(() => Sitzung.Alle(dlg).OfType<TextBox>().First().Text));
        }

        [Fact]
        public void ImproveReplacesSelectionInOpenMailWindow()
        {
            // The selection spans line breaks; just it is replaced.
            const string satz = "Die Lieferung ist unterwegs und kommt morgen.\nDer Fahrer ruft vorher an und bringt alles bis zur Baustelle.\nDie Rechnung schicken wir erst danach.";
            var box = Sitzung.Ui(() =>
            {
                var mail = (Outlook.MailItem)s.Host.Application.CreateItem(Outlook.OlItemType.olMailItem);
                mail.Subject = "Verbessern"; mail.Body = "Hallo Herr Hoffmann,\n\n" + satz + "\n\nGruß";
                mail.Display();
                // Last picks the newest form with that title; the selection spans the three-line
                // sentence.
                var b = Sitzung.Alle(Application.OpenForms.Cast<Form>().Last(f => f.Text == "Verbessern")).OfType<RichTextBox>().First();
                b.Select(b.Text.IndexOf(satz), satz.Length);
                return b;
            });
            // Posted because the improve click opens its dialog modally.
            Los("improve");
            var dlg = Sitzung.Fenster("Markierten Text verbessern");
            Tippen(dlg, "Kürzer fassen");
            Druecken(dlg, "Generieren");
            // Waits for the status line that reports the replaced selection.
            Sitzung.Warten(() => s.Text("lblStatus").Contains("Auswahl angepasst") ? "ok" : null);
            string neu = Sitzung.Ui(() => box.SelectedText);
            Assert.StartsWith("Die Lieferung ist unterwegs", neu);
            Assert.NotEqual(satz, neu);
            // Greeting, the new text and closing in order: only the selected sentence changed.
            Assert.Matches("^Hallo Herr Hoffmann,\n+" + System.Text.RegularExpressions.Regex.Escape(neu) + "\n+Gruß", Sitzung.Ui(() => box.Text));
        }

        [Fact]
        public void TranslateOpensForwardWithTranslatedBody()
        {
            s.MailWaehlen("Supplier review meeting");
            // Index 0 picks the first target language.
            Sitzung.Ui(() => s.Feld<ComboBox>("cmbLanguage").SelectedIndex = 0);
            // The log size now, so GesendetSeit reads only this job's answer.
            int ab = Sitzung.ServerLog.Count;
            s.Klick("translaterow");
            string text = Entwurf("[Übersetzt] Supplier review", "Hello Anna");
            Assert.Contains("supplier review on Friday, December 18, 2026", text);
            // A paragraph that the HTML wraps over two lines is a segment too.
            Assert.Contains(Newtonsoft.Json.Linq.JArray.Parse(Sitzung.GesendetSeit(ab)), t => System.Text.RegularExpressions.Regex.IsMatch((string)t, @"^Topics: .+ for 2027 and the\s+contract renewal\."));
            // The backreference \1 requires translated and total counts to match, as in "✅ 12/12
            // Segmente übersetzt".
            Assert.Matches("✅ (\\d+)/\\1 Segmente übersetzt", s.Text("txtResult"));
        }

        [Fact]
        public void JobsWithoutMailOrKeyShowTheirOwnMessage()
        {
            // An empty selection, so every job that needs a mail has none.
            Sitzung.Ui(() => s.Host.Application.ActiveExplorer().Select(new object[0]));
            foreach (var id in new[] { "reply", "quickreply", "appointment", "forward", "priority", "summarize", "threadsummarize", "actionitems", "translaterow" })
            {
                // Cleared before each click so a message from the previous job cannot pass.
                Sitzung.Ui(() => s.Feld<Label>("lblStatus").Text = "");
                s.Klick(id);
                Assert.Contains("Mail auswählen", s.Text("lblStatus"));
            }
            string schluessel = ThisAddIn.ClaudeApiKey;
            ThisAddIn.SaveApiKey("");
            try
            {
                // Posted because a missing key opens the settings dialog modally; cancelling it
                // leaves the key warning in the status line.
                Los("summarize");
                Druecken(Sitzung.Fenster("Einstellungen"), "Abbrechen");
                Assert.StartsWith("⚠ Bitte zuerst Lizenzschlüssel", s.Text("lblStatus"));
            }
            finally { ThisAddIn.SaveApiKey(schluessel); }
        }

        // ---- rules ----

        [Fact]
        public void WithFooterPicksFooterByInputAppointmentAndMailLanguage()
        {
            Setze("_currentActionAccount", Konto);
            s.MailWaehlen("Reklamation"); var de = Gewaehlt();
            s.MailWaehlen("Supplier review"); var en = Gewaehlt();
            Setze("_lastUserInput", "Kita; Haus\r\nBau.");
            // Worked example: "Kita; Haus\r\nBau." becomes "Kita, Haus, Bau", with semicolon and
            // line break turned into commas and the final period dropped; trailing spaces of "Text
            // " go, and a German mail gets the German closing and input footer.
            Assert.Equal("Text\r\n\r\nMit freundlichen Grüßen\r\n\r\n" + ThisAddIn.FooterDefaultsDe[0].Replace("{eingabe}", "Kita, Haus, Bau"), Rufe("WithFooter", "Text  ", false, de));
            // The quoted input is kept for bold formatting.
            Assert.Contains("„Kita, Haus, Bau\"", s.Feld<List<string>>("_footerBoldPhrases"));
            Assert.Equal("Text\r\n\r\nKind regards\r\n\r\n" + ThisAddIn.FooterDefaultsEn[0].Replace("{eingabe}", "Kita, Haus, Bau"), Rufe("WithFooter", "Text", false, en));
            Setze("_lastUserInput", "");
            // Without input the no-input footer [1] is used.
            Assert.Equal("Text\r\n\r\nMit freundlichen Grüßen\r\n\r\n" + ThisAddIn.FooterDefaultsDe[1], Rufe("WithFooter", "Text", false, de));
            // With the appointment flag the appointment footer [2] follows directly, with no
            // closing.
            Assert.Equal("Text\r\n\r\n" + ThisAddIn.FooterDefaultsEn[2], Rufe("WithFooter", "Text", true, en));
            Setze("_currentActionAccount", "schneider.anna@mail.example");
            // For an address not ticked only the closing is added.
            Assert.Equal("Text\r\n\r\nKind regards", Rufe("WithFooter", "Text", false, en));
        }

        [Fact]
        public void DetectLanguageHintCountsMarkerWords()
        {
            Assert.Equal("Englisch", Rufe("DetectLanguageHint", "Hello", "Thank you for the figures, please send your plan"));
            Assert.Equal("Deutsch", Rufe("DetectLanguageHint", "Hallo", "Ich danke für die Zahlen und bitte um den Plan"));
            // With no greeting this mix of German and English marker words counts as German.
            Assert.Equal("Deutsch", Rufe("DetectLanguageHint", null, "die und the and is"));
            // Too few marker words gives null rather than a guess.
            Assert.Null(Rufe("DetectLanguageHint", "ok", "the plan"));
            // Counting does not overlap: after " der " the search goes on past its trailing space,
            // so " der der " holds one match.
            Assert.Equal(1, Rufe("CountOccurrences", " der der ", " der "));
        }

        [Fact]
        public void CleanResultAndHtmlToPlainTextStripNoise()
        {
            // Leading subject and reply prefix lines are dropped, runs of blank lines shrink to
            // one, and the trailing newline goes.
            Assert.Equal("Hallo Anna,\n\nText", Rufe("CleanResult", "Betreff: Test\nAW: x\nHallo Anna,\n\n\n\nText\n"));
            // Head, title and display:none content are dropped, entities decoded, <br> becomes a
            // line break, and the non-breaking space plus doubled spaces collapse to one space.
            Assert.Equal("Grüße\na & b <c>", Rufe("HtmlToPlainText", "<html><head><title>T</title></head><body><div style=\"display:none\">versteckt</div>Gr&uuml;&szlig;e<br>a&nbsp;&amp;  b &lt;c&gt;</body></html>"));
            Assert.Equal("", Rufe("HtmlToPlainText", ""));
        }

        [Fact]
        public void BuildApiErrorMessagePrefersDetailThenErrorThenBody()
        {
            string Fehler(HttpStatusCode code, string body) => (string)Rufe("BuildApiErrorMessage", new HttpResponseMessage(code), body);
            // "detail" wins over error.message when both are present.
            Assert.Equal("Fehler 401: Ungültiger Schlüssel", Fehler(HttpStatusCode.Unauthorized, "{\"detail\":\"Ungültiger Schlüssel\",\"error\":{\"message\":\"x\"}}"));
            Assert.Equal("Fehler 400: bad request", Fehler(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"bad request\"}}"));
            // A non-JSON body of 1000 characters is cut to 400 plus "...".
            Assert.Equal("Fehler 502: " + new string('x', 400) + "...", Fehler(HttpStatusCode.BadGateway, new string('x', 1000)));
            // With an empty body the response's reason phrase is used.
            Assert.Equal("Fehler 503: Service Unavailable", Fehler(HttpStatusCode.ServiceUnavailable, ""));
        }

        [Fact]
        public void ExtractClaudeTextJoinsTextBlocksOnly()
        {
            var antwort = JObject.Parse("{\"content\":[{\"type\":\"text\",\"text\":\" Guten \"},{\"type\":\"tool_use\",\"text\":\"nein\"},{\"type\":\"text\",\"text\":\"Tag \"}]}");
            // Only "text" blocks are joined, giving " Guten Tag " trimmed to "Guten Tag"; the
            // tool_use block is skipped.
            Assert.Equal("Guten Tag", Rufe("ExtractClaudeText", antwort));
            // Content that is not an array yields "".
            Assert.Equal("", Rufe("ExtractClaudeText", JObject.Parse("{\"content\":\"x\"}")));
        }
    }
}
