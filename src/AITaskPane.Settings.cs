/*
 * Builds two modal settings dialogs for the task pane and stores their results. The invoice dialog
 * edits a list of subject keywords, each with an enabled flag, plus an export folder, and hands
 * both to save helpers only when the user confirms with OK. The button-layout code keeps an
 * ordered list of (Id, Visible) pairs in a JSON file under the roaming AppData folder:
 * LoadButtonLayout merges that file with ButtonCatalog, SaveButtonLayout writes it, and
 * RebuildTopPanel rereads it to reorder the already-created controls in _buttonWidgets. The
 * customize dialog therefore has to save before it calls RebuildTopPanel, because the rebuild
 * takes its order from disk, not from the dialog.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Edits happen only on the dialog's own controls. Nothing is stored until OK, so Cancel or
        /// closing the window discards added, removed or toggled keywords and any path change.
        /// </summary>
        private void BtnManageInvoiceKeywords_Click(object sender, EventArgs e)
        {
            var keywords = LoadInvoiceKeywords();
            using (var form = DialogFenster(L("Rechnungen extrahieren – Einstellungen", "Extract Invoices – Settings")))
            {
                var panel = DialogStapel();
                // Factory for row panels. Each call makes a new panel, so addRow and pathRow are
                // separate instances. A MaximumSize of width 450 and height 0 makes a row wrap at
                // 450 pixels while its height stays unbounded.
                Func<FlowLayoutPanel> zeile = () => new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0, 2, 0, 6),
                    MaximumSize = new System.Drawing.Size(450, 0)
                };

                var lblInfo = DialogText(L(
                    "Mails, deren Betreff eines der aktivierten Wörter enthält (z.B. \"Gutschrift\"), gelten bei \"Rechnungen extrahieren\" als Treffer.",
                    "Emails whose subject contains one of the enabled words (e.g. \"credit note\") count as a match for \"Extract Invoices\"."), false, 430);
                lblInfo.ForeColor = Color.Gray;
                panel.Controls.Add(lblInfo);

                var lst = new CheckedListBox
                {
                    Width = 430,
                    Font = new System.Drawing.Font("Segoe UI", 9f),
                    CheckOnClick = true,
                    IntegralHeight = false,
                    Margin = new Padding(0, 4, 0, 6)
                };
                // Keywords appear in the order LoadInvoiceKeywords returns them, each checked
                // according to its Enabled flag.
                foreach (var k in keywords) lst.Items.Add(k.Word, k.Enabled);
                // The fixed height shows about nine rows, and longer lists scroll. IntegralHeight
                // false keeps this exact height instead of snapping it to whole items.
                lst.Height = (lst.ItemHeight * 9) + 6;
                panel.Controls.Add(lst);

                var txtNew = new TextBox { Width = 260, Font = new System.Drawing.Font("Segoe UI", 9f), Margin = new Padding(0, 4, 8, 4) };
                var btnAdd = DialogKnopf(L("+ Hinzufügen", "+ Add"));
                btnAdd.Margin = new Padding(0, 3, 0, 3);
                btnAdd.Click += (s, ev) =>
                {
                    // The text is trimmed before checking, so whitespace-only input is ignored and
                    // " Gutschrift " matches an existing "Gutschrift".
                    string w = txtNew.Text.Trim();
                    if (string.IsNullOrEmpty(w)) return;
                    // The duplicate check ignores case. With "Rechnung" listed, typing "RECHNUNG"
                    // just clears the box and adds nothing. New words start enabled.
                    for (int i = 0; i < lst.Items.Count; i++)
                        if (string.Equals(lst.Items[i].ToString(), w, StringComparison.OrdinalIgnoreCase)) { txtNew.Text = ""; return; }
                    lst.Items.Add(w, true);
                    txtNew.Text = "";
                };
                var addRow = zeile();
                addRow.Controls.Add(txtNew);
                addRow.Controls.Add(btnAdd);
                panel.Controls.Add(addRow);

                var btnDel = DialogKnopf(L("Ausgewähltes entfernen", "Remove selected"));
                btnDel.Margin = new Padding(0, 0, 0, 6);
                // Removes only the highlighted row. With nothing selected, SelectedIndex is -1 and
                // the click does nothing. Unchecking a word instead keeps it in the list but
                // disabled.
                btnDel.Click += (s, ev) => { if (lst.SelectedIndex >= 0) lst.Items.RemoveAt(lst.SelectedIndex); };
                panel.Controls.Add(btnDel);

                var lblPath = DialogText(L("Export-Zielordner (Unterordner pro Monat werden automatisch erstellt):", "Export target folder (subfolders per month are created automatically):"), false, 430);
                lblPath.ForeColor = Color.Gray;
                lblPath.Margin = new Padding(0, 8, 0, 2);
                panel.Controls.Add(lblPath);

                var txtExportPath = new TextBox { Width = 260, Font = new System.Drawing.Font("Segoe UI", 8.5f), Text = LoadInvoiceExportPath(), Margin = new Padding(0, 4, 8, 4) };
                var btnBrowse = DialogKnopf(L("Durchsuchen…", "Browse…"));
                btnBrowse.Margin = new Padding(0, 3, 0, 3);
                btnBrowse.Click += (s, ev) =>
                {
                    using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        fbd.Description = L("Export-Zielordner für Rechnungen auswählen", "Select export target folder for invoices");
                        fbd.ShowNewFolderButton = true;
                        // Browsing starts at the current path only if that folder exists;
                        // otherwise the dialog opens at its default location.
                        if (Directory.Exists(txtExportPath.Text)) fbd.SelectedPath = txtExportPath.Text;
                        // A cancelled folder browser leaves the text box unchanged.
                        if (fbd.ShowDialog() == DialogResult.OK) txtExportPath.Text = fbd.SelectedPath;
                    }
                };
                var pathRow = zeile();
                pathRow.Controls.Add(txtExportPath);
                pathRow.Controls.Add(btnBrowse);
                panel.Controls.Add(pathRow);

                var btnOk = DialogKnopf(L("Speichern", "Save"), System.Drawing.Color.FromArgb(0, 120, 212));
                btnOk.DialogResult = DialogResult.OK;
                var btnCancel = DialogKnopf(L("Abbrechen", "Cancel"));
                btnCancel.DialogResult = DialogResult.Cancel;
                panel.Controls.Add(DialogKnopfzeile(btnCancel, btnOk));

                form.Controls.Add(panel);
                // AcceptButton and CancelButton map Enter and Esc to the two buttons, whose
                // DialogResult values close the form with OK or Cancel.
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;
                if (DialogAnzeigen(form) == DialogResult.OK)
                {
                    // Rebuilds the full list from the list box in its displayed order, with each
                    // checked state becoming Enabled. Unchecked words are saved too, just
                    // disabled.
                    var updated = new List<(string Word, bool Enabled)>();
                    for (int i = 0; i < lst.Items.Count; i++)
                        updated.Add((lst.Items[i].ToString(), lst.GetItemChecked(i)));
                    // Sicherheitsnetz: mindestens einen Begriff behalten
                    if (updated.Count == 0) updated = DefaultInvoiceKeywords.Select(w => (w, true)).ToList();
                    SaveInvoiceKeywords(updated);
                    // An empty or whitespace-only path falls back to DefaultInvoiceExportPath. Any
                    // other text is trimmed and saved without checking whether the folder exists.
                    SaveInvoiceExportPath(string.IsNullOrWhiteSpace(txtExportPath.Text) ? DefaultInvoiceExportPath : txtExportPath.Text.Trim());
                }
            }
        }

        // ===============================================================
        //  Buttons anordnen/ausblenden (persoenliche Anordnung pro User)
        // ===============================================================
        // Das Layout liegt als .json unter %APPDATA%\OutlookAIAssistant\.

        private static string ButtonLayoutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OutlookAIAssistant", "button_layout.json");

        // Layout laden: Liste von (Id, SollErscheinen)
        // Gespeicherte Buttons erscheinen in ihrer Reihenfolge, am Ende werden neue
        // Buttons aus einer spaeteren Version angefuegt (sichtbar = Standard).
        private List<(string Id, bool Visible)> LoadButtonLayout()
        {
            // The fallback is every catalog button, visible, in catalog order. It is returned when
            // the file is missing, empty or unreadable.
            var defaults = new List<(string, bool)>(ButtonCatalog.Select(b => (b.Id, true)));
            try
            {
                if (File.Exists(ButtonLayoutPath))
                {
                    var raw = File.ReadAllText(ButtonLayoutPath);
                    // Any exception from reading or JSON parsing is swallowed by the empty catch
                    // below, so a corrupt file silently yields the defaults.
                    var saved = JsonConvert.DeserializeObject<List<ButtonLayoutItem>>(raw);
                    if (saved != null && saved.Count > 0)
                    {
                        var result = new List<(string, bool)>();
                        var known = new HashSet<string>(ButtonCatalog.Select(b => b.Id));
                        // Keeps saved entries only for Ids still in ButtonCatalog, preserving
                        // their saved order and visibility.
                        foreach (var s in saved)
                            if (known.Contains(s.Id)) result.Add((s.Id, s.Visible));
                        var present = new HashSet<string>(result.Select(r => r.Item1));
                        // Catalog buttons absent from the file are appended as visible. Example: a
                        // file with [b:false, a:true] and a catalog of a, b, c gives [b:false,
                        // a:true, c:true].
                        foreach (var b in ButtonCatalog)
                            if (!present.Contains(b.Id)) result.Add((b.Id, true));
                        if (result.Count > 0) return result;
                    }
                }
            }
            catch { }

            // Kein Layout gespeichert oder gelesen -> Standard
            return defaults;
        }

        /// <summary>
        /// Returns false instead of throwing on any failure, whether creating the directory or
        /// writing the file, so the caller can report the outcome in the status line.
        /// </summary>
        private bool SaveButtonLayout(List<(string Id, bool Visible)> layout)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists. It is needed on the
                // first save, when the OutlookAIAssistant folder may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(ButtonLayoutPath));
                var items = layout.Select(l => new ButtonLayoutItem { Id = l.Id, Visible = l.Visible }).ToList();
                // The whole list is written, hidden entries included, so the order and visibility
                // of hidden buttons survive the next load.
                File.WriteAllText(ButtonLayoutPath, JsonConvert.SerializeObject(items, Formatting.Indented));
                return true;
            }
            catch { return false; }
        }

        // Panel dynamisch nach Layout-Einstellung neu aufbauen.
        // Die WinForms-Buttons bleiben einmalig bestehen (Klick-Handler ist verdrahtet),
        // es wird nur die Reihenfolge und Sichtbarkeit im topPanel geaendert.
        private void RebuildTopPanel()
        {
            // Does nothing until topPanel exists and widgets have been registered in
            // _buttonWidgets.
            if (topPanel == null || _buttonWidgets.Count == 0) return;
            // The layout is read from disk on every call, so callers must save first for their
            // changes to show.
            var layout = LoadButtonLayout();
            // SuspendLayout and ResumeLayout batch the clear and the re-adds into one layout pass.
            // Controls.Clear only detaches the controls; the same instances are added back,
            // keeping their Click handlers.
            topPanel.SuspendLayout();
            topPanel.Controls.Clear();

            // Dock.Right: rechts-andocken → erstes Kind ganz rechts.
            // Reversed, damit die Katalog-Reihenfolge links->rechts bleibt wie gehabt.
            // Archiv-Button nur, wenn das Archiv aktiviert ist.
            foreach (var item in layout.Where(l => l.Visible).Reverse())
            {
                // The archive button is skipped only here. The saved layout still lists it, so it
                // reappears on the next rebuild once the archive is enabled.
                if (item.Id == "archivesearch" && !ThisAddIn.ArchiveEnabled) continue;
                // Ids without a widget in _buttonWidgets are skipped. Hidden buttons are simply
                // never added, so they stay out of the panel.
                if (_buttonWidgets.TryGetValue(item.Id, out var ctrl))
                    topPanel.Controls.Add(ctrl);
            }
            topPanel.ResumeLayout();
        }

        /// <summary>
        /// The dialog works on a copy of the layout. listBox holds the display names and check
        /// states, while idsInOrder holds the Ids at the same indexes. Every move, the reset and
        /// the final read depend on these two lists staying aligned.
        /// </summary>
        private void BtnLayoutCustomize_Click(object sender, EventArgs e)
        {
            var layout = LoadButtonLayout();
            using (var form = new System.Windows.Forms.Form())
            {
                form.Text = L("Buttons anordnen", "Customize Buttons");
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterParent;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                var lbl = new System.Windows.Forms.Label
                {
                    Text = L("Häkchen = sichtbar. Mit den Pfeilen rechts die Reihenfolge ändern.", "Checked = visible. Use the arrows on the right to change the order."),
                    Left = 12, Top = 12, Width = 300, Height = 34,
                    Font = new System.Drawing.Font("Segoe UI", 8f)
                };

                var listBox = new CheckedListBox
                {
                    Left = 12, Top = 50, Width = 300, Height = 320,
                    CheckOnClick = true,
                    Font = new System.Drawing.Font("Segoe UI", 9f)
                };
                var idsInOrder = new List<string>();
                foreach (var (id, vis) in layout)
                {
                    // Entries appear in the loaded order. Hidden ones are shown unchecked rather
                    // than left out, so they can be made visible again.
                    listBox.Items.Add(ButtonDisplayName(id), vis);
                    idsInOrder.Add(id);
                }

                var btnUp = new System.Windows.Forms.Button { Text = "▲", Left = 320, Top = 50, Width = 40, Height = 30, Font = new System.Drawing.Font("Segoe UI", 10f) };
                var btnDown = new System.Windows.Forms.Button { Text = "▼", Left = 320, Top = 84, Width = 40, Height = 30, Font = new System.Drawing.Font("Segoe UI", 10f) };

                btnUp.Click += (s, ev) =>
                {
                    // Moves the item up by removing it and reinserting it at i-1 in both lists.
                    // The checked state is captured before RemoveAt and restored with
                    // SetItemChecked, because Insert adds the item unchecked. Example: moving
                    // index 3 places the item at 2 and keeps it selected, so repeated clicks keep
                    // moving it.
                    int i = listBox.SelectedIndex;
                    // Nothing selected (-1) or already at the top (0) leaves the order unchanged.
                    if (i <= 0) return;
                    bool b = listBox.GetItemChecked(i);
                    string what = idsInOrder[i];
                    listBox.Items.RemoveAt(i); idsInOrder.RemoveAt(i);
                    listBox.Items.Insert(i - 1, ButtonDisplayName(what)); listBox.SetItemChecked(i - 1, b); idsInOrder.Insert(i - 1, what);
                    listBox.SelectedIndex = i - 1;
                };
                btnDown.Click += (s, ev) =>
                {
                    int i = listBox.SelectedIndex;
                    // Mirrors the up move. The last index, Count - 1, cannot move further down.
                    if (i < 0 || i >= listBox.Items.Count - 1) return;
                    bool b = listBox.GetItemChecked(i);
                    string what = idsInOrder[i];
                    listBox.Items.RemoveAt(i); idsInOrder.RemoveAt(i);
                    listBox.Items.Insert(i + 1, ButtonDisplayName(what)); listBox.SetItemChecked(i + 1, b); idsInOrder.Insert(i + 1, what);
                    listBox.SelectedIndex = i + 1;
                };

                var btnReset = new System.Windows.Forms.Button { Text = L("Zurücksetzen", "Reset"), Left = 12, Top = 382, Width = 140, Height = 28, Font = new System.Drawing.Font("Segoe UI", 8f) };
                StyleFlatButton(btnReset, System.Drawing.Color.FromArgb(235, 235, 235), System.Drawing.Color.FromArgb(30, 30, 30));
                btnReset.Click += (s, ev) =>
                {
                    // Reset only refills the dialog lists with the catalog order, all visible. The
                    // file is untouched until Save, so Cancel after Reset keeps the old layout.
                    listBox.Items.Clear(); idsInOrder.Clear();
                    foreach (var b in ButtonCatalog)
                    {
                        // Reset uses ButtonDisplayName(id) as the other rows do, so the list
                        // shows the same text in either UI language.
                        listBox.Items.Add(ButtonDisplayName(b.Id), true);
                        idsInOrder.Add(b.Id);
                    }
                };

                var btnOk = new System.Windows.Forms.Button { Text = L("Speichern", "Save"), Left = 118, Top = 424, Width = 100, Height = 30, DialogResult = DialogResult.OK, BackColor = System.Drawing.Color.FromArgb(0, 120, 212), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Font = new System.Drawing.Font("Segoe UI", 8f) };
                var btnCancel = new System.Windows.Forms.Button { Text = L("Abbrechen", "Cancel"), Left = 226, Top = 424, Width = 100, Height = 30, Font = new System.Drawing.Font("Segoe UI", 8f) };
                StyleFlatButton(btnCancel, System.Drawing.Color.FromArgb(235, 235, 235), System.Drawing.Color.FromArgb(30, 30, 30));

                form.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, listBox, btnUp, btnDown, btnReset, btnOk, btnCancel });
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;
                // Setting ClientSize after the controls are added fixes the inner area to fit the
                // absolute positions used above.
                form.ClientSize = new System.Drawing.Size(374, 470);

                var result = DialogAnzeigen(form);

                if (result == DialogResult.OK)
                {
                    // Pairs idsInOrder with the check states by index to build the list to save.
                    var final = new List<(string, bool)>();
                    for (int i = 0; i < listBox.Items.Count; i++)
                        final.Add((idsInOrder[i], listBox.GetItemChecked(i)));
                    bool gespeichert = SaveButtonLayout(final);
                    // The rebuild runs even when saving failed. Because it rereads the file, the
                    // panel then shows whatever layout the file still holds, or the defaults,
                    // rather than the dialog's choices.
                    RebuildTopPanel();
                    // The status line reports only the save result. Cancel leaves it unchanged.
                    lblStatus.Text = gespeichert ? L("Button-Layout gespeichert.", "Button layout saved.") : L("Button-Layout konnte nicht gespeichert werden.", "Button layout could not be saved.");
                }
            }
        }
    }
}
