/*
 * Builds and opens a non-modal window for searching the mail archive, then shows search hits, AI
 * answers and attachments inside it. BtnArchiveSearch_Click runs only after a license key is set
 * and an archive login succeeds. It then fills a single ArchivSuche object with every control and
 * state field, restores any saved window layout, hooks the events to ArchivSuche methods and shows
 * the form. After that, that ArchivSuche object is the only state the window keeps. The static
 * helpers write a hit or an AI answer into a RichTextBox with line breaks evened out, and fill a
 * strip with one button per attachment, each with a shell icon cached by file extension.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace OutlookAIAssistant {
    public partial class AITaskPane : System.Windows.Forms.UserControl {

        // Zustand des Archiv-Suchfensters; die Ereignisbehandlungen liegen im anderen Teil dieser Klasse.
        private sealed partial class ArchivSuche {
            public AITaskPane pane;
            public Form form;
            public FlowLayoutPanel oben;
            public TextBox txtQuery;
            public CheckBox chkAny;
            public Button btnSearch;
            public ComboBox cmbZeit;
            public DateTimePicker dtpVon;
            public DateTimePicker dtpBis;
            public TextBox txtFrom;
            public TextBox txtTo;
            public TextBox txtSubj;
            public ComboBox cmbSort;
            public ComboBox cmbAnzahl;
            public CheckBox chkKI;
            public CheckBox chkVolltexte;
            public TextBox txtFrage;
            public Button btnFrage;
            public ListView liste;
            /// <summary>
            /// Emoji font at the list's own size, passed to AnhangsSpalteZeichnen for drawing
            /// cells; SchriftFreigeben releases it when the list is disposed.
            /// </summary>
            public Font klammerSchrift;
            public Panel unten;
            public RichTextBox txtVorschau;
            public FlowLayoutPanel anhangsLeiste;
            public FlowLayoutPanel knopfleiste;
            public Button btnReplyTo;
            public Button btnFwd;
            public Button btnOpen;
            public Button btnCopy;
            public Button btnMore;
            public ComboBox cmbVorschau;
            public ProgressBar balken;
            public Label lblStatusDlg;
            public Splitter trenner;
            /// <summary>
            /// Set to AnsichtAnordnen and called once with VorschauRechts during setup; the
            /// argument chooses whether the preview sits below or to the right.
            /// </summary>
            public Action<bool> anordnen;
            /// <summary>
            /// Starts as null each time a window opens.
            /// </summary>
            public JObject aktuellerTreffer;
            /// <summary>
            /// Starts at 0; AntwortAnzeigen treats a total of 0 or less as no total and shows its
            /// anzahl in its place.
            /// </summary>
            public int letzteGesamtzahl;
            /// <summary>
            /// Starts as an empty JArray, so readers get an array before any search has filled it.
            /// </summary>
            public JArray letzteMonatsverteilung;
            /// <summary>
            /// Points to SuchenAsync; the bool is passed through unchanged to that method.
            /// </summary>
            public Func<bool, Task> suchen;
            /// <summary>
            /// Starts on column 0 (date), descending, which matches the default "Date (newest
            /// first)" in cmbSort.
            /// </summary>
            public ArchivSpaltenVergleich vergleich;
            public Action pfeileSetzen;
            public Func<string, Task> archivAktion;
            /// <summary>
            /// Wraps FrageStellenAsync with StatusSetzen already bound, so callers need no
            /// arguments.
            /// </summary>
            public Func<Task> fragen;
        }

        // Gemeinsame Angaben einer Anhang-Leiste.
        private sealed class AnhangsLeisteKontext {
            /// <summary>
            /// One instance is made per AnhangsLeisteFuellen call and shared by every button in
            /// that strip, so all of them report to the same progress bar and status label.
            /// </summary>
            public AITaskPane pane;
            public JToken ort;
            public ProgressBar balken;
            public Label status;
        }

        // Ein Anhang-Knopf; die Klickbehandlung liegt im anderen Teil dieser Klasse.
        private sealed partial class AnhangsKnopf {
            public AnhangsLeisteKontext kontext;
            /// <summary>
            /// The ToString text of the attachment's token in the hit's "attachments" array; it is
            /// also the button caption.
            /// </summary>
            public string name;
            /// <summary>
            /// Zero-based position of the attachment in that array, so two attachments with the
            /// same name still differ.
            /// </summary>
            public int nummer;
        }

        /// <summary>
        /// Nothing is built when the license key is empty or EnsureArchiveLogin(false) fails; each
        /// case returns early. A new window with fresh state is created on every click, so several
        /// search windows can be open at once.
        /// </summary>
        private void BtnArchiveSearch_Click(object sender, EventArgs e) {
            var suche = new ArchivSuche { pane = this };
            if (string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey)) {
                MeldungVorn(L("Bitte zuerst den Lizenzschlüssel unter ⚙ Einstellungen eintragen.", "Please enter your license key under ⚙ Settings first."), L("Mailarchiv", "Mail archive"));
                return;
            }
            if (!EnsureArchiveLogin(false)) {
                return;
            }
            try {
                // Clears the file at ArchivSpurPath before the first ArchivSpur entry of this
                // window; any exception here is swallowed so a locked file cannot stop the window
                // from opening.
                File.Delete(ArchivSpurPath);
            } catch {
            }
            ArchivSpur("Suchfenster geoeffnet, Build " + BuildVersion);

            suche.form = new Form {
                Text = L("Mailarchiv durchsuchen", "Search Mail Archive"),
                Width = 1000,
                Height = 700,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimumSize = new Size(760, 520)
            };
            suche.oben = new FlowLayoutPanel {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = false,
                Height = 90,
                Padding = new Padding(10, 6, 10, 6)
            };

            // Bold labels use 9 pt and plain ones 8 pt; the top margin of 7 lines the text up with
            // the 3–4 px margins of the input fields next to it.
            Func<string, bool, Label> beschriftung = (text, fett) => new Label {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", fett ? 9 : 8, fett ? FontStyle.Bold : FontStyle.Regular),
                Margin = new Padding(0, 7, 4, 0)
            };

            Label lblQuery = beschriftung(L("Suchbegriffe:", "Search terms:"), true);
            suche.txtQuery = new TextBox { Width = 420, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 3, 10, 3) };
            suche.chkAny = new CheckBox {
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 7, 12, 0),
                Text = L("Es genügt ein Wort (ODER)", "Any word is enough (OR)")
            };
            suche.btnSearch = new Button {
                Text = L("Suchen", "Search"),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(110, 28),
                BackColor = Color.FromArgb(0, 100, 80),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 2, 0, 2)
            };

            Label lblZeit = beschriftung(L("Zeitraum:", "Time range:"), false);
            suche.cmbZeit = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 6, 4) };
            suche.cmbZeit.Items.AddRange(new object[] {
                L("Alles", "All time"),
                L("Dieses Jahr", "This year"),
                L("Letzte 12 Monate", "Last 12 months"),
                L("Diesen Monat", "This month"),
                L("Benutzerdefiniert", "Custom")
            });
            // Index 0 is "All time", so the date pickers stay disabled until a custom range is
            // chosen (BenutzerZeitraumUmschalten).
            suche.cmbZeit.SelectedIndex = 0;
            suche.dtpVon = new DateTimePicker {
                Width = 110,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today.AddYears(-1),
                Enabled = false,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 4, 4, 4)
            };
            suche.dtpBis = new DateTimePicker {
                Width = 110,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Today,
                Enabled = false,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 4, 12, 4)
            };
            // BenutzerZeitraumUmschalten receives the combo and both pickers and returns the
            // handler that switches the pickers on and off.
            suche.cmbZeit.SelectedIndexChanged += BenutzerZeitraumUmschalten(suche.cmbZeit, suche.dtpVon, suche.dtpBis);

            Label lblFrom = beschriftung(L("Absender:", "From:"), false);
            suche.txtFrom = new TextBox { Width = 130, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 12, 4) };
            Label lblTo = beschriftung(L("Empfänger:", "To:"), false);
            suche.txtTo = new TextBox { Width = 130, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 12, 4) };
            Label lblSubj = beschriftung(L("Betreff:", "Subject:"), false);
            suche.txtSubj = new TextBox { Width = 130, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 0, 4) };

            Label lblSort = beschriftung(L("Sortierung:", "Sort by:"), false);
            suche.cmbSort = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 12, 4) };
            suche.cmbSort.Items.AddRange(new object[] {
                L("Relevanz", "Relevance"),
                L("Datum (neueste zuerst)", "Date (newest first)"),
                L("Größe (größte zuerst)", "Size (largest first)")
            });
            // Index 1 selects "Date (newest first)" as the default order.
            suche.cmbSort.SelectedIndex = 1;

            Label lblAnzahl = beschriftung(L("Funde anzeigen:", "Show results:"), false);
            suche.cmbAnzahl = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 4, 12, 4) };
            suche.cmbAnzahl.Items.AddRange(new object[] { "25", "50", "100", "250", "1000", L("alle", "all") });
            // Index 1 selects "50"; index 5 is the "all" entry, which has no number.
            suche.cmbAnzahl.SelectedIndex = 1;

            suche.chkKI = new CheckBox {
                Text = L("mit KI behandeln", "use AI"),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                Checked = true,
                Margin = new Padding(0, 7, 12, 0)
            };
            suche.chkVolltexte = new CheckBox {
                Text = L("Volltexte mitschicken (teurer)", "include full texts (more expensive)"),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                Checked = false,
                Margin = new Padding(0, 7, 0, 0)
            };

            Label lblFrage = beschriftung(L("Frage an das Archiv via KI-Assistent:", "Ask the archive via AI Assistant:"), true);
            suche.txtFrage = new TextBox { Width = 420, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 3, 10, 3) };
            suche.btnFrage = new Button {
                Text = L("Fragen", "Ask"),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(110, 28),
                BackColor = Color.FromArgb(70, 40, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(0, 2, 12, 2)
            };
            Label lblFrageHinweis = beschriftung(L("(nutzt die obersten Funde als Grundlage)", "(uses the top results as basis)"), false);
            lblFrageHinweis.ForeColor = Color.Gray;

            // Controls flow left to right in the order added here, so moving an entry moves it on
            // screen and can shift which row it lands on.
            suche.oben.Controls.AddRange(new Control[] {
                lblQuery, suche.txtQuery, suche.chkAny, suche.btnSearch,
                lblZeit, suche.cmbZeit, suche.dtpVon, suche.dtpBis,
                lblFrom, suche.txtFrom, lblTo, suche.txtTo, lblSubj, suche.txtSubj,
                lblSort, suche.cmbSort, lblAnzahl, suche.cmbAnzahl, suche.chkKI, suche.chkVolltexte,
                lblFrage, suche.txtFrage, suche.btnFrage, lblFrageHinweis
            });

            // AutomaticDelay of 400 ms sets the show delays; AutoPopDelay of 12 s keeps the long
            // two-line hint readable.
            var tipp = new ToolTip { AutomaticDelay = 400, AutoPopDelay = 12000 };
            string suchHinweis = L(
                "Mehrere Wörter werden mit UND verknüpft. Ein Stern am Wortende sucht nach dem Wortanfang (rechn* findet Rechnung und Rechnungen)." + Environment.NewLine +
                "Nur ein Stern als einziger Suchbegriff liefert ALLE Nachrichten, für die Sie berechtigt sind - zusammen mit Zeitraum, Absender oder Betreff die Art, einen Bestand zu zählen.",
                "Multiple words are combined with AND. A star at the end of a word searches by prefix (invo* finds invoice and invoices)." + Environment.NewLine +
                "A single star as the only search term returns ALL messages you are entitled to see - combined with a time range, sender or subject this is how you count a set.");
            tipp.SetToolTip(suche.txtQuery, suchHinweis);
            tipp.SetToolTip(lblQuery, suchHinweis);
            // The three flow breaks divide the panel into four rows: query with Search, time range
            // with sender/recipient/subject, sort/count/AI options, then the question row.
            suche.oben.SetFlowBreak(suche.btnSearch, true);
            suche.oben.SetFlowBreak(suche.txtSubj, true);
            suche.oben.SetFlowBreak(suche.chkVolltexte, true);

            // MultiSelect is off, so at most one hit is selected at a time.
            suche.liste = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Font = new Font("Segoe UI", 8.5f)
            };
            // Column order matters: saved widths in layout["spalten"] are applied by index, and
            // vergleich refers to column 0 as the date column.
            suche.liste.Columns.Add(L("Datum", "Date"), 90);
            suche.liste.Columns.Add(L("Anh.", "Att."), 40);
            suche.liste.Columns.Add(L("Größe", "Size"), 65);
            suche.liste.Columns.Add(L("Absender", "From"), 210);
            suche.liste.Columns.Add(L("Betreff", "Subject"), 330);
            suche.liste.Columns.Add(L("Ordner", "Folder"), 260);
            suche.klammerSchrift = new Font("Segoe UI Emoji", suche.liste.Font.Size);
            // With OwnerDraw on, headers use default drawing, and DrawItem is left empty because
            // in Details view every cell, including the first, is drawn in AnhangsSpalteZeichnen.
            suche.liste.OwnerDraw = true;
            suche.liste.DrawColumnHeader += (s, ev) => { ev.DrawDefault = true; };
            suche.liste.DrawItem += (s, ev) => { };
            suche.liste.DrawSubItem += AnhangsSpalteZeichnen(suche.liste, suche.klammerSchrift);
            // The extra emoji font belongs to the search window and is released in SchriftFreigeben
            // when the list is disposed.
            suche.liste.Disposed += SchriftFreigeben(suche.klammerSchrift);

            // Starts docked at the bottom with 240 px; AnsichtAnordnen may redock it, and a saved
            // "vorschau" size then sets its height or width.
            suche.unten = new Panel { Dock = DockStyle.Bottom, Height = 240 };
            suche.txtVorschau = new RichTextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(250, 250, 250),
                DetectUrls = true
            };
            // Stays hidden at zero height until AnhangsLeisteFuellen finds attachments and sizes
            // it.
            suche.anhangsLeiste = new FlowLayoutPanel {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 0,
                WrapContents = true,
                Padding = new Padding(6, 3, 6, 3),
                BackColor = Color.FromArgb(245, 245, 245),
                Visible = false
            };
            // The Fill preview is added before the Top-docked strip so that WinForms docks the
            // strip first and the preview takes whatever height remains.
            suche.unten.Controls.Add(suche.txtVorschau);
            suche.unten.Controls.Add(suche.anhangsLeiste);

            suche.knopfleiste = new FlowLayoutPanel {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = false,
                Height = 40,
                Padding = new Padding(10, 4, 10, 4)
            };
            // Every action button made here starts disabled; MinimumSize height 28 keeps them
            // level with the search button, and width 0 lets the text set the width.
            Func<string, Color, Button> aktionsKnopf = (text, farbe) => new Button {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 28),
                BackColor = farbe,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 2, 8, 2),
                Padding = new Padding(8, 2, 8, 2),
                Enabled = false
            };
            suche.btnReplyTo = aktionsKnopf(L("↩  Antwort schreiben", "↩  Write reply"), Color.FromArgb(16, 124, 16));
            suche.btnFwd = aktionsKnopf(L("➦  Weiterleiten", "➦  Forward"), Color.FromArgb(0, 130, 150));
            suche.btnOpen = aktionsKnopf(L("Mail öffnen", "Open email"), Color.FromArgb(0, 90, 158));
            suche.btnCopy = new Button {
                Text = L("Text kopieren", "Copy text"),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 28),
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 2, 8, 2),
                Padding = new Padding(8, 2, 8, 2),
                Enabled = false
            };
            // btnCopy and btnMore use a light grey style through StyleFlatButton, not the
            // white-on-colour look of aktionsKnopf.
            StyleFlatButton(suche.btnCopy, Color.FromArgb(235, 235, 235), Color.FromArgb(30, 30, 30), null);
            suche.btnMore = new Button {
                Text = L("Weitere laden", "Load more"),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(0, 28),
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 2, 16, 2),
                Padding = new Padding(8, 2, 8, 2),
                Enabled = false
            };
            StyleFlatButton(suche.btnMore, Color.FromArgb(235, 235, 235), Color.FromArgb(30, 30, 30), null);
            var lblVorschau = new Label {
                Text = L("Vorschau:", "Preview:"),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(0, 8, 4, 0)
            };
            suche.cmbVorschau = new ComboBox { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8f), Margin = new Padding(0, 3, 16, 3) };
            suche.cmbVorschau.Items.AddRange(new object[] { L("unten", "bottom"), L("rechts", "right") });
            // The stored preference VorschauRechts picks "right" (index 1) or "bottom" (index 0).
            suche.cmbVorschau.SelectedIndex = VorschauRechts ? 1 : 0;
            suche.knopfleiste.Controls.AddRange(new Control[] {
                suche.btnReplyTo, suche.btnFwd, suche.btnOpen, suche.btnCopy, suche.btnMore, lblVorschau, suche.cmbVorschau
            });
            // SetupDisabledLabelPainting is applied only to the white-on-colour buttons; btnCopy
            // and btnMore are left out.
            foreach (Button knopf in new[] { suche.btnSearch, suche.btnFrage, suche.btnReplyTo, suche.btnFwd, suche.btnOpen }) {
                SetupDisabledLabelPainting(knopf);
            }

            suche.balken = new ProgressBar {
                Dock = DockStyle.Bottom,
                Height = 12,
                Style = ProgressBarStyle.Continuous,
                Minimum = 0,
                Maximum = 100,
                Visible = false
            };
            suche.lblStatusDlg = new Label {
                Dock = DockStyle.Bottom,
                AutoSize = false,
                Height = 24,
                Font = new Font("Segoe UI", 8f),
                ForeColor = Color.FromArgb(90, 90, 90),
                Padding = new Padding(12, 4, 0, 0),
                Text = L("Bereit.", "Ready.")
            };

            try {
                // The bar height becomes the tallest child's preferred height plus its vertical
                // margin, with a floor of 8, plus the bar's vertical padding. For example, a 28 px
                // button with margin 2+2 gives 32, and padding 4+4 makes 40. If this throws, the
                // initial 40 stays.
                int hoehe = 8;
                foreach (Control ctl in suche.knopfleiste.Controls) {
                    hoehe = Math.Max(hoehe, ctl.PreferredSize.Height + ctl.Margin.Vertical);
                }
                suche.knopfleiste.Height = hoehe + suche.knopfleiste.Padding.Vertical;
            } catch {
            }

            // The splitter must exist before AnsichtAnordnen runs, because it docks the preview
            // either below or to the right.
            suche.trenner = new Splitter { MinExtra = 120, MinSize = 120, BackColor = Color.FromArgb(225, 225, 225) };
            suche.anordnen = suche.AnsichtAnordnen;
            // Runs after trenner, unten, liste and knopfleiste exist, because it docks these
            // controls; the dock state it sets decides below how a saved preview size is used.
            suche.anordnen(VorschauRechts);
            suche.aktuellerTreffer = null;
            suche.letzteGesamtzahl = 0;
            suche.letzteMonatsverteilung = new JArray();

            try {
                // Replaces the fixed 90 px with the height the four wrapped rows actually need,
                // plus 4 px.
                suche.oben.Height = suche.oben.PreferredSize.Height + 4;
                ArchivSpur("Eingabebereich " + suche.oben.Height + " px hoch");
            } catch {
            }

            // Each saved value is used only if it is plausible: width over 500, preview size over
            // 60, column width over 20. A missing height keeps 700, and any height is raised to at
            // least 400. A value that fails to convert throws and skips the rest of the block,
            // while values already applied stay.
            JObject layout = ArchivLayoutLesen();
            try {
                if (layout["breite"] != null && layout["breite"].Value<int>() > 500) {
                    suche.form.Width = layout["breite"].Value<int>();
                    JToken hoeheToken = layout["hoehe"];
                    suche.form.Height = Math.Max(400, hoeheToken == null ? suche.form.Height : hoeheToken.Value<int>());
                }
                if (layout["vorschau"] != null && layout["vorschau"].Value<int>() > 60) {
                    // Whether the saved size is a height or a width depends on where anordnen
                    // docked the preview, because one "vorschau" number is stored for both
                    // layouts.
                    if (suche.unten.Dock == DockStyle.Bottom) {
                        suche.unten.Height = layout["vorschau"].Value<int>();
                    } else {
                        suche.unten.Width = layout["vorschau"].Value<int>();
                    }
                }
                JArray spalten = layout["spalten"] as JArray;
                if (spalten != null) {
                    // Only as many widths are applied as both lists have; for example, 4 saved
                    // entries and 6 columns set the first 4 and leave the rest at their defaults.
                    for (int i = 0; i < Math.Min(spalten.Count, suche.liste.Columns.Count); i++) {
                        if (spalten[i].Value<int>() > 20) {
                            suche.liste.Columns[i].Width = spalten[i].Value<int>();
                        }
                    }
                }
                // Set last, so the restored width and height become the size the window returns to
                // when it is no longer maximized.
                if (layout["maximiert"] != null && layout["maximiert"].Value<bool>()) {
                    suche.form.WindowState = FormWindowState.Maximized;
                }
            } catch {
            }

            // All handlers are attached only after the controls are built and the layout is
            // restored, so the setup itself triggers none of them.
            suche.form.FormClosing += suche.FensterSchliesst;
            suche.form.FormClosed += suche.FensterGeschlossen;
            suche.suchen = suche.SuchenAsync;
            suche.vergleich = new ArchivSpaltenVergleich { Spalte = 0, Absteigend = true };
            suche.pfeileSetzen = suche.SortierpfeileSetzen;
            suche.liste.ColumnClick += suche.SpalteGeklickt;
            suche.btnSearch.Click += suche.SuchenGeklickt;
            suche.txtQuery.KeyDown += suche.SuchfeldTaste;
            suche.liste.SelectedIndexChanged += suche.VorschauAngefordert;
            suche.cmbVorschau.SelectedIndexChanged += suche.VorschauPositionGeaendert;
            suche.btnMore.Click += suche.WeitereGeklickt;
            suche.cmbAnzahl.SelectedIndexChanged += suche.AnzahlAuswahlGeaendert;
            suche.btnCopy.Click += suche.VorschauKopieren;
            suche.archivAktion = suche.ArchivAktionAsync;
            suche.fragen = () => suche.FrageStellenAsync(suche.StatusSetzen);
            suche.btnFrage.Click += suche.btnFrage_Click;
            suche.txtFrage.KeyDown += suche.txtFrage_KeyDown;
            suche.btnOpen.Click += suche.btnOpen_Click;
            suche.btnReplyTo.Click += suche.btnReplyTo_Click;
            suche.btnFwd.Click += suche.btnFwd_Click;
            // Focus is set on Shown, because the text box cannot take focus before the form is
            // visible.
            suche.form.Shown += suche.SuchfeldFokussieren;
            // Show is non-modal and returns at once; from here on the window and its ArchivSuche
            // state stay alive only through these event subscriptions.
            suche.form.Show();
        }

        /// <summary>
        /// Each header line is written only when its value is not empty or whitespace, and null
        /// tokens count as empty. Setting SelectionFont before AppendText styles just the appended
        /// text, so each header shows a bold label and a plain value.
        /// </summary>
        private static void VorschauAnzeigen(RichTextBox feld, JObject json) {
            feld.Clear();
            Action<string, string> kopfzeile = (name, wert) => {
                if (string.IsNullOrWhiteSpace(wert)) {
                    return;
                }
                feld.SelectionFont = new Font(feld.Font, FontStyle.Bold);
                feld.AppendText(name);
                feld.SelectionFont = new Font(feld.Font, FontStyle.Regular);
                feld.AppendText(wert + Environment.NewLine);
            };
            kopfzeile("Von: ", json["from"]?.ToString());
            kopfzeile("An: ", json["to"]?.ToString());
            kopfzeile("Kopie: ", json["cc"]?.ToString());
            kopfzeile("Datum: ", json["date"]?.ToString());
            kopfzeile("Betreff: ", json["subject"]?.ToString());
            feld.AppendText(Environment.NewLine);
            // Plain style is set again before the body because, when every header is empty, no
            // font has been set since Clear.
            feld.SelectionFont = new Font(feld.Font, FontStyle.Regular);
            feld.AppendText(ZeilenumbrucheRichten(json["text"]?.ToString() ?? ""));
            // Moves the caret to the start and scrolls there, so a long body opens at the top and
            // not at its end.
            feld.SelectionStart = 0;
            feld.ScrollToCaret();
        }

        /// <summary>
        /// The count line shows gesamtzahl as the total only when it is positive; otherwise anzahl
        /// serves as both numbers. Example: anzahl 10 and gesamtzahl 250 give "based on 250 results,
        /// 10 of them in full text". With gesamtzahl 0 it reads "10 results, 10 of them".
        /// </summary>
        private void AntwortAnzeigen(RichTextBox feld, string frage, string antwort, int anzahl, int gesamtzahl = 0) {
            feld.Clear();
            // The title is 1.5 pt larger than the box font and bold, in the same purple as the Ask
            // button.
            feld.SelectionFont = new Font(feld.Font.FontFamily, feld.Font.Size + 1.5f, FontStyle.Bold);
            feld.SelectionColor = Color.FromArgb(70, 40, 100);
            feld.AppendText(L("Antwort des KI-Assistenten", "Answer from the AI Assistant") + Environment.NewLine);
            feld.SelectionFont = new Font(feld.Font, FontStyle.Italic);
            feld.SelectionColor = Color.FromArgb(110, 110, 110);
            // The L template takes the question, the total shown (gesamtzahl if positive, else
            // anzahl) and anzahl, in that order, as {0}, {1}, {2}.
            string grundlage = string.Format(
                L("zur Frage „{0}“ – Grundlage: {1} Treffer, davon {2} im Volltext", "on “{0}” – based on {1} results, {2} of them in full text"),
                frage, gesamtzahl > 0 ? gesamtzahl : anzahl, anzahl);
            feld.AppendText(grundlage + Environment.NewLine + Environment.NewLine);
            feld.SelectionFont = new Font(feld.Font, FontStyle.Regular);
            // Colour and font go back to black regular so the answer text is not drawn in the grey
            // italic of the basis line.
            feld.SelectionColor = Color.Black;
            feld.AppendText(ZeilenumbrucheRichten(antwort));
            feld.SelectionStart = 0;
            feld.ScrollToCaret();
        }

        private static string ZeilenumbrucheRichten(string text) {
            // "\r\n" has to be turned into "\n" first, or the later "\r" step would make it "\n\n"
            // and double every break. For example, "a\r\nb\rc\nd" becomes a, b, c, d on four lines
            // with Environment.NewLine between them; null gives an empty string.
            return (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>
        /// Removes and disposes the old buttons first, so calling it again for another hit never
        /// piles up buttons. The strip is hidden when "attachments" is missing, is not an array, or
        /// is empty.
        /// </summary>
        private void AnhangsLeisteFuellen(FlowLayoutPanel leiste, JObject json, JToken ort, ProgressBar balken, Label status) {
            // The same ort, balken and status go to every button through this one shared object.
            var kontext = new AnhangsLeisteKontext { pane = this, ort = ort, balken = balken, status = status };
            LeisteLeeren(leiste);
            JArray anhaenge = json["attachments"] as JArray;
            if (anhaenge == null || anhaenge.Count == 0) {
                leiste.Visible = false;
                return;
            }
            for (int i = 0; i < anhaenge.Count; i++) {
                var anhang = new AnhangsKnopf { kontext = kontext, name = anhaenge[i].ToString(), nummer = i };
                var knopf = new Button {
                    Text = anhang.name,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Font = new Font("Segoe UI", 8f),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    Margin = new Padding(0, 0, 6, 0),
                    Padding = new Padding(4, 2, 6, 2),
                    Image = DateiSymbol(anhang.name),
                    ImageAlign = ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                knopf.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
                // Each button gets its own AnhangsKnopf, so the click handler knows the name and
                // index of the attachment it belongs to.
                knopf.Click += anhang.Geklickt;
                leiste.Controls.Add(knopf);
            }
            try {
                // Resizes the strip to fit its wrapped buttons plus 6 px; if PreferredSize throws,
                // a fixed 34 px is used.
                leiste.Height = leiste.PreferredSize.Height + 6;
            } catch {
                leiste.Height = 34;
            }
            leiste.Visible = true;
            ArchivSpur(anhaenge.Count + " Anhang/Anhaenge angezeigt, Leiste " + leiste.Height + " px");
        }

        // viele Dateitypen nutzen dasselbe Symbol; gecacht wird also nach Endung
        private static Image DateiSymbol(string dateiname) {
            // The extension is the cache key; for example "report.pdf" gives ".pdf", while
            // "README" or a null name gives "" and falls back to ".dat". If GetExtension throws on
            // an unusual name, that fallback applies too.
            string endung = "";
            try {
                endung = Path.GetExtension(dateiname ?? "");
            } catch {
            }
            if (string.IsNullOrEmpty(endung)) {
                endung = ".dat";
            }
            Image symbol;
            // A cached null is returned as is, so an extension with no icon is looked up only once
            // and its buttons show no image.
            if (_dateiSymbole.TryGetValue(endung, out symbol)) {
                return symbol;
            }
            symbol = null;
            SHFILEINFO info = default(SHFILEINFO);
            try {
                // The shell is asked about a made-up file name with this extension, using flags
                // given as numbers; the result depends only on the extension, not on a real file.
                SHGetFileInfo("datei" + endung, 128u, ref info, (uint)Marshal.SizeOf(info), 273u);
                if (info.hIcon != IntPtr.Zero) {
                    // ToBitmap copies the icon into a separate bitmap, so the handle can be
                    // destroyed in finally while the bitmap stays usable.
                    using (Icon icon = Icon.FromHandle(info.hIcon)) {
                        symbol = icon.ToBitmap();
                    }
                }
            } catch {
            } finally {
                // The shell gives the caller ownership of the icon handle, so it is destroyed here
                // even when building the bitmap failed.
                if (info.hIcon != IntPtr.Zero) {
                    try {
                        DestroyIcon(info.hIcon);
                    } catch {
                    }
                }
            }
            // Stored whether or not the lookup worked, so later buttons with the same extension
            // reuse the result.
            _dateiSymbole[endung] = symbol;
            return symbol;
        }

        private static void LeisteLeeren(FlowLayoutPanel leiste) {
            // Always takes index 0 while items remain, because removing a control shifts the rest
            // and would break a foreach over the same collection. Each control is taken off the
            // panel before it is disposed, and a failed Dispose does not stop the loop.
            while (leiste.Controls.Count > 0) {
                Control ctl = leiste.Controls[0];
                leiste.Controls.Remove(ctl);
                try {
                    ctl.Dispose();
                } catch {
                }
            }
        }
    }
}
