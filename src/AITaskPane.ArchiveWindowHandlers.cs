/*
 * Connects the archive search window's controls to their actions. Clicks, key presses and
 * selection changes run searches, previews, sorting and message actions through
 * pane.SicherAusfuehren, each under its own label. The window is arranged with the preview at the
 * right or at the bottom, and that arrangement is saved when the window closes. Small accessors
 * and setters let other code read the form's state and update its status line and progress bar. An
 * attachment button click hands its context's location, its number and name, the progress bar and
 * the status to pane.AnhangOeffnenAsync.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Clipboard = System.Windows.Forms.Clipboard;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Color = System.Drawing.Color;
using Keys = System.Windows.Forms.Keys;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        private sealed partial class ArchivSuche
        {
            /// <summary>
            /// Rebuilds the control collection in a fixed order, because WinForms docks from the
            /// end of the collection first: oben, the status label and the bar claim their edges
            /// before unten, trenner and liste. A right-hand preview gets half the client width
            /// minus 40, but at least 360. At width 1000 that is 460; at width 700 it would be 310,
            /// so it becomes 360. A bottom preview shorter than 120 is reset to 240.
            /// </summary>
            internal void AnsichtAnordnen(bool rechts) { form.SuspendLayout(); form.Controls.Clear(); if (rechts) { unten.Dock = DockStyle.Right; unten.Width = Math.Max(360, form.ClientSize.Width / 2 - 40); } else { unten.Dock = DockStyle.Bottom; if (unten.Height < 120) unten.Height = 240; } trenner.Dock = rechts ? DockStyle.Right : DockStyle.Bottom; trenner.Width = 6; trenner.Height = 6; form.Controls.Add(liste); form.Controls.Add(trenner); form.Controls.Add(unten); form.Controls.Add(knopfleiste); form.Controls.Add(balken); form.Controls.Add(lblStatusDlg); form.Controls.Add(oben); form.ResumeLayout(); }
            /// <summary>
            /// Saves the preview size that matters for the current docking: height when at the
            /// bottom, width when at the right. Then the splitter is removed and disposed, and any
            /// exception is swallowed so that closing goes on.
            /// </summary>
            internal void FensterSchliesst(object s, FormClosingEventArgs ev) { ArchivSpur("Fenster wird geschlossen (" + ev.CloseReason.ToString() + ")"); ArchivLayoutSchreiben(form, liste, unten.Dock == DockStyle.Bottom ? unten.Height : unten.Width); ArchivSpur("Anordnung gesichert"); try { form.SuspendLayout(); form.Controls.Remove(trenner); trenner.Dispose(); } catch { } ArchivSpur("Anordnung stillgelegt"); }
            /// <summary>
            /// Empties the attachment bar once the window is gone; a failure there is ignored so
            /// the trace line is still written.
            /// </summary>
            internal void FensterGeschlossen(object s, FormClosedEventArgs ev) { try { LeisteLeeren(anhangsLeiste); } catch { } ArchivSpur("Fenster geschlossen, aufgeraeumt"); }
            internal void SortierpfeileSetzen()
            {
                for (int k = 0; k < liste.Columns.Count; k++)
                {
                    // Strips spaces and any earlier arrow first, so repeated calls never stack
                    // arrows on a header.
                    string grund = liste.Columns[k].Text.TrimEnd(' ', '▲', '▼');
                    liste.Columns[k].Text = k == vergleich.Spalte
                        ? grund + (vergleich.Absteigend ? " ▼" : " ▲") : grund;
                }
            }
            /// <summary>
            /// Clicking the sorted column again reverses the direction. A new column starts
            /// descending for columns 0, 3 and 4 and ascending for the others. Assigning the sorter
            /// re-sorts the list at once.
            /// </summary>
            internal async void SpalteAngeklickt(object s, ColumnClickEventArgs ev) { await pane.SicherAusfuehren("Sortieren", async () => { if (vergleich.Spalte == ev.Column) vergleich.Absteigend = !vergleich.Absteigend; else { vergleich.Spalte = ev.Column; vergleich.Absteigend = ev.Column == 0 || ev.Column == 3 || ev.Column == 4; } liste.ListViewItemSorter = vergleich; SortierpfeileSetzen();} ); }
            /// <summary>
            /// Passing false starts a fresh search, while WeitereGeklickt passes true to load more.
            /// </summary>
            internal async void SuchenGeklickt(object s, EventArgs ev) { await pane.SicherAusfuehren("Suchen", () => suchen(false)); }
            /// <summary>
            /// Enter starts the same search as the button; SuppressKeyPress keeps the key from
            /// reaching the text box.
            /// </summary>
            internal async void SuchfeldTaste(object s, KeyEventArgs ev) { if (ev.KeyCode == Keys.Return) { ev.SuppressKeyPress = true; await pane.SicherAusfuehren("Suchen", () => suchen(false)); } }
            internal async void VorschauAngefordert(object s, EventArgs ev) { await pane.SicherAusfuehren("Vorschau", () => VorschauLaden()); }
            internal void FortschrittSetzen(int prozent)
            {
                // Values above 100 are clamped to 100.
                balken.Value = Math.Min(100, prozent);
            }
            internal void VorschauPositionGeaendert(object s, EventArgs ev)
            {
                // Index 1 puts the preview on the right; every other index puts it at the bottom.
                VorschauRechts = cmbVorschau.SelectedIndex == 1;
                anordnen(VorschauRechts);
            }
            internal async void WeitereGeklickt(object s, EventArgs ev) { await pane.SicherAusfuehren("Weitere laden", () => suchen(true)); }
            /// <summary>
            /// Only re-runs the search when results are already shown, so changing the count before
            /// a first search does nothing.
            /// </summary>
            internal async void AnzahlAuswahlGeaendert(object s, EventArgs ev) { if (liste.Items.Count > 0) await pane.SicherAusfuehren("Funde anzeigen", () => suchen(false)); }
            internal void VorschauKopieren(object s, EventArgs ev)
            {
                // An empty preview leaves the clipboard untouched, and clipboard errors are
                // ignored.
                try { if (txtVorschau.TextLength > 0) Clipboard.SetText(txtVorschau.Text); } catch { }
            }
            /// <summary>
            /// For prozent 42 the status reads "Fetching message… 42 %" in the English text.
            /// </summary>
            internal void AbrufFortschritt(int prozent) { balken.Value = Math.Min(100, prozent); lblStatusDlg.Text = string.Format(pane.L("Nachricht wird geholt… {0} %", "Fetching message… {0} %"), prozent); }

            internal void NachrichtGeoeffnet()
            {
                // Reply, forward and open stay available once a message has been opened.
                btnReplyTo.Enabled = btnFwd.Enabled = btnOpen.Enabled = true;
                balken.Visible = false;
                lblStatusDlg.Text = pane.L("Nachricht wird in Outlook geöffnet…", "Opening message in Outlook…");
            }
            internal bool KiAktiv() { return chkKI.Checked; }
            internal void StatusBereit()
            {
                lblStatusDlg.Text = pane.L("Bereit.", "Ready.");
            }
            internal void StatusSetzen(string t)
            {
                // Routed through AufBedienfaden so that callers off the UI thread can set the
                // text.
                pane.AufBedienfaden( () => { lblStatusDlg.Text = t; });
            }
            internal string FrageText()
            {
                return txtFrage.Text.Trim();
            }
            internal bool KiAngehakt()
            {
                return chkKI.Checked;
            }
            /// <summary>
            /// Paired with FrageBeendet: this call disables the question button and starts a
            /// marquee bar until the question ends.
            /// </summary>
            internal void FrageBeginnt()
            {
                btnFrage.Enabled = false;
                lblStatusDlg.ForeColor = Color.FromArgb(90, 90, 90);
                lblStatusDlg.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
                balken.Style = ProgressBarStyle.Marquee;
                balken.Visible = true;
            }
            internal int AnzahlGeladen()
            {
                return liste.Items.Count;
            }
            internal int SuchtextLaenge()
            {
                return txtQuery.Text.Trim().Length;
            }
            internal int AnzahlTreffer()
            {
                return liste.Items.Count;
            }
            internal bool VolltexteGewaehlt()
            {
                return chkVolltexte.Checked;
            }
            internal int AnzahlEintraege()
            {
                return liste.Items.Count;
            }
            internal void FrageBeendet()
            {
                // Undoes FrageBeginnt and sets the bar back to continuous so that later percentage
                // updates show.
                btnFrage.Enabled = true;
                balken.Visible = false;
                balken.Style = ProgressBarStyle.Continuous;
            }
            internal Task ArchivOeffnen()
            {
                // Each of these three actions passes its own key string to archivAktion and
                // returns its task unchanged.
                return archivAktion("oeffnen");
            }
            internal Task ArchivAntworten()
            {
                return archivAktion("antwort");
            }
            internal Task ArchivWeiterleiten()
            {
                return archivAktion("weiterleiten");
            }
            internal void SuchfeldFokussieren(object s, EventArgs ev)
            {
                txtQuery.Focus();
            }
        }

        private sealed partial class AnhangsKnopf
        {
            /// <summary>
            /// Opens this button's attachment through the pane, reporting progress to the shared
            /// bar and status of the context.
            /// </summary>
            internal async void Geklickt(object s, EventArgs ev) { await kontext.pane.SicherAusfuehren("Anhang öffnen", () => kontext.pane.AnhangOeffnenAsync(kontext.ort, nummer, name, kontext.balken, kontext.status)); }
        }
    }
}
