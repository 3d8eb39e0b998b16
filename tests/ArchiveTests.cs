using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;
using static OutlookAIAssistant.Tests.Sitzung;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant.Tests
{
    // The mail archive window, opened by the pane's "archivesearch" button (shown while the archive
    // is on) against the server stand-in's archive over the sample mailbox; then its rules. The
    // archive is switched off and the login forgotten afterwards.
    [Collection("Pane")]
    public class ArchiveTests : IDisposable
    {
        /// <summary>
        /// Instance and static together, so one set of flags reaches the pane's private methods,
        /// fields and nested types.
        /// </summary>
        const BindingFlags Privat = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly Sitzung s = new Sitzung();

        /// <summary>
        /// With user and password already in the pane's fields, the button opens the search window
        /// directly; the first test forgets them to get the login dialog instead.
        /// </summary>
        public ArchiveTests() => Anmelden(s, Sitzung.ArchivBenutzer, Sitzung.ArchivPasswort);

        /// <summary>
        /// Runs on the UI thread and undoes the archive state, so the next test in the "Pane"
        /// collection starts with the archive off and no login.
        /// </summary>
        public void Dispose() => Sitzung.Ui(() =>
        {
            Rufe(s, "ForgetArchiveCredentials");
            Globals.ThisAddIn.SetArchiveEnabled(false);
            Rufe(s, "RebuildTopPanel");
        });

        internal static object Rufe(Sitzung s, string name, params object[] args) => Sitzung.Ui(() => typeof(AITaskPane).GetMethod(name, Privat).Invoke(s.Pane, args));
        static void Anmelden(Sitzung s, string benutzer, string passwort) => Sitzung.Ui(() =>
        {
            typeof(AITaskPane).GetField("_archiveUser", Privat).SetValue(s.Pane, benutzer);
            typeof(AITaskPane).GetField("_archivePassword", Privat).SetValue(s.Pane, passwort);
        });

        // The button as the pane shows it once the archive is on; its click may open a modal dialog.
        internal static void Knopf(Sitzung s)
        {
            Sitzung.Ui(() => { Globals.ThisAddIn.SetArchiveEnabled(true); Rufe(s, "RebuildTopPanel"); });
            Assert.True(Sitzung.Ui(() => s.Feld<Panel>("topPanel").Controls.Contains(s.Widgets["archivesearch"])));
            Sitzung.Warten(() => s.Widgets["archivesearch"].Enabled);   // off while another job still runs
            // Posted rather than invoked, so a modal dialog opened by the click blocks the UI
            // thread but not the test, which then finds the dialog by its title.
            s.Host.Window.BeginInvoke((Action)(() => s.Klick("archivesearch")));
        }
        internal static Form Fenster(Sitzung s) { Knopf(s); return Sitzung.Fenster("Mailarchiv durchsuchen"); }

        /// <summary>
        /// First throws when no control matches, so a missing control fails the test here.
        /// </summary>
        internal static T In<T>(Form f, Func<T, bool> welches = null) where T : Control => Sitzung.Ui(() => Sitzung.Alle(f).OfType<T>().First(welches ?? (c => true)));
        /// <summary>
        /// The index follows the order of Sitzung.Alle, so adding a text box ahead of others shifts
        /// the numbers used below (0 for search words, 4 for the question).
        /// </summary>
        internal static TextBox Textfeld(Form f, int nummer) => Sitzung.Ui(() => Sitzung.Alle(f).OfType<TextBox>().ElementAt(nummer));
        internal static ListView Liste(Form f) => In<ListView>(f);
        /// <summary>
        /// The status is the label docked at the bottom among the window's direct children.
        /// </summary>
        internal static string Status(Form f) => Sitzung.Ui(() => f.Controls.OfType<Label>().First(l => l.Dock == DockStyle.Bottom).Text);
        internal static void Suchen(Form f, string worte)
        {
            Sitzung.Ui(() => Textfeld(f, 0).Text = worte);
            Druecken(f, "Suchen");
            // "Funde insgesamt" appears only once a search has finished; an error status never
            // matches.
            Sitzung.Warten(() => Status(f).Contains("Funde insgesamt"));
        }
        /// <summary>
        /// OnColumnClick is protected; calling it raises ColumnClick as a header click would.
        /// </summary>
        internal static void Spalte(Form f, int spalte) => Sitzung.Ui(() => typeof(ListView).GetMethod("OnColumnClick", Privat).Invoke(Liste(f), new object[] { new ColumnClickEventArgs(spalte) }));

        // The file handed to the system opener. Mono 6.8 cannot hand a data file on (its shell
        // execute never falls back to xdg-open), so the add-in's message about it is closed.
        [Fact]
        public void ArchiveButtonNeedsKeyThenLoginRemembersItAndForgetsARefusedOne()
        {
            try
            {
                // Without a key the button only shows a "Mailarchiv" message; finally restores the
                // key so later tests can still call the server.
                ThisAddIn.SaveApiKey("");
                Knopf(s);
                Druecken(Sitzung.Fenster("Mailarchiv"), "OK");
                Assert.DoesNotContain(Sitzung.Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToList()), t => t.Contains("durchsuchen"));
            }
            finally { ThisAddIn.SaveApiKey(Sitzung.Schluessel); }

            Rufe(s, "ForgetArchiveCredentials");
            Knopf(s);
            var anmeldung = Sitzung.Fenster("Anmeldung am Mailarchiv");
            // The wrong password is accepted and stored here; it is refused only when the first
            // search reaches the server.
            Sitzung.Ui(() => { Textfeld(anmeldung, 0).Text = Sitzung.ArchivBenutzer; Textfeld(anmeldung, 1).Text = "falsch"; });
            Druecken(anmeldung, "Anmelden");
            var fenster = Sitzung.Fenster("Mailarchiv durchsuchen");
            // Clearing the fields makes LoadArchiveCredentials read the login back from storage.
            Anmelden(s, "", "");
            Assert.True((bool)Rufe(s, "LoadArchiveCredentials"));   // stored encrypted with ProtectedData
            Assert.Equal("falsch", s.Feld<string>("_archivePassword"));

            Sitzung.Ui(() => Textfeld(fenster, 0).Text = "Rechnung");
            Druecken(fenster, "Suchen");
            // After the server refuses the login, the user field is empty and archive_login.bin is
            // gone.
            Sitzung.Warten(() => Status(fenster) == "Fehler: Benutzername oder Passwort für das Mailarchiv ist falsch.");
            Assert.Equal("", s.Feld<string>("_archiveUser"));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Sitzung.Konfig), "archive_login.bin")));
        }

        [Fact]
        public void SearchShowsPreviewAndAttachmentsAndRepliesAndForwardsTheMail()
        {
            var f = Fenster(s);
            // With the "ODER" box on, the second field's word narrows two hits to one.
            Sitzung.Ui(() => { In<CheckBox>(f, c => c.Text.Contains("ODER")).Checked = true; Textfeld(f, 1).Text = "klein"; });
            Suchen(f, "Flyer Montageschienen");
            Assert.StartsWith("1 Funde insgesamt, 1 angezeigt", Status(f));
            Sitzung.Ui(() => Textfeld(f, 1).Text = "");
            Suchen(f, "Flyer Montageschienen");
            // SubItems[4] holds the subject and SubItems[5] the mailbox and folder.
            Assert.Equal(new[] { "Reklamation Lieferung 4711 – fehlende Teile", "Rechnung Nr. 2026-1187 – Druck Flyer" }, Sitzung.Ui(() => Liste(f).Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text).ToArray()));
            Assert.Equal("anna.schneider@nordlicht.example/Inbox", Sitzung.Ui(() => Liste(f).Items[1].SubItems[5].Text));

            Sitzung.Ui(() => Liste(f).Items[1].Selected = true);
            Sitzung.Warten(() => In<RichTextBox>(f).Text.Contains("1.190,00 EUR"));
            Assert.StartsWith("Von: Druckerei Klein Buchhaltung <buchhaltung@druckerei-klein.example>", Sitzung.Ui(() => In<RichTextBox>(f).Text));
            // The attachment bar lists the PDF (opening it needs the system's file opener, which Mono
            // cannot start for data files here).
            Sitzung.KnopfIn(f, "Rechnung_2026-1187.pdf");

            Sitzung.Warten(() => Sitzung.KnopfIn(f, "Antwort schreiben").Enabled);
            // Off, so the reply opens with the quoted mail alone.
            Sitzung.Ui(() => In<CheckBox>(f, c => c.Text == "mit KI behandeln").Checked = false);
            Druecken(f, "Antwort schreiben");
            Sitzung.Fenster("AW: Rechnung Nr. 2026-1187");
            var antwort = (Outlook.MailItem)Sitzung.Ui(() => Globals.ThisAddIn.Application.ActiveInspector().CurrentItem);
            Assert.Equal("buchhaltung@druckerei-klein.example", antwort.To);
            Assert.Contains("Von: Druckerei Klein Buchhaltung", antwort.Body);
            Assert.Contains("1.190,00 EUR", antwort.Body);

            Sitzung.Warten(() => Sitzung.KnopfIn(f, "Weiterleiten").Enabled);
            Druecken(f, "Weiterleiten");
            Sitzung.Fenster("WG: Rechnung Nr. 2026-1187");
            // Waits until the forwarded item carries its attachment, which may arrive after the
            // inspector shows.
            var weiter = (Outlook.MailItem)Sitzung.Warten(() => Globals.ThisAddIn.Application.ActiveInspector().CurrentItem is Outlook.MailItem m && m.Attachments.Count > 0 ? m : null);
            Assert.EndsWith("Rechnung_2026-1187.pdf", weiter.Attachments[1].FileName);
            Assert.Contains("Betreff: Rechnung Nr. 2026-1187", weiter.Body);

            // Size and preview side are kept for the next opening; the trace file is written.
            Sitzung.Ui(() => { f.Width = 1111; In<ComboBox>(f, c => c.Items.Contains("rechts")).SelectedIndex = 1; f.Close(); });
            var wieder = Fenster(s);
            Assert.Equal(1111, Sitzung.Ui(() => wieder.Width));
            Assert.Equal(DockStyle.Right, Sitzung.Ui(() => In<RichTextBox>(wieder).Parent.Dock));
            Sitzung.Ui(() => In<ComboBox>(wieder, c => c.Items.Contains("rechts")).SelectedIndex = 0);
            Assert.Contains("Suchfenster geoeffnet", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Sitzung.Konfig), "archiv_ablauf.log")));

            // A script attachment is started only after a question; "No" writes and starts nothing.
            Suchen(wieder, "Sendung 4471");
            Sitzung.Ui(() => Liste(wieder).Items[0].Selected = true);
            var skript = Sitzung.Warten(() => Sitzung.Alle(wieder).OfType<Button>().FirstOrDefault(b => b.Text.Contains("Sendungsdetails.js")));
            s.Host.Window.BeginInvoke((Action)(() => skript.PerformClick()));
            Druecken(Sitzung.Warten(() => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.Text == "Mailarchiv")), "No");
            Sitzung.Warten(() => Status(wieder) == "Bereit.");
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "OutlookAI-Archiv", "Sendungsdetails.js")));
        }

        [Fact]
        public void QuestionDerivesTermsSearchesFetchesTextsAndShowsAnswer()
        {
            var f = Fenster(s);
            // "Volltexte" makes the answer rest on fetched full texts, hence "davon 3 im
            // Volltext".
            Sitzung.Ui(() => { In<CheckBox>(f, c => c.Text.StartsWith("Volltexte")).Checked = true; Textfeld(f, 4).Text = "Wann findet der Kickoff für Projekt Phoenix statt?"; });
            Druecken(f, "Fragen");
            // "Fragen" turning enabled again marks the whole job as done, not just the first words
            // of the answer.
            Sitzung.Warten(() => In<RichTextBox>(f).Text.StartsWith("Antwort des KI-Assistenten") && Sitzung.KnopfIn(f, "Fragen").Enabled, 60);
            string antwort = Sitzung.Ui(() => In<RichTextBox>(f).Text);

            Assert.Contains("Phoenix", Sitzung.Ui(() => Textfeld(f, 0).Text));
            Assert.Equal(3, Sitzung.Ui(() => Liste(f).Items.Count));
            Assert.Contains("Grundlage: 3 Treffer, davon 3 im Volltext", antwort);
            Assert.Contains("Kickoff auf Donnerstag, 17.12.2026", antwort);
            Assert.Contains("Frage beantwortet", File.ReadAllText(Path.Combine(Path.GetDirectoryName(Sitzung.Konfig), "archiv_ablauf.log")));
        }

        [Fact]
        public void ColumnsSortByHitDateSizeOrTextAndSizesDatesAndPageSizesRead()
        {
            // Sorting reads date and size from the JObject in Tag; SubItems[3] holds the sender.
            ListViewItem Zeile(string datum, long groesse, string absender) => new ListViewItem(new[] { "", "", "", absender }) { Tag = new JObject { ["date"] = datum, ["size"] = groesse } };
            var a = Zeile("2026-12-09T07:45:00+01:00", 900, "bernd");
            var b = Zeile("2026-11-05T13:30:00+01:00", 2000, "Anna");
            var ohne = new ListViewItem(new[] { "", "", "", "" });
            var vergleich = (IComparer)Activator.CreateInstance(typeof(AITaskPane).GetNestedType("ArchivSpaltenVergleich", Privat));
            int Vergleiche(int spalte, bool ab, ListViewItem x, ListViewItem y)
            {
                vergleich.GetType().GetField("Spalte").SetValue(vergleich, spalte);
                vergleich.GetType().GetField("Absteigend").SetValue(vergleich, ab);
                return Math.Sign(vergleich.Compare(x, y));
            }
            Assert.Equal(1, Vergleiche(0, false, a, b));
            Assert.Equal(-1, Vergleiche(0, true, a, b));
            // An item without a Tag sorts before one with it.
            Assert.Equal(1, Vergleiche(0, false, b, ohne));
            // Column 2 sorts by size: 900 bytes before 2000.
            Assert.Equal(-1, Vergleiche(2, false, a, b));
            Assert.Equal(1, Vergleiche(3, false, a, b));

            Assert.Equal("", Regel("ArchivGroesse", 0L));
            // Whole KB are cut down, not rounded: 500 bytes shows 0 KB, and 1536 bytes (1.5 KB)
            // shows 1 KB.
            Assert.Equal("0 KB", Regel("ArchivGroesse", 500L));
            Assert.Equal("1 KB", Regel("ArchivGroesse", 1536L));
            // 2621440 bytes are 2.5 MB; the expected text uses the current culture's decimal sign.
            Assert.Equal(2.5.ToString("0.0") + " MB", Regel("ArchivGroesse", 2621440L));

            // 07:45 at +01:00 is 06:45 UTC, shown in local time; an unreadable date gives
            // DateTime.MinValue.
            Assert.Equal(new DateTimeOffset(2026, 12, 9, 6, 45, 0, TimeSpan.Zero).LocalDateTime, Regel("ArchivDatum", (JObject)a.Tag));
            Assert.Equal(DateTime.MinValue, Regel("ArchivDatum", new JObject { ["date"] = "gestern" }));

            var anzahl = new ComboBox();
            anzahl.Items.AddRange(new object[] { "25", "100", "alle" });
            // No selection counts as "alle", which means 1000.
            Assert.Equal(1000, Regel("AnzahlAusAuswahl", anzahl));
            anzahl.SelectedIndex = 1;
            Assert.Equal(100, Regel("AnzahlAusAuswahl", anzahl));
            anzahl.SelectedIndex = 2;
            Assert.Equal(1000, Regel("AnzahlAusAuswahl", anzahl));
        }

        [Fact]
        public void QuoteShowsEncodedHeadersThenTheMailsHtmlOrItsEncodedText()
        {
            var kopf = new JObject { ["from"] = "A <a@x.example>", ["date"] = "2026-12-09", ["to"] = "B", ["subject"] = "S & T" };
            // Header values and plain text are HTML-encoded and line breaks become <br>; when
            // "html" is not empty it is appended unchanged.
            string ausText = (string)Regel("ArchivZitatHtml", new JObject(kopf) { ["text"] = "a<b\nc", ["html"] = "" });
            Assert.Contains("<b>Von:</b> A &lt;a@x.example&gt;<br>", ausText);
            Assert.Contains("<b>Betreff:</b> S &amp; T</div>", ausText);
            Assert.EndsWith("</div><div>a&lt;b<br>c</div>", ausText);
            Assert.EndsWith("</div><p>Hallo</p>", (string)Regel("ArchivZitatHtml", new JObject(kopf) { ["text"] = "Hallo", ["html"] = "<p>Hallo</p>" }));
        }
    }
}
