/*
 * Drives the pane's settings, layout and footer dialogs, usage label, update banner and ribbon
 * button on the running host, then checks the effect at once and again after Neu() has made the
 * add-in reload config.json. Non-public members of AITaskPane, ThisAddIn and RibbonAI are reached
 * by reflection with Privat. A click that opens a modal dialog is posted with BeginInvoke (Los,
 * Oeffne), so the test thread stays free to find the window by title, fill it on the UI thread and
 * close it with Fertig. Each test writes back what it changed in a finally block, because all
 * tests share one add-in and one config file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static OutlookAIAssistant.Tests.Sitzung;

namespace OutlookAIAssistant.Tests
{
    // Settings, closing texts, button layout, usage display, update notice and ribbon: each used
    // through the pane, then read back from config.json as after a restart. Every changed setting
    // is restored (key, language "de", font 8, archive off, no layout file).
    [Collection("Pane")]
    public class SettingsTests
    {
        /// <summary>
        /// NonPublic plus both Instance and Static, so one set of flags finds static config members
        /// and instance fields of the pane alike.
        /// </summary>
        const BindingFlags Privat = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Constructing Sitzung starts the shared host on first use and closes every open form
        /// except the explorer window, so each test begins without leftover dialogs.
        /// </summary>
        readonly Sitzung s = new Sitzung();

        // StartTests makes a second RibbonAI (the language refresh must reach the host's one) and
        // may leave the pane hidden, where its buttons take no clicks.
        public SettingsTests()
        {
            // The target is null because _instance is static; the value is the ribbon object the
            // host took from the add-in's RibbonExtensibility.
            typeof(RibbonAI).GetField("_instance", Privat).SetValue(null, s.Host.AddIn.RibbonExtensibility);
            // Visibility is control state, so it is set on the window's thread through Sitzung.Ui.
            Sitzung.Ui(() => s.Host.Factory.TaskPanes.First().Visible = true);
        }

        /// <summary>
        /// Goes through the property on every call instead of keeping an instance, so after Neu()
        /// later edits reach the freshly loaded config.
        /// </summary>
        static AddinConfig Cfg => (AddinConfig)typeof(ThisAddIn).GetProperty("Config", Privat).GetValue(null);
        // A restart as far as the settings go: the cached config is dropped and config.json read again.
        static AddinConfig Neu() { typeof(ThisAddIn).GetField("_config", Privat).SetValue(null, null); return Cfg; }

        /// <summary>
        /// Calls a non-public AITaskPane method by name on the UI thread with the pane as target;
        /// reflection ignores the target for static methods, and GetMethod throws if the name is
        /// overloaded.
        /// </summary>
        object Rufe(string name, params object[] args) => Sitzung.Ui(() => typeof(AITaskPane).GetMethod(name, Privat).Invoke(s.Pane, args));
        /// <summary>
        /// BeginInvoke only posts the click and returns, so a handler that blocks in a modal dialog
        /// does not block the test thread.
        /// </summary>
        void Los(Button knopf) => s.Host.Window.BeginInvoke((Action)(() => knopf.PerformClick()));
        /// <summary>
        /// After posting the click, polls for a visible form whose title contains titel, for up to
        /// 20 seconds.
        /// </summary>
        Form Oeffne(string knopf, string titel) { Los(s.Feld<Button>(knopf)); return Sitzung.Fenster(titel); }
        /// <summary>
        /// Warten on a bool returns only once it is true, so this waits until the form is disposed
        /// or times out after 30 seconds.
        /// </summary>
        static void Fertig(Form form, string knopf) { Druecken(form, knopf); Sitzung.Warten(() => form.IsDisposed); }
        /// <summary>
        /// First control of type T in the depth-first order of Sitzung.Alle, or null when there is
        /// none.
        /// </summary>
        static T In<T>(Form form) where T : Control => Sitzung.Ui(() => Sitzung.Alle(form).OfType<T>().FirstOrDefault());
        /// <summary>
        /// The key field is found by its password character, not by a name; the result is null when
        /// the dialog has no such field, which the enterprise-key check relies on.
        /// </summary>
        static TextBox Schluesselfeld(Form form) => Sitzung.Ui(() => Sitzung.Alle(form).OfType<TextBox>().FirstOrDefault(t => t.PasswordChar != '\0'));
        /// <summary>
        /// True when the catalog id's widget is a direct child of topPanel; the layout and archive
        /// checks take absence from topPanel as hidden.
        /// </summary>
        bool ImPanel(string id) => Sitzung.Ui(() => s.Feld<Panel>("topPanel").Controls.Contains(s.Widgets[id]));

        [Fact]
        public void EmptyKeyIsRemovedAndAskedForAtNextActionAndEnterpriseKeyHidesField()
        {
            // The finally block removes the HKLM key and stores the run's key again even when an
            // assertion fails, since later tests need a working key.
            try
            {
                var dlg = Oeffne("btnSettings", "Einstellungen");
                Sitzung.Ui(() => Schluesselfeld(dlg).Text = "");
                Fertig(dlg, "Speichern");
                // After a reload the key reads as "", so an empty field is stored as empty.
                Assert.Equal("", Neu().ApiKey);

                s.MailWaehlen("Urlaubsvertretung");
                // Posted, because with no key the summarize click first opens the settings dialog
                // modally, which the next line waits for.
                s.Host.Window.BeginInvoke((Action)(() => s.Klick("summarize")));
                dlg = Sitzung.Fenster("Einstellungen");
                Sitzung.Ui(() => Schluesselfeld(dlg).Text = Sitzung.Schluessel);
                Fertig(dlg, "Speichern");
                // Saving the key lets the interrupted summarize go on; 40 seconds because the
                // result needs a server round trip.
                Sitzung.Fenster("Zusammenfassung: Urlaubsvertretung", 40);
                Assert.Equal(Sitzung.Schluessel, Neu().ApiKey);

                // A key the administrator put under HKLM is used, and the key field is not shown.
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OutlookAIAssistant")) k.SetValue("ApiKey", Sitzung.Schluessel);
                // With the user key cleared, the key read back next can only come from the
                // registry value written above.
                ThisAddIn.SaveApiKey("");
                Assert.True(ThisAddIn.EnterpriseKeyActive);
                Assert.Equal(Sitzung.Schluessel, ThisAddIn.ClaudeApiKey);
                dlg = Oeffne("btnSettings", "Einstellungen");
                // No password-char text box exists in the dialog while the machine key is active.
                Assert.Null(Schluesselfeld(dlg));
                Fertig(dlg, "Abbrechen");
            }
            finally
            {
                // The false argument makes DeleteSubKeyTree not throw when the key is already
                // gone.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\OutlookAIAssistant", false);
                ThisAddIn.SaveApiKey(Sitzung.Schluessel);
            }
        }

        [Fact]
        public void FontLanguageWidthAndArchiveApplyAtOnceAndSurviveRestart()
        {
            // Kept to restore the pane width through ApplyTaskPaneWidthPreset in the finally
            // block.
            int breite = Sitzung.Ui(() => s.Pane.Width);
            try
            {
                var dlg = Oeffne("btnSettings", "Einstellungen");
                Sitzung.Ui(() =>
                {
                    // The first track bar is the font size and the first combo box the language;
                    // index 2 turns out as "en" in the reload at 104, and 10 as a 10-point font on
                    // btnReply.
                    Sitzung.Alle(dlg).OfType<TrackBar>().First().Value = 10;
                    Sitzung.Alle(dlg).OfType<ComboBox>().First().SelectedIndex = 2;
                    Sitzung.Alle(dlg).OfType<CheckBox>().First(c => c.Text.Contains("Mailarchiv")).Checked = true;
                });
                // The "Groß" preset is applied before saving: the pane is 320 pixels wide while
                // the dialog is still open.
                Druecken(dlg, "Groß");
                Assert.Equal(320, Sitzung.Ui(() => s.Pane.Width));
                Fertig(dlg, "Speichern");
                Assert.Equal(10f, Sitzung.Ui(() => s.Feld<Button>("btnReply").Font.Size));
                // The ribbon label switches to English only because the constructor pointed
                // RibbonAI._instance at the host's ribbon object.
                Assert.Equal("AI Assistant", Sitzung.Ui(() => s.RibbonButton().Text));
                Assert.True(ImPanel("archivesearch"));
                var c = Neu();
                // One tuple compares font size, language, pane width and archive flag read back
                // from config.json.
                Assert.Equal((10f, "en", 320, true), (c.FontSize, c.UiLanguagePref, c.TaskPaneWidth, c.ArchiveEnabled));

                // Archive off: its button goes and the stored login is forgotten.
                Sitzung.Ui(() => typeof(AITaskPane).GetField("_archiveUser", Privat).SetValue(s.Pane, "jemand"));
                // Title and checkbox text are English now, since the language saved above is
                // already in effect.
                dlg = Oeffne("btnSettings", "Settings");
                Sitzung.Ui(() => Sitzung.Alle(dlg).OfType<CheckBox>().First(k => k.Text.Contains("archive")).Checked = false);
                Fertig(dlg, "Save");
                Assert.False(ImPanel("archivesearch"));
                // Turning the archive off empties the stored archive login set just before.
                Assert.Equal("", s.Feld<string>("_archiveUser"));
                Assert.False(Neu().ArchiveEnabled);
            }
            finally
            {
                // Restores font 8, language "de", the old width and archive off on the UI thread;
                // RebuildTopPanel then drops the archive button again.
                Sitzung.Ui(() =>
                {
                    Globals.ThisAddIn.ApplyFontSize(8); Globals.ThisAddIn.SetUiLanguagePref("de");
                    Globals.ThisAddIn.ApplyTaskPaneWidthPreset(breite); Globals.ThisAddIn.SetArchiveEnabled(false);
                });
                Rufe("RebuildTopPanel");
            }
            // Checked after the restore: switching back to German also reaches the ribbon label.
            Assert.Equal("KI-Assistent", Sitzung.Ui(() => s.RibbonButton().Text));
        }

        [Fact]
        public void UiLanguageFollowsPreferenceAndForAutoTheSystemLanguage()
        {
            // UiLanguage is read on this test thread, so it sees the culture set here; the old one
            // is put back in finally.
            var kultur = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Worked cases: preference "en" gives en; "de" wins over an en-US culture; "auto"
                // follows the culture, de-AT giving de and fr-FR falling back to en.
                Cfg.UiLanguagePref = "en"; Assert.Equal("en", ThisAddIn.UiLanguage);
                Cfg.UiLanguagePref = "de"; Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US"); Assert.Equal("de", ThisAddIn.UiLanguage);
                Cfg.UiLanguagePref = "auto"; Assert.Equal("en", ThisAddIn.UiLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT"); Assert.Equal("de", ThisAddIn.UiLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR"); Assert.Equal("en", ThisAddIn.UiLanguage);
            }
            finally { Cfg.UiLanguagePref = "de"; Thread.CurrentThread.CurrentUICulture = kultur; }
        }

        [Fact]
        public void DialogScaleFactorFollowsFontSizeClampedTo08To3()
        {
            // Sets the font preference, scales a throwaway form holding a 10-point label with
            // FensterAnpassen and returns the label's new size.
            double Skaliert(float schrift)
            {
                Cfg.FontSize = schrift;
                return Sitzung.Ui(() =>
                {
                    using (var form = new Form())
                    {
                        var text = new Label { Font = new Font("Segoe UI", 10f) };
                        form.Controls.Add(text);
                        AITaskPane.FensterAnpassen(form);
                        return (double)text.Font.Size;
                    }
                });
            }
            try
            {
                // Factor is font size over 8: 12 gives 1.5 and 15 points; 40 would be 5 but is
                // capped at 3, giving 30; 4 would be 0.5 but is raised to 0.8, giving 8; 8.1 must
                // still leave 10.00.
                Assert.Equal(15, Skaliert(12), 2);
                Assert.Equal(30, Skaliert(40), 2);
                Assert.Equal(8, Skaliert(4), 2);
                Assert.Equal(10, Skaliert(8.1f), 2);
                // The form grows by the factor once, and a nested label that inherits its font
                // gets it scaled once.
                Cfg.FontSize = 12;
                // The label has no font of its own and inherits through the panel; scaling at each
                // nesting level would enlarge it more than once.
                var (basis, breite, innen) = Sitzung.Ui(() =>
                {
                    using (var form = new Form { ClientSize = new Size(400, 200) })
                    {
                        var rahmen = new Panel();
                        var text = new Label();
                        rahmen.Controls.Add(text);
                        form.Controls.Add(rahmen);
                        float schrift = form.Font.Size;
                        AITaskPane.FensterAnpassen(form);
                        return (schrift, form.ClientSize.Width, text.Font.Size);
                    }
                });
                // 400 × 1.5 = 600 client width, and the inner label ends at the form's original
                // size × 1.5.
                Assert.Equal(600, breite);
                Assert.Equal(basis * 1.5, innen, 2);
            }
            finally { Cfg.FontSize = 8; }
        }

        [Fact]
        public void LayoutDialogOrdersAndHidesButtonsAndResetsToCatalog()
        {
            // The widget dictionary of the pane, looked up by catalog id to compare button
            // positions.
            var knopf = s.Widgets;
            try
            {
                var dlg = Oeffne("btnLayoutCustomize", "Buttons anordnen");
                // Unticks summarize by its German label and selects row 0; the ▼ press then moves
                // that row down, turning [reply, quickreply, …] into [quickreply, reply, …].
                Sitzung.Ui(() => { var liste = Sitzung.Alle(dlg).OfType<CheckedListBox>().First(); liste.SetItemChecked(liste.Items.IndexOf("Mail zusammenfassen"), false); liste.SelectedIndex = 0; });
                Druecken(dlg, "▼");
                Fertig(dlg, "Speichern");
                Assert.False(ImPanel("summarize"));
                Assert.True(Sitzung.Ui(() => knopf["quickreply"].Top < knopf["reply"].Top));
                // LoadButtonLayout reads the layout file, so this shows the new order was written,
                // not only shown.
                Assert.Equal("quickreply", ((List<(string Id, bool Visible)>)Rufe("LoadButtonLayout"))[0].Id);

                // Reset lists the names of the UI language, as the dialog's other rows do.
                Cfg.UiLanguagePref = "en";
                dlg = Oeffne("btnLayoutCustomize", "Customize Buttons");
                // Reset restores catalog order and visibility, listing the names in English
                // because the preference was just set to "en".
                Druecken(dlg, "Reset");
                Assert.Contains("Summarize Email", Sitzung.Ui(() => Sitzung.Alle(dlg).OfType<CheckedListBox>().First().Items.Cast<string>().ToList()));
                Fertig(dlg, "Save");
                Assert.True(ImPanel("summarize"));
                Assert.True(Sitzung.Ui(() => knopf["reply"].Top < knopf["quickreply"].Top));
            }
            finally { Cfg.UiLanguagePref = "de"; File.Delete(LayoutDatei); Rufe("RebuildTopPanel"); }
        }

        /// <summary>
        /// Path of the layout file from a static non-public property; File.Delete does not throw
        /// when the file does not exist.
        /// </summary>
        static string LayoutDatei => (string)typeof(AITaskPane).GetProperty("ButtonLayoutPath", Privat).GetValue(null);

        [Fact]
        public void StoredLayoutDropsUnknownIdsAndAppendsNewCatalogButtons()
        {
            try
            {
                // A stored layout with one unknown id, shorten hidden, then reply.
                File.WriteAllText(LayoutDatei, "[{\"Id\":\"veraltet\",\"Visible\":true},{\"Id\":\"shorten\",\"Visible\":false},{\"Id\":\"reply\",\"Visible\":true}]");
                var layout = (List<(string Id, bool Visible)>)Rufe("LoadButtonLayout");
                // 18 is the catalog size: stored ids keep their order and flags, the unknown one
                // is dropped, and catalog buttons missing from the file follow in catalog order,
                // quickreply first.
                Assert.Equal(18, layout.Count);
                Assert.Equal(new[] { ("shorten", false), ("reply", true), ("quickreply", true) }, layout.Take(3));
                Assert.DoesNotContain(layout, l => l.Id == "veraltet");

                File.WriteAllText(LayoutDatei, "[{\"Id\":\"veraltet\",\"Visible\":false}]");
                // A file holding only an unknown id leaves every catalog button appended and
                // visible.
                Assert.True(((List<(string Id, bool Visible)>)Rufe("LoadButtonLayout")).All(l => l.Visible));
            }
            finally { File.Delete(LayoutDatei); }
        }

        [Fact]
        public void FooterDialogSavesTextsForTickedAccountsUsedByWithFooterAndWarnsOneSidedClosing()
        {
            // Snapshot of accounts, the eight texts and the signature flag, in the order
            // SaveFooterSettings takes them in the finally block.
            var alt = (Konten: ThisAddIn.FooterAccounts.ToList(), Texte: new[] { ThisAddIn.FooterTextReply, ThisAddIn.FooterTextReplyNoInput, ThisAddIn.FooterTextAppointment,
                ThisAddIn.FooterTextReplyEn, ThisAddIn.FooterTextReplyNoInputEn, ThisAddIn.FooterTextAppointmentEn, ThisAddIn.SignatureTextDe, ThisAddIn.SignatureTextEn }, Signatur: ThisAddIn.SignatureEnabled);
            try
            {
                var dlg = Oeffne("btnSettings", "Einstellungen");
                // Posted, because the closings dialog opens modally from inside the settings
                // dialog.
                Los(Sitzung.KnopfIn(dlg, "Abschlussgruß"));
                var texte = Sitzung.Fenster("Abschlussgruß und Hinweis");
                Sitzung.Ui(() =>
                {
                    var konten = Sitzung.Alle(texte).OfType<CheckedListBox>().First();
                    konten.SetItemChecked(konten.Items.IndexOf("anna.schneider@nordlicht.example"), true);
                    var felder = Sitzung.Alle(texte).OfType<TextBox>().ToList();
                    // The second field starts with the German default for a reply without input;
                    // the text box holds Environment.NewLine, so it is compared after turning that
                    // into \n.
                    Assert.Equal(ThisAddIn.FooterDefaultsDe[1], felder[1].Text.Replace(Environment.NewLine, "\n"));
                    felder[0].Text = "Entworfen aus „{eingabe}\"."; felder[3].Text = "Viele Grüße";
                    Sitzung.Alle(texte).OfType<CheckBox>().First().Checked = true;
                    Sitzung.Alle(texte).OfType<ComboBox>().First().SelectedIndex = 1;
                    // After the combo switch the fields show the other language, so clearing field
                    // 3 leaves a closing for one language only; that is what raises the
                    // "unvollständig" warning.
                    felder[3].Text = "";
                });
                Druecken(texte, "Speichern");
                // Confirming the warning still saves and closes the closings dialog.
                Druecken(Sitzung.Fenster("Abschlussgruß unvollständig"), "OK");
                Sitzung.Warten(() => texte.IsDisposed);
                // Cancelling the settings dialog afterwards does not undo the closing texts, as
                // the reload at 258 shows.
                Fertig(dlg, "Abbrechen");

                Assert.Equal("Entworfen aus „{eingabe}\".", Neu().FooterTextReply);
                // An address that was not ticked gets no footer.
                Assert.Equal("", ThisAddIn.GetFooterFor("schneider.anna@mail.example", FooterKind.AntwortMitEingabe, false));
                // The closing cleared on the other language side comes back empty.
                Assert.Equal("", ThisAddIn.GetSignature(true));
                // The account is set in different letter case and still gets the footer, so
                // account matching ignores case; _lastUserInput fills {eingabe}.
                Sitzung.Ui(() => { foreach (var f in new[] { ("_currentActionAccount", "Anna.Schneider@Nordlicht.example"), ("_lastUserInput", "Termin am Dienstag") }) typeof(AITaskPane).GetField(f.Item1, Privat).SetValue(s.Pane, f.Item2); });
                string text = (string)Rufe("WithFooter", "Guten Tag, vielen Dank für die Nachricht.", false, null);
                Assert.Contains("Viele Grüße", text);
                Assert.Contains("Entworfen aus „Termin am Dienstag\".", text);
            }
            finally
            {
                var t = alt.Texte;
                Globals.ThisAddIn.SaveFooterSettings(alt.Konten, t[0], t[1], t[2], t[3], t[4], t[5], alt.Signatur, t[6], t[7]);
            }
        }

        [Fact]
        public void UsageShowsServerFiguresColouredAndLimitMessageOnlyOnce()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the extra server.
            var frei = new TcpListener(IPAddress.Loopback, 0); frei.Start(); int port = ((IPEndPoint)frei.LocalEndpoint).Port; frei.Stop();
            // A second server with limit 1, so any request exceeds the monthly limit.
            var server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServer.exe")}\" --port {port} --key {Sitzung.Schluessel} --limit 1") { UseShellExecute = false, RedirectStandardOutput = true });
            string url = Cfg.ClaudeUrl;
            try
            {
                // Polls until the new server accepts connections.
                Sitzung.Warten(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch { return false; } });
                // Points the pane at the limited server; the finally block restores the session's
                // URL.
                Cfg.ClaudeUrl = "http://127.0.0.1:" + port + "/api/claude/proxy";
                s.MailWaehlen("Urlaubsvertretung");
                s.Klick("summarize");
                var meldung = Sitzung.Fenster("Monatliches Limit erreicht", 40);
                // Over the limit the usage label turns red (200, 0, 0); after the session server
                // is back it returns to grey (100, 100, 100), waited for at 300.
                Assert.Equal(Color.FromArgb(200, 0, 0).ToArgb(), Sitzung.Ui(() => s.Feld<Label>("lblUsage").ForeColor.ToArgb()));
                // The label ends in "/ 2.000.000" with German thousands dots and a percentage of
                // at least three digits, that is at least 100 %.
                Assert.Matches(@"/ 2\.000\.000 \(\d{3,}%\)$", s.Text("lblUsage"));
                Druecken(meldung, "OK");

                // Rufe hands back the refresh Task without awaiting it, so the sleep gives it time
                // before checking that no second limit message opened.
                Rufe("RefreshUsageDisplayAsync");
                Thread.Sleep(1500);
                Assert.DoesNotContain(Sitzung.Ui(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToList()), t => t.Contains("Monatliches Limit"));
            }
            finally
            {
                Cfg.ClaudeUrl = url;
                server.Kill();
                // Refreshes against the session server so the label leaves its red state before
                // the next test.
                Rufe("RefreshUsageDisplayAsync");
            }
            Sitzung.Warten(() => s.Feld<Label>("lblUsage").ForeColor.ToArgb() == Color.FromArgb(100, 100, 100).ToArgb());
        }

        [Fact]
        public void UpdateCheckShowsNewerBuildOnceADayAndRecommendsUpdateForOldVersion()
        {
            // The session server announces build B240, so the startup check shows the banner.
            var banner = s.Feld<Label>("lblUpdateBanner");
            void Pruefen() => ((Task)Sitzung.Ui(() => typeof(ThisAddIn).GetMethod("CheckForUpdateAsync", Privat).Invoke(Globals.ThisAddIn, null))).Wait();
            Sitzung.Warten(() => banner.Visible);
            Assert.Contains("B240", s.Text("lblUpdateBanner"));
            string heute = DateTime.Today.ToString("yyyy-MM-dd");
            // A completed check stores today's date as yyyy-MM-dd.
            Assert.Equal(heute, Neu().LastVersionCheckDate);
            var dlg = Oeffne("btnSettings", "Einstellungen");
            Assert.Contains(Sitzung.Ui(() => Sitzung.Alle(dlg).Select(c => c.Text).ToList()), t => t.Contains("Installierte Version: B233 – neu verfügbar: B240"));
            Fertig(dlg, "Abbrechen");

            Sitzung.Ui(() => banner.Visible = false);
            // A second check on the same day leaves the hidden banner hidden.
            Pruefen();
            Assert.False(Sitzung.Ui(() => banner.Visible));

            // Server out of reach and the installed build older than a month.
            string dll = typeof(ThisAddIn).Assembly.Location, url = Cfg.ClaudeUrl;
            // The installed build's age is judged by the assembly file's write time, so it is set
            // two months back and restored in finally.
            var zeit = File.GetLastWriteTime(dll);
            try
            {
                File.SetLastWriteTime(dll, DateTime.Now.AddMonths(-2));
                // Port 1 on loopback is unreachable, and the empty check date lets the check run
                // again today.
                Cfg.ClaudeUrl = "http://127.0.0.1:1/api/claude/proxy"; Cfg.LastVersionCheckDate = "";
                Pruefen();
                // Returns the banner text once it is visible, which must name the build as older
                // than one month.
                Assert.Contains("älter als 1 Monat", Sitzung.Warten(() => banner.Visible ? banner.Text : null));
            }
            finally { File.SetLastWriteTime(dll, zeit); Cfg.ClaudeUrl = url; Cfg.LastVersionCheckDate = heute; }
        }

        [Fact]
        public void RibbonButtonLabelTipAndToggleFromRibbonAIAndPaneStatePersists()
        {
            var taskPane = s.Host.Factory.TaskPanes.First();
            int breite = Sitzung.Ui(() => taskPane.Width);
            // The host window keeps its tool tips in a private field named tips.
            var tips = (ToolTip)s.Host.Window.GetType().GetField("tips", Privat).GetValue(s.Host.Window);
            Assert.Equal("KI-Assistent", Sitzung.Ui(() => s.RibbonButton().Text));
            Assert.Equal("Seitenleiste öffnen/schließen", Sitzung.Ui(() => tips.GetToolTip(s.RibbonButton())));
            try
            {
                // Two toggles: after each one the reloaded config matches the pane, so visibility
                // is written at every click.
                for (int i = 0; i < 2; i++)
                {
                    Sitzung.Ui(() => s.RibbonButton().PerformClick());
                    Assert.Equal(taskPane.Visible, Neu().TaskPaneVisible);
                }
                // The width set here is stored when the add-in unloads, as the reload shows with
                // 300.
                Sitzung.Ui(() => { taskPane.Width = 300; s.Host.AddIn.Unload(); });
                Assert.Equal(300, Neu().TaskPaneWidth);
            }
            finally { Sitzung.Ui(() => Globals.ThisAddIn.ApplyTaskPaneWidthPreset(breite)); }
        }
    }
}
