/*
 * Builds an archive search from the filter fields and time range, posts it to the archive's
 * "search" endpoint, and fills a list view with the hits, either replacing the rows or appending
 * the next page. Selecting a row fetches the full message from the hit's first location to show
 * its preview and attachments, and drops answers that arrive after the selection has changed. A
 * column click either sorts the loaded rows locally with TrefferVergleich or, for a descending
 * date or size sort over a partly loaded result, reruns the search sorted by the archive. In
 * SuchenAsync, UI changes go through pane.AufBedienfaden before and after the awaited request.
 */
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
        private sealed partial class ArchivSuche
        {
            /// <summary>
            /// With anhaengen false the list is cleared and the request starts at offset 0; with
            /// anhaengen true the offset is the current row count, so with 50 rows loaded the next
            /// page is requested from offset 50 and its rows are added below.
            /// </summary>
            internal async Task SuchenAsync(bool anhaengen)
            {
                // koerper is assigned only when a search can run, so the null check after the
                // first AufBedienfaden block is what skips the request on empty input.
                JObject koerper = null;
                JObject json = null;
                string fehler = null;
                pane.AufBedienfaden(() =>
                {
                    // All four text fields blank after trimming means no search; a chosen time
                    // range alone is not enough.
                    if (txtQuery.Text.Trim().Length == 0 && txtFrom.Text.Trim().Length == 0 && txtTo.Text.Trim().Length == 0 && txtSubj.Text.Trim().Length == 0)
                    {
                        lblStatusDlg.Text = pane.L("Bitte einen Suchbegriff eingeben.", "Please enter a search term.");
                        return;
                    }
                    // Both buttons stay disabled for the whole request; btnSearch is re-enabled
                    // after the answer and btnMore is recomputed from the new counts.
                    btnSearch.Enabled = false;
                    btnMore.Enabled = false;
                    balken.Style = ProgressBarStyle.Marquee;
                    balken.Visible = true;
                    lblStatusDlg.Text = anhaengen ? pane.L("Weitere Funde werden geladen…", "Loading more results…") : pane.L("Suche läuft…", "Searching…");
                    // A new search drops the old rows, preview, attachments and actions, because a
                    // previous selection no longer belongs to the result.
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
                    // Index 0 or any unlisted index leaves both bounds empty, so no date filter is
                    // sent; 1 starts at the first day of this year, 2 at the same day twelve
                    // months back, 3 at the first of this month, and only 4 also sets an upper
                    // bound from the pickers.
                    switch (cmbZeit.SelectedIndex)
                    {
                        case 1:
                            seit = new DateTime(heute.Year, 1, 1).ToString("yyyy-MM-dd");
                            break;
                        case 2:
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
                    // Sort index 1 maps to "datum", 2 to "groesse", anything else to "rang"; the
                    // page size comes from AnzahlAusAuswahl.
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
                (json, fehler) = await pane.ArchivePostAsync("search", koerper, null);
                pane.AufBedienfaden(() =>
                {
                    btnSearch.Enabled = true;
                    balken.Visible = false;
                    balken.Style = ProgressBarStyle.Continuous;
                    // A null json means the request failed; appended searches keep their earlier
                    // rows, and btnMore stays disabled until the next successful search.
                    if (json == null)
                    {
                        lblStatusDlg.Text = pane.L("Fehler: ", "Error: ") + fehler;
                        return;
                    }
                    // A missing or non-array "hits" is treated as an empty page.
                    JArray treffer = json["hits"] as JArray ?? new JArray();
                    liste.BeginUpdate();
                    if (!anhaengen)
                    {
                        liste.Items.Clear();
                    }
                    foreach (JObject eintrag in treffer)
                    {
                        DateTime datum = ArchivDatum(eintrag);
                        // When ArchivDatum yields DateTime.MinValue, the raw "date" text is shown
                        // instead.
                        string datumText = datum != DateTime.MinValue ? datum.ToString("d") : eintrag["date"]?.ToString() ?? "";
                        JArray orte = eintrag["locations"] as JArray ?? new JArray();
                        // The folder column shows the first location's display name, and with
                        // three locations it appends " (+2)".
                        string ordner = orte.Count > 0 ? orte[0]["display"]?.ToString() ?? "" : "";
                        if (orte.Count > 1)
                        {
                            ordner += string.Format(" (+{0})", orte.Count - 1);
                        }
                        // Column order matters: TrefferVergleich treats index 0 as date and 2 as
                        // size, and SpalteGeklickt uses the same indices for server sorting.
                        ListViewItem zeile = new ListViewItem(new string[]
                        {
                            datumText,
                            (eintrag["has_attachment"]?.Value<bool>() ?? false) ? "x" : "",
                            ArchivGroesse(eintrag["size"]?.Value<long>() ?? 0L),
                            eintrag["from"]?.ToString() ?? "",
                            eintrag["subject"]?.ToString() ?? "",
                            ordner
                        });
                        // The hit JObject stays on the row for VorschauLaden and for the comparer.
                        zeile.Tag = eintrag;
                        liste.Items.Add(zeile);
                    }
                    liste.EndUpdate();
                    // Without a "total" field the row count stands in, which makes "load more"
                    // unavailable.
                    int gesamt = json["total"]?.Value<int>() ?? liste.Items.Count;
                    letzteGesamtzahl = gesamt;
                    letzteMonatsverteilung = json["months"] as JArray ?? new JArray();
                    int dauer = json["elapsed_ms"]?.Value<int>() ?? 0;
                    lblStatusDlg.Text = string.Format(pane.L("{0} Funde insgesamt, {1} angezeigt ({2} ms). Ordner mit Zugriff: {3}.", "{0} results in total, {1} shown ({2} ms). Folders accessible: {3}."), gesamt, liste.Items.Count, dauer, json["folders_allowed"]?.ToString() ?? "?");
                    // More rows are offered only while fewer rows are shown than the total and the
                    // last page returned hits, so an empty page below the total ends paging.
                    btnMore.Enabled = liste.Items.Count < gesamt && treffer.Count > 0;
                    if (btnMore.Enabled)
                    {
                        // The label shows the smaller of page size and remainder: with a total of
                        // 120, 100 rows loaded and page size 50, it reads "Load 20 more".
                        btnMore.Text = string.Format(pane.L("Weitere {0} laden", "Load {0} more"), Math.Min(AnzahlAusAuswahl(cmbAnzahl), gesamt - liste.Items.Count));
                    }
                });
            }

            /// <summary>
            /// Loads the selected hit's full message and fills preview, attachment bar and action
            /// buttons from it.
            /// </summary>
            private async Task VorschauLaden()
            {
                if (liste.SelectedItems.Count == 0)
                {
                    return;
                }
                // The current hit is stored before the await so the answer can later be checked
                // against the selection.
                aktuellerTreffer = liste.SelectedItems[0].Tag as JObject;
                LeisteLeeren(anhangsLeiste);
                anhangsLeiste.Visible = false;
                btnReplyTo.Enabled = btnFwd.Enabled = btnCopy.Enabled = btnOpen.Enabled = false;
                // A hit without locations cannot be fetched, so it returns with the actions left
                // disabled.
                JArray orte = aktuellerTreffer?["locations"] as JArray;
                if (orte == null || orte.Count == 0)
                {
                    return;
                }
                txtVorschau.Text = pane.L("Nachricht wird aus dem Archiv geholt…", "Fetching message from the archive…");
                balken.Value = 0;
                balken.Visible = true;
                // The message is addressed by folder, uid and uidvalidity of the first location;
                // missing numbers are sent as 0.
                JObject anfrage = new JObject
                {
                    ["folder"] = orte[0]["folder"]?.ToString(),
                    ["uid"] = orte[0]["uid"]?.Value<long>() ?? 0L,
                    ["uidvalidity"] = orte[0]["uidvalidity"]?.Value<long>() ?? 0L
                };
                // Progress values above 100 are clamped before they reach the bar.
                var (json, fehler) = await pane.ArchivePostAsync("message", anfrage, prozent =>
                {
                    balken.Value = Math.Min(100, prozent);
                });
                pane.AufBedienfaden(() =>
                {
                    // An answer for a hit that is no longer selected arrives late and is dropped,
                    // so preview, attachments and actions stay with the newer selection.
                    if (!ReferenceEquals(orte, aktuellerTreffer?["locations"])) return;
                    balken.Visible = false;
                    if (json == null)
                    {
                        txtVorschau.Text = pane.L("Konnte nicht geladen werden: ", "Could not be loaded: ") + fehler;
                        return;
                    }
                    // Attachments are built from the response together with the same first
                    // location used for the request.
                    pane.AnhangsLeisteFuellen(anhangsLeiste, json, orte[0], balken, lblStatusDlg);
                    VorschauAnzeigen(txtVorschau, json);
                    btnReplyTo.Enabled = btnFwd.Enabled = btnCopy.Enabled = btnOpen.Enabled = true;
                });
            }

            /// <summary>
            /// Clicking the sorted column again flips the direction; a new column starts descending
            /// for date (0) and size (2) and ascending for the others.
            /// </summary>
            internal async void SpalteGeklickt(object s, ColumnClickEventArgs ev) => await pane.SicherAusfuehren("Sortieren", async () =>
            {
                if (ev.Column == vergleich.Spalte)
                {
                    vergleich.Absteigend = !vergleich.Absteigend;
                }
                else
                {
                    vergleich.Spalte = ev.Column;
                    vergleich.Absteigend = ev.Column == 0 || ev.Column == 2;
                }
                // Only date and size can be sorted by the archive, and only a descending sort over
                // a partly loaded result triggers a fresh search, which replaces the rows with the
                // top of the whole set.
                bool serverSortierbar = ev.Column == 0 || ev.Column == 2;
                bool nurTeilGeladen = letzteGesamtzahl > liste.Items.Count;
                if (serverSortierbar && nurTeilGeladen && vergleich.Absteigend)
                {
                    // den ganzen Bestand sortiert vom Archiv holen
                    cmbSort.SelectedIndex = ev.Column == 0 ? 1 : 2;
                    pfeileSetzen();
                    await suchen(false);
                    return;
                }
                // Otherwise only the rows already loaded are sorted in place.
                liste.ListViewItemSorter = vergleich;
                liste.Sort();
                pfeileSetzen();
                // The status warns that a local sort covered just part of the total.
                if (nurTeilGeladen)
                {
                    lblStatusDlg.Text = string.Format(pane.L("Sortiert nur die {0} geladenen von {1} Funden – für den ganzen Bestand oben „Sortierung“ verwenden.", "Sorted only the {0} loaded of {1} results – use “Sort by” above for the whole set."), liste.Items.Count, letzteGesamtzahl);
                }
            });
        }

        // Sortierung der Ergebnistabelle: Datum und Größe aus den Treffer-Daten, sonst nach Spaltentext
        private sealed class TrefferVergleich : IComparer
        {
            /// <summary>
            /// -1 means no sort column yet; Compare then returns 0 for every pair.
            /// </summary>
            public int Spalte = -1;
            public bool Absteigend;

            /// <summary>
            /// Date and size compare values from the row's hit JObject, missing sizes counting as
            /// 0; other columns, or rows without a JObject, compare the visible text
            /// case-insensitively in the current culture, with a missing cell as "".
            /// </summary>
            public int Compare(object x, object y)
            {
                ListViewItem a = x as ListViewItem;
                ListViewItem b = y as ListViewItem;
                if (a == null || b == null || Spalte < 0)
                {
                    return 0;
                }
                JObject ja = a.Tag as JObject;
                JObject jb = b.Tag as JObject;
                int ergebnis;
                if (Spalte == 0 && ja != null && jb != null)
                {
                    ergebnis = ArchivDatum(ja).CompareTo(ArchivDatum(jb));
                }
                else if (Spalte == 2 && ja != null && jb != null)
                {
                    ergebnis = ((long?)ja["size"] ?? 0L).CompareTo((long?)jb["size"] ?? 0L);
                }
                else
                {
                    string ta = Spalte < a.SubItems.Count ? a.SubItems[Spalte].Text : "";
                    string tb = Spalte < b.SubItems.Count ? b.SubItems[Spalte].Text : "";
                    ergebnis = string.Compare(ta, tb, StringComparison.CurrentCultureIgnoreCase);
                }
                // Descending order is the ascending result with its sign flipped.
                return Absteigend ? -ergebnis : ergebnis;
            }
        }
    }
}
