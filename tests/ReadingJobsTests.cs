using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static OutlookAIAssistant.Tests.Sitzung;

namespace OutlookAIAssistant.Tests
{
    // The pane's reading jobs: attachment, search & analyze, invoice export; then the rules they rest on.
    [Collection("Pane")]
    public class ReadingJobsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test gets its own Sitzung.
        /// </summary>
        readonly Sitzung s = new Sitzung();

        // A click whose handler opens a modal dialog first must not wait for it.
        void Los(Action klick) => s.Host.Window.BeginInvoke(klick);
        /// <summary>
        /// For a static method, reflection ignores the instance, so this one helper reaches both
        /// the static and the instance members of the pane.
        /// </summary>
        object Rufe(string name, params object[] args) => Sitzung.Ui(() => typeof(AITaskPane).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(s.Pane, args));

        /// <summary>
        /// The window can open before its text is complete, so this polls the first RichTextBox
        /// until it holds the expected part. It returns the form so the caller can close it.
        /// </summary>
        static Form Entwurf(string titel, string enthaelt, out string text)
        {
            var form = Sitzung.Fenster(titel, 40);
            var box = Sitzung.Ui(() => Sitzung.Alle(form).OfType<RichTextBox>().First());
            text = Sitzung.Warten(() => box.Text.Contains(enthaelt) ? box.Text : null);
            return form;
        }

        [Fact]
        public void AttachmentSummarizesPdfDocxAndChosenTextFileIntoMail()
        {
            // Start from a non-default colour so the check below shows that the job resets the
            // result box to WindowText.
            Sitzung.Ui(() => s.Feld<RichTextBox>("txtResult").ForeColor = Color.Red);
            s.MailWaehlen("Rechnung Nr. 2026-1187");
            s.Klick("attachment");
            Entwurf("Anhang: Rechnung_2026-1187.pdf", "Rechnungsnummer: 2026-1187", out _);
            Assert.Equal(SystemColors.WindowText, Sitzung.Ui(() => s.Feld<RichTextBox>("txtResult").ForeColor));

            s.MailWaehlen("Vertragsentwurf Wartungsvertrag");
            s.Klick("attachment");
            Entwurf("Anhang: Wartungsvertrag_Entwurf.docx", "Servicetechnik Vogel GmbH", out _);

            s.MailWaehlen("Q4 figures and agenda");
            // This mail has more than one attachment, so the click opens a modal chooser. A direct
            // click would block this thread.
            Los(() => s.Klick("attachment"));
            var dlg = Sitzung.Fenster("Anhang auswählen");
            // A chooser row is a Panel whose only child carries the file name. The row is found by
            // that name and clicked as a whole.
            var zeile = Sitzung.Ui(() => Sitzung.Alle(dlg).OfType<Panel>().First(p => p.Controls.Count == 1 && p.Controls[0].Text == "agenda_review_2027-01-12.md"));
            // Panel has no PerformClick, and OnClick is protected, so it is raised through
            // reflection.
            Sitzung.Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(zeile, new object[] { EventArgs.Empty }));
            Entwurf("Anhang: agenda_review_2027-01-12.md", "Marketing overspend", out string text);
            Assert.DoesNotContain("Marketing;40000", text);

