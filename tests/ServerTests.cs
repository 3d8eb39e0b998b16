using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OutlookAIAssistant.Tests
{
    // The paths every job rests on, through the pane against the server stand-in: a refused licence
    // key, a streamed answer, and archive hits paged into the archive window.
    [Collection("Pane")]
    public class ServerTests
    {
        readonly Sitzung s = new Sitzung();

        // A job keeps its buttons off until its answer is in; a click before that does nothing.
        void Klick(string id) { Sitzung.Warten(() => s.Widgets[id].Enabled); s.Klick(id); }

        [Fact]
        public void RefusedKeyShowsTheServersDetailInThePane()
        {
            try
            {
                // The prefix makes the key wrong. The finally block puts the right one back.
                ThisAddIn.SaveApiKey("falsch-" + Sitzung.Schluessel);
                s.MailWaehlen("Reklamation Lieferung 4711");
                Klick("summarize");
                // Summarize shows "❌ [status] detail" in the status line and only the detail in
                // the result box.
                Sitzung.Warten(() => s.Text("lblStatus") == "❌ [401] Ungültiger Lizenzschlüssel.");
                Assert.Equal("Ungültiger Lizenzschlüssel.", s.Text("txtResult"));

                Klick("coaching");
                // Coaching reports the same refusal in its own form.
                Sitzung.Warten(() => s.Text("lblStatus") == "Fehler 401: Ungültiger Lizenzschlüssel.");

                // A refused reply leaves the error in the status line and opens no draft.
                Klick("reply");
                var dlg = Sitzung.Fenster("Antwort schreiben");
                Sitzung.Druecken(dlg, "Generieren");
                // The reply button coming back on shows the job is over.
                Sitzung.Warten(() => s.Text("lblStatus") == "❌ [401] Ungültiger Lizenzschlüssel." && s.Widgets["reply"].Enabled);
                // A wait cannot prove that no window opens, so a late draft gets this time to
                // appear first.
                System.Threading.Thread.Sleep(1500);
                Assert.DoesNotContain(Sitzung.Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToList()), t => t.StartsWith("RE: "));
                // The error stays and is not overwritten after the job ends.
                Assert.Equal("❌ [401] Ungültiger Lizenzschlüssel.", s.Text("lblStatus"));
            }
            finally { ThisAddIn.SaveApiKey(Sitzung.Schluessel); }
        }

        // The whole streamed answer (far more than 5 deltas) reaches the result and the draft,
        // run after run.
        [Fact]
        public void StreamedAnswerReachesTheResultAndTheDraftWhole()
        {
            for (int lauf = 0; lauf < 3; lauf++)
            {
                // Earlier summary windows are closed so that Entwurf finds this run's window.
                Sitzung.Ui(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Text.StartsWith("Zusammenfassung")).ToList()) f.Close(); });
                // Only what the server sends after this count belongs to this run.
                int stand = Sitzung.ServerLog.Count;
                s.MailWaehlen("Reklamation Lieferung 4711");
                Klick("summarize");
                string text = WritingJobsTests.Entwurf("Zusammenfassung: Reklamation", ".");
                // Line breaks are compared without "\r", since the result box and the draft may
                // differ in them.
                string gesendet = ((string)ArchiveTests.Rufe(s, "CleanResult", Sitzung.GesendetSeit(stand))).Replace("\r", "");
                Assert.True(gesendet.Length > 200, gesendet);
                // The draft may carry more after the answer, so only its start is compared.
                Assert.StartsWith(gesendet, text);
                Assert.Equal(gesendet, s.Text("txtResult").Replace("\r", ""));
                Sitzung.Warten(() => s.Text("lblStatus").StartsWith("✅ Fertig!"));
            }
        }

        [Fact]
        public void ArchiveHitsArePagedIntoTheWindowSortedThereOrByTheArchiveAndLimitedToAPeriod()
        {
            string ordner = Path.Combine(Sitzung.Postfach, "Altarchiv");
            Directory.CreateDirectory(ordner);
            // Message i is dated the i-th day of the month, so message 30 is the newest.
            for (int i = 1; i <= 30; i++)
                File.WriteAllText(Path.Combine(ordner, i.ToString("00") + ".eml"), $"From: Archiv <archiv@alt.example>\r\nTo: anna.schneider@nordlicht.example\r\n" +
                    $"Subject: Altarchiv Meldung {i}\r\nDate: {i} Jan 2024 10:00:00 +0100\r\nMessage-ID: <alt{i}@alt.example>\r\n\r\nMeldung {i} aus dem Altarchiv.\r\n");
            try
            {
                using (new ArchiveTests())
                {
                    var f = ArchiveTests.Fenster(s);
                    // The first page size is picked, and the status shows 25 loaded.
                    Sitzung.Ui(() => ArchiveTests.In<ComboBox>(f, c => c.Items.Contains("25")).SelectedIndex = 0);
                    ArchiveTests.Suchen(f, "altarchiv");
                    string Erste() => Sitzung.Ui(() => ArchiveTests.Liste(f).Items[0].SubItems[4].Text);
                    Assert.StartsWith("30 Funde insgesamt, 25 angezeigt", ArchiveTests.Status(f));
                    Assert.Equal("Altarchiv Meldung 30", Erste());
                    Assert.Equal("Altarchiv", Sitzung.Ui(() => ArchiveTests.Liste(f).Items[0].SubItems[5].Text));

                    // The sort covers only the 25 loaded rows, messages 30 down to 6. Ascending,
                    // the oldest of them, 6, comes first.
                    ArchiveTests.Spalte(f, 0);
                    Assert.Equal("Altarchiv Meldung 6", Erste());
                    Assert.StartsWith("Sortiert nur die 25 geladenen von 30 Funden", ArchiveTests.Status(f));
                    // A second click on the same column hands the order back to the archive, which
                    // reloads asynchronously.
                    ArchiveTests.Spalte(f, 0);
                    Sitzung.Warten(() => ArchiveTests.Status(f).StartsWith("30 Funde insgesamt, 25 angezeigt") && Erste() == "Altarchiv Meldung 30");

                    // The remaining 5 of the 30 hits.
                    Sitzung.Druecken(f, "Weitere 5 laden");
                    Sitzung.Warten(() => ArchiveTests.Status(f).StartsWith("30 Funde insgesamt, 30 angezeigt"));
                    Assert.Equal("Altarchiv Meldung 1", Sitzung.Ui(() => ArchiveTests.Liste(f).Items[29].SubItems[4].Text));
                    // Once every hit is loaded, the button goes off.
                    Assert.False(Sitzung.Ui(() => Sitzung.KnopfIn(f, "Weitere").Enabled));

                    Sitzung.Ui(() =>
                    {
                        ArchiveTests.In<ComboBox>(f, c => c.Items.Contains("Benutzerdefiniert")).SelectedIndex = 4;
                        var datum = Sitzung.Alle(f).OfType<DateTimePicker>().ToList();
                        // Both ends are included: the 10th, 11th and 12th give 3 hits.
                        datum[0].Value = new DateTime(2024, 1, 10); datum[1].Value = new DateTime(2024, 1, 12);
                    });
                    ArchiveTests.Suchen(f, "altarchiv");
                    Assert.StartsWith("3 Funde insgesamt, 3 angezeigt", ArchiveTests.Status(f));
                }
            }
            finally { Directory.Delete(ordner, true); }
        }
    }
}
