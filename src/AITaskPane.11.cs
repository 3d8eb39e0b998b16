using System;
using System.Collections;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // ---------- Suchen-Bereich ----------
        private GroupBox BauSuchenBereich()
        {
            // This state is captured by the handlers below and lives as long as the panel. suchen
            // and pfeileSetzen start as null because the event handlers refer to them before they
            // are assigned further down.
            JObject aktuellerTreffer = null;
            // Holds the total from the last search. The column sort compares it with the loaded
            // row count to decide whether only part is loaded.
            int letzteGesamtzahl = 0;
            JArray letzteMonatsverteilung = new JArray();
            TrefferVergleich vergleich = new TrefferVergleich();
            Action pfeileSetzen = null;
            Func<bool, Task> suchen = null;

            GroupBox g = new GroupBox();
            g.Dock = DockStyle.Top;
            g.Text = L("Suchen – durchsucht mein gesamtes Archiv", "Search – searches my entire archive");
            g.Padding = new Padding(6);
            g.Height = 680;

            // Zeile 1: Suchbegriff
            Label l1 = new Label();
            l1.Text = L("Suchbegriff:", "Search term:"); l1.Left = 10; l1.Top = 30; l1.Width = 90;
            l1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txtQuery = new TextBox();
            txtQuery.Left = 110; txtQuery.Top = 26; txtQuery.Width = 640;
            txtQuery.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtQuery.KeyDown += async (s, ev) =>
            {
                if (ev.KeyCode == Keys.Enter)
                {
                    // Keeps Enter from reaching the single-line box, so it starts the search
                    // without the default key handling.
                    ev.SuppressKeyPress = true;
                    await suchen(false);
                }
            };
            CheckBox chkAny = new CheckBox();
            chkAny.Text = L("beliebige Worte", "any word"); chkAny.Left = 760; chkAny.Top = 28; chkAny.Width = 130;
            chkAny.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            Button btnSearch = new Button();
            btnSearch.Text = L("Archiv durchsuchen", "Search archive"); btnSearch.Left = 900; btnSearch.Top = 24; btnSearch.Width = 155; btnSearch.Height = 28;
            btnSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnSearch.Click += async (s, ev) => await suchen(false);
            g.Controls.AddRange(new Control[] { l1, txtQuery, chkAny, btnSearch });

            // Zeile 2: Absender · Empfänger · Betreff
            Label l2 = new Label();
            l2.Text = L("Von:", "From:"); l2.Left = 10; l2.Top = 62; l2.Width = 90;
            l2.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txtFrom = new TextBox();
            txtFrom.Left = 110; txtFrom.Top = 58; txtFrom.Width = 230;
            txtFrom.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Label l3 = new Label();
            l3.Text = L("An:", "To:"); l3.Left = 360; l3.Top = 62; l3.Width = 30;
            l3.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txtTo = new TextBox();
            txtTo.Left = 395; txtTo.Top = 58; txtTo.Width = 215;
            txtTo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Label l4 = new Label();
            l4.Text = L("Betreff:", "Subject:"); l4.Left = 630; l4.Top = 62; l4.Width = 55;
            l4.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            TextBox txtSubj = new TextBox();
            txtSubj.Left = 690; txtSubj.Top = 58; txtSubj.Width = 365;
            txtSubj.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            g.Controls.AddRange(new Control[] { l2, txtFrom, l3, txtTo, l4, txtSubj });

            // Zeile 3: Zeitraum · Sortierung · Anzahl
            Label l5 = new Label();
            l5.Text = L("Zeitraum:", "Period:"); l5.Left = 10; l5.Top = 96; l5.Width = 90;
            l5.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            ComboBox cmbZeit = new ComboBox();
            cmbZeit.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbZeit.Items.AddRange(new object[] { L("gesamter Zeitraum", "all time"), L("dieses Jahr", "this year"), L("letzte 12 Monate", "last 12 months"), L("dieser Monat", "this month"), L("von – bis", "from – to") });
            cmbZeit.SelectedIndex = 0;
            cmbZeit.Left = 110; cmbZeit.Top = 92; cmbZeit.Width = 170;
            cmbZeit.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            DateTimePicker dtpVon = new DateTimePicker();
            dtpVon.Format = DateTimePickerFormat.Short;
            dtpVon.Left = 290; dtpVon.Top = 92; dtpVon.Width = 120;
            dtpVon.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            DateTimePicker dtpBis = new DateTimePicker();
            dtpBis.Format = DateTimePickerFormat.Short;
            dtpBis.Left = 425; dtpBis.Top = 92; dtpBis.Width = 120;
            dtpBis.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Label l6 = new Label();
            l6.Text = L("Sortierung:", "Sorted:"); l6.Left = 575; l6.Top = 96; l6.Width = 80;
            l6.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            ComboBox cmbSort = new ComboBox();
            cmbSort.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSort.Items.AddRange(new object[] { L("Relevanz", "Relevance"), L("Datum", "Date"), L("Größe", "Size") });
            cmbSort.SelectedIndex = 0;
            cmbSort.Left = 655; cmbSort.Top = 92; cmbSort.Width = 170;
            cmbSort.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Label l7 = new Label();
            l7.Text = L("anzeigen:", "show:"); l7.Left = 845; l7.Top = 96; l7.Width = 70;
            l7.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ComboBox cmbAnzahl = new ComboBox();
            cmbAnzahl.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbAnzahl.Items.AddRange(new object[]{ "25", "50", "100", "200", "500" });
            cmbAnzahl.Left = 915; cmbAnzahl.Top = 92; cmbAnzahl.Width = 100;
            cmbAnzahl.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            g.Controls.AddRange(new Control[] { l5, cmbZeit, dtpVon, dtpBis, l6, cmbSort, l7, cmbAnzahl });

            // Ergebnistabelle
            ListView liste = new ListView();
            liste.View = View.Details;
            liste.FullRowSelect = true;
            liste.HideSelection = false;
            liste.Left = 10; liste.Top = 126; liste.Width = 1045; liste.Height = 236;
            liste.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            liste.Columns.Add(L("Datum", "Date"), 110);
            liste.Columns.Add(L("Anh.", "Att."), 48);
            liste.Columns.Add(L("Größe", "Size"), 90);
            liste.Columns.Add(L("Von", "From"), 260);
            liste.Columns.Add(L("Betreff", "Subject"), 430);
            liste.Columns.Add(L("Abgelegt im Outlook-Ordner", "Filed in Outlook folder"), 170);
            g.Controls.Add(liste);

            // Vorschaufeld mit Fortschrittsbalken
            ProgressBar balken = new ProgressBar();
            balken.Left = 10; balken.Top = 424; balken.Width = 1045; balken.Height = 8;
            balken.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            balken.Visible = false;
            g.Controls.Add(balken);
            TextBox txtVorschau = new TextBox();
            txtVorschau.Multiline = true;
            txtVorschau.ReadOnly = true;
            txtVorschau.ScrollBars = ScrollBars.Vertical;
            txtVorschau.BackColor = SystemColors.Window;
            txtVorschau.Left = 10; txtVorschau.Top = 436; txtVorschau.Width = 1045; txtVorschau.Height = 150;
            txtVorschau.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            g.Controls.Add(txtVorschau);

            // Anhangsleiste unter der Vorschau
            FlowLayoutPanel anhangsLeiste = new FlowLayoutPanel();
            anhangsLeiste.AutoScroll = true;
            anhangsLeiste.WrapContents = true;
            anhangsLeiste.BackColor = SystemColors.Window;
            anhangsLeiste.Dock = DockStyle.Bottom;
            anhangsLeiste.Height = 56;
            anhangsLeiste.Padding = new Padding(6, 4, 6, 4);
            anhangsLeiste.Visible = false;

            FlowLayoutPanel aktionenLeiste = new FlowLayoutPanel();
            aktionenLeiste.AutoSize = true;
            aktionenLeiste.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            aktionenLeiste.WrapContents = false;
            aktionenLeiste.Dock = DockStyle.Bottom;
            aktionenLeiste.BackColor = Color.FromArgb(246, 248, 252);
            aktionenLeiste.Padding = new Padding(6, 6, 6, 2);
            Button btnReplyTo = BauSchalter(L("Antworten", "Reply"), 85, null, "Antwort-Felder mit Treffer 1/2 … werden eingefügt.", L("Antworten des Sprachmodells aussenden – Empfänger, Betreff und Text werden in eine neue Antwort eingetragen. Entwurf öffnen, prüfen und absenden.", "Send the language model's replies – recipients, subject and text are entered in a new reply. Open the draft, check it and send."));
            btnReplyTo.Enabled = false;
            btnReplyTo.Click += delegate(object s, EventArgs ev) { ArchivAntwortAusSuchung(); };
            aktionenLeiste.Controls.Add(btnReplyTo);
            Button btnFwd = BauSchalter(L("Weiterleiten...", "Forward..."), -1, null, "Antwort-Felder mit Treffer 1/2 … und die Anlagenmarken für die markierten Archiv-Dateien werden eingefügt.");
            btnFwd.Enabled = false;
            btnFwd.Click += delegate(object s, EventArgs ev) { ArchivAntwortAusSuchung("", true); };
            aktionenLeiste.Controls.Add(btnFwd);
            Button btnOpen = BauSchalter(L("Öffnen%", "Open%"), 90, null, L("Markierte Mail aus dem Archiv öffnen – mit zusätzlichen Schaltern.", "Open the selected mail from the archive – with extra switches."));
            btnOpen.Enabled = false;
            KontextmenuAnhaengen(btnOpen);
            // The button opens its context menu directly below itself instead of doing an action
            // on its own.
            btnOpen.Click += delegate(object s, EventArgs ev) { btnOpen.ContextMenuStrip.Show(btnOpen, new Point(0, btnOpen.Height)); };
            aktionenLeiste.Controls.Add(btnOpen);
            Button btnCopy = BauSchalter(L("E-Mail speichern", "Save e-mail"), 110, null, L("Ohne Auswahl der gesamte geladene Bestand.", "Without selection, the entire loaded set."));
            btnCopy.Enabled = false;
            btnCopy.Click += delegate(object s, EventArgs ev) { SucheExportieren(); };
            aktionenLeiste.Controls.Add(btnCopy);
            Panel knopfleiste = new Panel();
            knopfleiste.Dock = DockStyle.Bottom;
            knopfleiste.Height = 80;
            knopfleiste.Controls.Add(anhangsLeiste);
            knopfleiste.Controls.Add(aktionenLeiste);
            g.Controls.Add(knopfleiste);

            // Weitere laden · Statuszeile
            FlowLayoutPanel oben = new FlowLayoutPanel();
            oben.WrapContents = false;
            oben.Left = 10; oben.Top = 366; oben.Width = 1045; oben.Height = 56;
            oben.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            oben.BackColor = Color.FromArgb(246, 248, 252);
            oben.Padding = new Padding(6, 4, 6, 0);
            Button btnMore = new Button();
            // The label follows the chosen page size. After a search it is reset to the number
            // actually remaining.
            btnMore.Text = string.Format(L("Weitere {0} laden", "Load {0} more"), AnzahlAusAuswahl(cmbAnzahl));
            btnMore.AutoSize = true;
            btnMore.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            btnMore.Height = 30;
            btnMore.Padding = new Padding(0, 0, 10, 0);
            btnMore.Margin = new Padding(3, 0, 3, 3);
            btnMore.Enabled = false;
            btnMore.Click += async (s, ev) => await suchen(true);
            oben.Controls.Add(btnMore);
            Label lblStatusDlg = new Label();
            lblStatusDlg.Text = L("Wortsuche im Mail-Stichwortverzeichnis – genaue Fundstellen im Archiv-Webdienst (archiv.example nach der Anmeldung).", "Keyword search in the mail keyword index – exact locations in the archive web service (archiv.example after signing in).");
            lblStatusDlg.AutoSize = false;
            lblStatusDlg.ForeColor = SystemColors.GrayText;
            lblStatusDlg.BorderStyle = BorderStyle.FixedSingle;
            lblStatusDlg.Width = 880;
            lblStatusDlg.Height = 46;
            lblStatusDlg.Margin = new Padding(3, 0, 3, 3);
            lblStatusDlg.TextAlign = ContentAlignment.TopLeft;
            oben.Controls.Add(lblStatusDlg);
            g.Controls.Add(oben);

            pfeileSetzen = () =>
            {
                for (int i = 0; i < liste.Columns.Count; i++)
                {
                    // Strips an arrow left by an earlier sort before the current one is added. A
                    // column title that really ended in a space, ▲ or ▼ would lose it too.
                    string titel = liste.Columns[i].Text.TrimEnd(' ', '▲', '▼');
                    liste.Columns[i].Text = i == vergleich.Spalte ? titel + (vergleich.Absteigend ? " ▼" : " ▲") : titel;
                }
            };

            suchen = async anhaengen =>
            {
                JObject koerper = null;
                JObject json = null;
                string fehler = null;
                // The null check after this block relies on koerper being set here. When every
                // field is empty, the block returns early and the search ends without a request,
                // leaving the buttons as they were.
                AufBedienfaden(() =>
                {
                    if (txtQuery.Text.Trim().Length == 0 && txtFrom.Text.Trim().Length == 0 && txtTo.Text.Trim().Length == 0 && txtSubj.Text.Trim().Length == 0)
                    {
                        lblStatusDlg.Text = L("Bitte einen Suchbegriff eingeben.", "Please enter a search term.");
                        return;
                    }
                    btnSearch.Enabled = false;
                    btnMore.Enabled = false;
                    balken.Style = ProgressBarStyle.Marquee;
                    balken.Visible = true;
                    lblStatusDlg.Text = anhaengen ? L("Weitere Funde werden geladen…", "Loading more results…") : L("Suche läuft…", "Searching…");
                    // Only a new search resets the table, preview, attachment bar and action
                    // buttons. Loading more keeps the loaded rows so new ones are appended.
                    if (!anhaengen)
                    {
                        liste.Items.Clear();
                        txtVorschau.Clear();
                        LeisteLeeren(anhangsLeiste);
                        anhangsLeiste.Visible = false;
                        btnReplyTo.Enabled = btnFwd.Enabled = btnCopy.Enabled = btnOpen.Enabled = false;
                    }
                    string seit = "";
                    string bis = "";
                    DateTime heute = DateTime.Today;
                    // Index 0 ("all time") sends empty since and until. Only index 4 sends an end
                    // date. The others run from a start date up to the present.
                    switch (cmbZeit.SelectedIndex)
                    {
                        case 1:
                            seit = new DateTime(heute.Year, 1, 1).ToString("yyyy-MM-dd");
                            break;
                        case 2:
                            // Counts back from today, so "last 12 months" on 15 March covers from
                            // 15 March of the previous year.
                            seit = heute.AddMonths(-12).ToString("yyyy-MM-dd");
                            break;
                        case 3:
                            seit = new DateTime(heute.Year, heute.Month, 1).ToString("yyyy-MM-dd");
                            break;
                        case 4:
                            seit = dtpVon.Value.Date.ToString("yyyy-MM-dd");
                            bis = dtpBis.Value.Date.ToString("yyyy-MM-dd");
                            break;
                    }
                    // offset is the number of rows already loaded. For example, with 100 rows
                    // shown and limit 50, the next page asks for hits 100 to 149.
                    koerper = new JObject
                    {
                        ["query"] = txtQuery.Text.Trim(),
                        ["subject"] = txtSubj.Text.Trim(),
                        ["sender"] = txtFrom.Text.Trim(),
                        ["recipient"] = txtTo.Text.Trim(),
                        ["since"] = seit,
                        ["until"] = bis,
                        ["any_word"] = chkAny.Checked,
                        ["sort"] = cmbSort.SelectedIndex == 1 ? "datum" : cmbSort.SelectedIndex == 2 ? "groesse" : "rang",
                        ["limit"] = AnzahlAusAuswahl(cmbAnzahl),
                        ["offset"] = anhaengen ? liste.Items.Count : 0
                    };
                });
                if (koerper == null)
                {
                    return;
                }
                (json, fehler) = await ArchivePostAsync("search", koerper, null);
                // Search is enabled again whether the request worked or not. "Load more" is
                // decided only after a successful answer.
                AufBedienfaden(() =>
                {
                    btnSearch.Enabled = true;
                    balken.Visible = false;
                    balken.Style = ProgressBarStyle.Continuous;
                    if (json == null)
                    {
                        lblStatusDlg.Text = L("Fehler: ", "Error: ") + fehler;
                        return;
                    }
                    JArray treffer = json["hits"] as JArray ?? new JArray();
                    liste.BeginUpdate();
                    // The list is cleared again just before filling, so a new search always
                    // replaces the rows rather than adding to them.
                    if (!anhaengen)
                    {
                        liste.Items.Clear();
                    }
                    foreach (JObject eintrag in treffer)
                    {
                        DateTime datum = ArchivDatum(eintrag);
                        // DateTime.MinValue marks a date that could not be read. The raw date text
                        // from the hit is shown instead, or an empty cell.
                        string datumText = datum != DateTime.MinValue ? datum.ToString("d") : eintrag["date"]?.ToString() ?? "";
                        JArray orte = eintrag["locations"] as JArray ?? new JArray();
                        // Only the first location is shown by name. With three locations the cell
                        // reads "Folder (+2)".
                        string ordner = orte.Count > 0 ? orte[0]["display"]?.ToString() ?? "" : "";
                        if (orte.Count > 1)
                        {
                            ordner += string.Format(" (+{0})", orte.Count - 1);
                        }
                        ListViewItem zeile = new ListViewItem(new string[]
                        {
                            datumText,
                            (eintrag["has_attachment"]?.Value<bool>() ?? false) ? "x" : "",
                            ArchivGroesse(eintrag["size"]?.Value<long>() ?? 0L),
                            eintrag["from"]?.ToString() ?? "",
                            eintrag["subject"]?.ToString() ?? "",
                            ordner
                        });
                        // The hit JObject stays on the row. The comparer uses it for date and
                        // size, and the preview uses it for the message location.
                        zeile.Tag = eintrag;
                        liste.Items.Add(zeile);
                    }
                    liste.EndUpdate();
                    // Without a total from the archive, the loaded row count counts as the total,
                    // so "Load more" stays off.
                    int gesamt = json["total"]?.Value<int>() ?? liste.Items.Count;
                    letzteGesamtzahl = gesamt;
                    letzteMonatsverteilung = json["months"] as JArray ?? new JArray();
                    int dauer = json["elapsed_ms"]?.Value<int>() ?? 0;
                    lblStatusDlg.Text = string.Format(L("{0} Funde insgesamt, {1} angezeigt ({2} ms). Ordner mit Zugriff: {3}.", "{0} results in total, {1} shown ({2} ms). Folders accessible: {3}."), gesamt, liste.Items.Count, dauer, json["folders_allowed"]?.ToString() ?? "?");
                    // The count must be below the total, and the last page must have returned
                    // hits. An empty page turns the button off even when the total claims more, so
                    // it cannot keep loading nothing.
                    btnMore.Enabled = liste.Items.Count < gesamt && treffer.Count > 0;
                    if (btnMore.Enabled)
                    {
                        // Offers at most what remains. With limit 50, total 120 and 100 loaded,
                        // the button reads "Load 20 more".
                        btnMore.Text = string.Format(L("Weitere {0} laden", "Load {0} more"), Math.Min(AnzahlAusAuswahl(cmbAnzahl), gesamt - liste.Items.Count));
                    }
                });
            };

            liste.SelectedIndexChanged += async (s, ev) => await SicherAusfuehren("Vorschau laden", async () =>
            {
                if (liste.SelectedItems.Count == 0)
                {
                    return;
                }
                // Remembers the selected hit for the preview and the actions below.
                aktuellerTreffer = liste.SelectedItems[0].Tag as JObject;
                LeisteLeeren(anhangsLeiste);
                anhangsLeiste.Visible = false;
                // The action buttons are turned off until this message has loaded. If the hit has
                // no location, they stay off and nothing is fetched.
                btnReplyTo.Enabled = btnFwd.Enabled = btnCopy.Enabled = btnOpen.Enabled = false;
                JArray orte = aktuellerTreffer?["locations"] as JArray;
                if (orte == null || orte.Count == 0)
                {
                    return;
                }
                txtVorschau.Text = L("Nachricht wird aus dem Archiv geholt…", "Fetching message from the archive…");
                balken.Value = 0;
                balken.Visible = true;
                JObject anfrage = new JObject
                {
                    ["folder"] = orte[0]["folder"]?.ToString(),
                    ["uid"] = orte[0]["uid"]?.Value<long>() ?? 0L,
                    ["uidvalidity"] = orte[0]["uidvalidity"]?.Value<long>() ?? 0L
                };
                var (json, fehler) = await ArchivePostAsync("message", anfrage, prozent =>
                {
                    // ProgressBar.Value throws above Maximum (100 by default), so reported
                    // percentages are capped at 100.
                    balken.Value = Math.Min(100, prozent);
                });
                AufBedienfaden(() =>
                {
                    balken.Visible = false;
                    if (json == null)
                    {
                        txtVorschau.Text = L("Konnte nicht geladen werden: ", "Could not be loaded: ") + fehler;
                        return;
                    }
                    // The first location is the one the message was fetched from. It is passed on
                    // so the attachments are taken from the same folder and uid.
                    AnhangsLeisteFuellen(anhangsLeiste, json, orte[0], balken, lblStatusDlg);
                    VorschauAnzeigen(txtVorschau, json);
                    btnReplyTo.Enabled = btnFwd.Enabled = btnCopy.Enabled = btnOpen.Enabled = true;
                });
            });

            // The ColumnClick toggles direction on the same column, or switches to a new column
            // with that column's default direction.
            liste.ColumnClick += async (s, ev) => await SicherAusfuehren("Sortieren", async () =>
            {
                if (ev.Column == vergleich.Spalte)
                {
                    vergleich.Absteigend = !vergleich.Absteigend;
                }
                else
                {
                    vergleich.Spalte = ev.Column;
                    // A first click on date or size starts with the newest or largest first. Any
                    // other column starts ascending.
                    vergleich.Absteigend = ev.Column == 0 || ev.Column == 2;
                }
                bool serverSortierbar = ev.Column == 0 || ev.Column == 2;
                bool nurTeilGeladen = letzteGesamtzahl > liste.Items.Count;
                // The archive is asked to sort only when all three hold: the column is date or
                // size, which the archive can sort itself; not every hit is loaded; and the order
                // is descending. In every other case the rows are sorted locally.
                if (serverSortierbar & nurTeilGeladen && vergleich.Absteigend)
                {
                    // den ganzen Bestand sortiert vom Archiv holen
                    cmbSort.SelectedIndex = ev.Column == 0 ? 1 : 2;
                    pfeileSetzen();
                    await suchen(false);
                    return;
                }
                // A local sort reorders only the loaded rows. Server-side order is lost for them
                // until the next search.
                liste.ListViewItemSorter = vergleich;
                liste.Sort();
                pfeileSetzen();
                // Warns that a local sort covers only the loaded part of the result.
                if (nurTeilGeladen)
                {
                    lblStatusDlg.Text = string.Format(L("Sortiert nur die {0} geladenen von {1} Funden – für den ganzen Bestand oben „Sortierung“ verwenden.", "Sorted only the {0} loaded of {1} results – use “Sort by” above for the whole set."), liste.Items.Count, letzteGesamtzahl);
                }
            });

            return g;
        }

        // Sortierung der Ergebnistabelle: Datum und Größe aus den Treffer-Daten, sonst nach Spaltentext
        private sealed class TrefferVergleich : IComparer
        {
            public int Spalte = -1;
            public bool Absteigend;

            public int Compare(object x, object y)
            {
                ListViewItem a = x as ListViewItem;
                ListViewItem b = y as ListViewItem;
                // With no column chosen, or a non-ListViewItem, items compare as equal, so the
                // order is left as it is.
                if (a == null || b == null || Spalte < 0)
                {
                    return 0;
                }
                JObject ja = a.Tag as JObject;
                JObject jb = b.Tag as JObject;
                int ergebnis;
                // Date and size compare the values from the hit data, not the cell text. This
                // avoids localized date strings and formatted sizes like "1,2 MB" sorting as text.
                if (Spalte == 0 && ja != null && jb != null)
                {
                    ergebnis = ArchivDatum(ja).CompareTo(ArchivDatum(jb));
                }
                else if (Spalte == 2 && ja != null && jb != null)
                {
                    // A missing size counts as 0, so such hits sort as the smallest.
                    ergebnis = ((long?)ja["size"] ?? 0L).CompareTo((long?)jb["size"] ?? 0L);
                }
                else
                {
                    // A row with fewer cells than the column index compares as empty text instead
                    // of throwing.
                    string ta = Spalte < a.SubItems.Count ? a.SubItems[Spalte].Text : "";
                    string tb = Spalte < b.SubItems.Count ? b.SubItems[Spalte].Text : "";
                    // Other columns compare their text by the current culture, ignoring case.
                    ergebnis = string.Compare(ta, tb, StringComparison.CurrentCultureIgnoreCase);
                }
                // Descending just reverses the sign, so equal items stay equal in both directions.
                return Absteigend ? -ergebnis : ergebnis;
            }
        }
    }
}