            s.MailWaehlen("Urlaubsvertretung");
            // A mail without attachments opens no window, so a plain click returns and the status
            // can be read at once.
            s.Klick("attachment");
            Assert.Equal("Keine Anhänge.", s.Text("lblStatus"));
        }

        [Fact]
        public void SearchAnalyzeFindsSenderMailsAndCalendarEntriesInRange()
        {
            s.MailWaehlen("Projekt Phoenix");
            Los(() => s.Klick("searchanalyze"));
            var dlg = Sitzung.Fenster("suchen & analysieren");
            Sitzung.Ui(() =>
            {
                var alle = Sitzung.Alle(dlg).ToList();
                alle.OfType<ComboBox>().ElementAt(1).SelectedIndex = 2;
                alle.OfType<TextBox>().First().Text = "Weber";
                // The first picker is the start of the range and the second is the end.
                var datum = alle.OfType<DateTimePicker>().ToList();
                datum[0].Value = new DateTime(2026, 12, 1);
                datum[1].Value = new DateTime(2026, 12, 31);
            });
            Druecken(dlg, "Suchen");
            Entwurf("Analyse: Mails/Kalender", "Weihnachtsfeier Team", out string text);
            // Every occurrence of a weekly series in the range is listed, not only its first.
            foreach (var teil in new[] { "Markus Weber | 07.12.2026 | Betreff: Projekt Phoenix", "Markus Weber | 09.12.2026 | Betreff: AW: AW: Projekt Phoenix", "17.12.2026 11:00 - 12:30 | Projekt Phoenix Kickoff",
                "07.12.2026 09:00 - 09:30 | Jour fixe Projekt Phoenix", "14.12.2026 09:00 - 09:30 | Jour fixe Projekt Phoenix", "28.12.2026 09:00 - 09:30 | Jour fixe Projekt Phoenix" })
                Assert.Contains(teil, text);
            // Mails from another sender are left out of the analysis.
            Assert.DoesNotContain("Julia Becker |", text);
            Assert.DoesNotContain("Jahresplanung", text);
            // The analysis also lands in the pane's result box, not only in the draft.
            Assert.Contains("Weihnachtsfeier Team", s.Text("txtResult"));
        }

        [Fact]
        public void ExtractInvoicesSavesPdfUnderDocumentDateAndSkipsDuplicate()
        {
            // A fresh folder for each run means no leftover PDF from an earlier run can count as a
            // duplicate.
            string ziel = Path.Combine(Path.GetTempPath(), "oaa-rechnungen-" + Guid.NewGuid().ToString("N"));
            Rufe("SaveInvoiceExportPath", ziel);
            string Lauf()
            {
                Los(() => s.Klick("extractinvoices"));
                var dlg = Sitzung.Fenster("Rechnungen extrahieren");
                Sitzung.Ui(() =>
                {
                    Sitzung.Alle(dlg).OfType<ComboBox>().ElementAt(1).SelectedIndex = 4;
                    var datum = Sitzung.Alle(dlg).OfType<DateTimePicker>().ToList();
                    datum[0].Value = new DateTime(2026, 11, 1);
                    datum[1].Value = new DateTime(2026, 11, 30);
                });
                Druecken(dlg, "Weiter");
                // The draft is closed so that the next run waits for its own window, not this one
                // with the same title.
                var mail = Entwurf("Rechnungen extrahiert", "Duplikate", out string text);
                Sitzung.Ui(() => mail.Close());
                return text;
            }
            Assert.Contains("Gefundene Mails: 1\nGespeicherte PDFs: 1\nDuplikate übersprungen: 0", Lauf());
            // The file is filed under a yyyy-MM folder of the document date and named
            // yyyyMMdd_sender_attachment name.
            Assert.Equal(new[] { Path.Combine(ziel, "2026-11", "20261103_buchhaltung@druckerei-klein.example_Rechnung_2026-1187.pdf") }, Directory.GetFiles(ziel, "*", SearchOption.AllDirectories));
            // The same range a second time finds the same PDF: nothing is saved and one duplicate
            // is counted.
            Assert.Contains("Gespeicherte PDFs: 0\nDuplikate übersprungen: 1", Lauf());
            // The duplicate leaves no second copy under another name.
            Assert.Single(Directory.GetFiles(ziel, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void InvoiceKeywordDialogSavesListAndFileFallsBackToDefaults()
        {
            string datei = Path.Combine(Path.GetDirectoryName(Sitzung.Konfig), "invoice_keywords.json");
            var standard = new List<(string, bool)> { ("Rechnung", true), ("Invoice", true) };
            List<(string, bool)> Geladen() => (List<(string, bool)>)Rufe("LoadInvoiceKeywords");
            try
            {
                // The handler is called directly, with a null sender. It opens a modal dialog, so
                // it is posted rather than awaited.
                Los(() => Rufe("BtnManageInvoiceKeywords_Click", null, EventArgs.Empty));
                var dlg = Sitzung.Fenster("Rechnungen extrahieren – Einstellungen");
                Sitzung.Ui(() => { Sitzung.Alle(dlg).OfType<CheckedListBox>().First().SetItemChecked(0, false); Sitzung.Alle(dlg).OfType<TextBox>().First().Text = "Gutschrift"; });
                Druecken(dlg, "Hinzufügen");
                Druecken(dlg, "Speichern");
                // The stored list keeps its order and ticks, and the added keyword is appended
                // ticked.
                Assert.Equal(new List<(string, bool)> { ("Rechnung", false), ("Invoice", true), ("Gutschrift", true) }, Sitzung.Warten(() => File.Exists(datei) ? Geladen() : null));
                // Both an empty list and content that is not JSON fall back to the two ticked
                // defaults.
                File.WriteAllText(datei, "[]");
                Assert.Equal(standard, Geladen());
                File.WriteAllText(datei, "kein JSON");
                Assert.Equal(standard, Geladen());
            }
            finally { File.Delete(datei); }
        }


        [Fact]
        public void InvoiceDateRulesSkipRangesAndMeasureGapToLabel()
        {
            string text = "Leistung von 01.10.2026 bis 31.10.2026, Rechnungsdatum: 03.11.2026";
            int[] pos = { text.IndexOf("01.10."), text.IndexOf("31.10."), text.IndexOf("03.11.") };
            // 10 is the length of dd.MM.yyyy. The two dates between "von" and "bis" count as a
            // period; the labelled date does not.
            Assert.Equal(new[] { true, true, false }, pos.Select(p => (bool)Regel("IstZeitraumKontext", text, p, 10)));
            var labels = Regex.Matches(text, "Rechnungsdatum").Cast<Match>().ToList();
            // The gap runs from the end of the label to the date. Here that is ": ", so 2.
            Assert.Equal(2, Regel("AbstandZumLabel", labels, pos[2], 10));
            // A position inside the label counts as gap 0.
            Assert.Equal(0, Regel("AbstandZumLabel", labels, labels[0].Index + 3, 10));
            // With no label, the gap is int.MaxValue, so any labelled candidate ranks ahead.
            Assert.Equal(int.MaxValue, Regel("AbstandZumLabel", new List<Match>(), pos[2], 10));
            var kandidaten = pos.Select(p => (p, 10, DateTime.ParseExact(text.Substring(p, 10), "dd.MM.yyyy", null)));
            // Only the date outside the period survives, together with its gap of 2.
            Assert.Equal(new[] { (new DateTime(2026, 11, 3), 2) }, (IEnumerable<(DateTime, int)>)Regel("DatumsKandidatenBewerten", text, labels, kandidaten));
        }

        [Fact]
        public void KeywordMatchesWholeWordInSubjectIgnoringCase()
        {
            // Case is ignored.
            Assert.True((bool)Regel("StichwortImBetreff", "Rechnung Nr. 2026-1187 – Druck Flyer", "rechnung"));
            // A keyword with spaces and dots still matches.
            Assert.True((bool)Regel("StichwortImBetreff", "Your invoice (No. 4.2)", "No. 4.2"));
            // A keyword that is only the start of a longer word does not match.
            Assert.False((bool)Regel("StichwortImBetreff", "Rechnungskorrektur 11/2026", "Rechnung"));
        }

        [Fact]
        public void QuickPeriodSetsWeekMonthYearAndLocksPickers()
        {
            var ergebnis = Sitzung.Ui(() =>
            {
                var auswahl = new ComboBox();
                auswahl.Items.AddRange(new object[] { "frei", "Woche", "Monat", "Jahr" });
                var von = new DateTimePicker(); var bis = new DateTimePicker();
                // The method returns the change handler. It is called here directly instead of
                // being wired to the box.
                var wechsel = (EventHandler)Regel("SchnellZeitraumSetzen", auswahl, von, bis);
                // Free comes last, so it is checked on pickers that the previous step locked.
                return new[] { 1, 2, 3, 0 }.Select(i => { auswahl.SelectedIndex = i; wechsel(auswahl, EventArgs.Empty); return (von.Value.Date, bis.Value.Date, von.Enabled || bis.Enabled); }).ToList();
            });
            // (DayOfWeek + 6) % 7 counts the days back to Monday: Sunday (0) gives 6, Monday gives
            // 0. The week runs Monday to Sunday.
            DateTime heute = DateTime.Today, montag = heute.AddDays(-(((int)heute.DayOfWeek + 6) % 7)), erster = heute.AddDays(1 - heute.Day);
            Assert.Equal((montag, montag.AddDays(6), false), ergebnis[0]);
            // The month ends one day before the first of the next month, so February ends on the
            // 28th or 29th.
            Assert.Equal((erster, erster.AddMonths(1).AddDays(-1), false), ergebnis[1]);
            Assert.Equal((new DateTime(heute.Year, 1, 1), new DateTime(heute.Year, 12, 31), false), ergebnis[2]);
            // Free only unlocks the pickers; their dates are not checked.
            Assert.True(ergebnis[3].Item3);
        }
    }
}
