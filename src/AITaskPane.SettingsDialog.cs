/*
 * Builds the task pane's modal dialogs: one for the closing and AI-note footer, one for general
 * settings, a forward prompt and a coaching-feedback viewer, plus the reply button handler. The
 * footer dialog lists Outlook accounts and store names as checkboxes. It keeps a working copy of
 * four texts per language that a language selector swaps in and out of shared text boxes, and it
 * writes everything through SaveFooterSettings only on Save. The settings dialog also applies font
 * size, UI language, license key and archive search only on Save, but its width presets take
 * effect at once when clicked. Both settings dialogs end by updating lblStatus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Opens the footer dialog; nothing is persisted unless it closes with OK, and Cancel
        /// discards every edit made in it, including text resets.
        /// </summary>
        void BtnFooterSettings_Click(object sender, EventArgs e)
        {
            using (Form dlg = DialogFenster(L("Abschlussgruß und Hinweis auf den KI-Assistenten", "Closing and note about the AI Assistant")))
            {
                var stapel = DialogStapel();
                // Changes only the top margin and keeps left, right and bottom, so rand(lblKonten,
                // 10) adds a 10 px gap above the label without disturbing its side spacing.
                Action<Control, int> rand = (c, px) => c.Margin = new Padding(c.Margin.Left, px, c.Margin.Right, c.Margin.Bottom);
                // Height is the single-line PreferredHeight times the requested row count, so
                // mehrzeilenFeld(3) gives a box about three text lines tall with a vertical
                // scrollbar for longer texts.
                Func<int, TextBox> mehrzeilenFeld = zeilen =>
                {
                    var t = new TextBox { Width = 560, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
                        Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0, 2, 0, 6) };
                    t.Height = t.PreferredHeight * zeilen;
                    return t;
                };
                stapel.Controls.Add(DialogText(L("Der Hinweis wird an Antworten, Weiterleitungen, neue Mails und Termine angehängt – aber nur für die hier angehakten Konten. Zusammenfassungen, Kürzungen und andere Arbeitsergebnisse für Sie selbst bleiben unberührt.",
                    "The note is appended to replies, forwards, new emails and appointments – but only for the accounts ticked here. Summaries, shortened texts and other results meant for you are left untouched."), false, 560));

                var lblKonten = DialogText(L("Konten:", "Accounts:"), true, 0);
                rand(lblKonten, 10);
                stapel.Controls.Add(lblKonten);
                var lst = new CheckedListBox { Width = 560, Font = new Font("Segoe UI", 9f), CheckOnClick = true,
                    IntegralHeight = false, Margin = new Padding(0, 2, 0, 4) };
                // The order of konten must match the order of items in lst, because on Save the
                // checked indices are mapped straight back into this list.
                var konten = new List<string>();
                // Skips blank ids and ids already present in any letter case, so an account and a
                // store with the same name show up only once.
                void kontoMerken(string id) { if (!string.IsNullOrWhiteSpace(id) && !konten.Exists(k => string.Equals(k, id, StringComparison.OrdinalIgnoreCase))) konten.Add(id); }
                // Each account is identified by its SMTP address, or by its display name when the
                // address is empty or throws; each property read has its own try, so one failing
                // account does not stop the loop, and the outer try covers a failing Accounts
                // collection.
                try { foreach (Outlook.Account konto in Globals.ThisAddIn.Application.Session.Accounts)
                    { string id = ""; try { id = konto.SmtpAddress ?? ""; } catch { }
                      if (string.IsNullOrWhiteSpace(id)) { try { id = konto.DisplayName ?? ""; } catch { } }
                      kontoMerken(id); } } catch { }
                // Store display names are added after the accounts, so extra mailboxes without
                // their own account can be ticked too; duplicates of account ids are dropped by
                // kontoMerken.
                try { foreach (Outlook.Store sp in Globals.ThisAddIn.Application.Session.Stores)
                    { try { kontoMerken(sp.DisplayName ?? ""); } catch { } } } catch { }
                // An item starts ticked when its id appears in the saved FooterAccounts, compared
                // without regard to case.
                foreach (string id in konten) lst.Items.Add(id, ThisAddIn.FooterAccounts.Any(a => string.Equals(a, id, StringComparison.OrdinalIgnoreCase)));
                // This placeholder is not added to konten, so even if it is ticked its index 0
                // fails the i < konten.Count check on Save and it is never stored.
                if (lst.Items.Count == 0) lst.Items.Add(L("(keine Konten gefunden)", "(no accounts found)"), false);
                // The list shows between three and five rows: one item gives 3 rows, eight items
                // give 5 rows, plus 6 px for the border.
                lst.Height = lst.ItemHeight * Math.Min(5, Math.Max(3, lst.Items.Count)) + 6;
                stapel.Controls.Add(lst);

                // Working copy of the texts, one array per language with slots 0 reply with input,
                // 1 without input, 2 appointment, 3 closing; ThisAddIn values are only overwritten
                // when Save is pressed.
                var texte = new Dictionary<string, string[]> {
                    ["de"] = new[] { ThisAddIn.FooterTextReply, ThisAddIn.FooterTextReplyNoInput, ThisAddIn.FooterTextAppointment, ThisAddIn.SignatureTextDe },
                    ["en"] = new[] { ThisAddIn.FooterTextReplyEn, ThisAddIn.FooterTextReplyNoInputEn, ThisAddIn.FooterTextAppointmentEn, ThisAddIn.SignatureTextEn } };
                // Names the language whose texts the four boxes currently show; the selector
                // handler relies on it to store edits under the right key.
                string curLang = "de";

                var kopf = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 10, 0, 2),
                    MaximumSize = new Size(580, 0) };
                kopf.Controls.Add(DialogText(L("Texte bearbeiten für:", "Edit texts for:"), true, 0));
                var cmbLang = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 8.5f),
                    Margin = new Padding(0, 3, 8, 3) };
                cmbLang.Items.AddRange(new object[] { L("Deutsche Mails", "German emails"), L("Englische Mails", "English emails") });
                // Set before the SelectedIndexChanged handler is attached further down, so this
                // initial selection does not trigger a save and reload.
                cmbLang.SelectedIndex = 0;
                kopf.Controls.Add(cmbLang);
                var lblHinw = DialogText(L("Wird automatisch nach der Mail gewählt.", "Chosen automatically per email."), false, 0);
                lblHinw.ForeColor = Color.FromArgb(110, 110, 110);
                kopf.Controls.Add(lblHinw);
                stapel.Controls.Add(kopf);

                stapel.Controls.Add(DialogText(L("Text für Antworten, Weiterleitungen und neue Mails MIT eigener Eingabe — {eingabe} wird ersetzt:",
                    "Text for replies, forwards and new emails WITH your own input — {eingabe} is replaced:"), true, 560));
                var txtReply = mehrzeilenFeld(3); stapel.Controls.Add(txtReply);
                stapel.Controls.Add(DialogText(L("Text für Mails OHNE eigene Eingabe:", "Text for emails generated without any input:"), true, 560));
                var txtNoInput = mehrzeilenFeld(3); stapel.Controls.Add(txtNoInput);
                stapel.Controls.Add(DialogText(L("Text für Termine:", "Text for appointments:"), true, 560));
                var txtAppt = mehrzeilenFeld(3); stapel.Controls.Add(txtAppt);
                var chkSig = new CheckBox { Text = L("Festen Abschlussgruß anhängen (Termine ausgenommen)",
                    "Append a fixed closing (not for appointments)"), AutoSize = true,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold), Checked = ThisAddIn.SignatureEnabled,
                    Margin = new Padding(0, 10, 0, 2) };
                stapel.Controls.Add(chkSig);
                stapel.Controls.Add(DialogText(L("Abschlussgruß (mehrzeilig erlaubt, z. B. „Liebe Grüße“ und Name):",
                    "Closing (multiple lines allowed, e.g. \"Best regards\" and your name):"), false, 560));
                var txtSig = mehrzeilenFeld(3); stapel.Controls.Add(txtSig);

                // Stored texts use bare \n line breaks; they are turned into Environment.NewLine
                // so a multiline TextBox shows them as real lines, e.g. "Hi\nBye" becomes two
                // lines.
                Action<string> ladeTexte = l =>
                {
                    txtReply.Text = texte[l][0].Replace("\n", Environment.NewLine);
                    txtNoInput.Text = texte[l][1].Replace("\n", Environment.NewLine);
                    txtAppt.Text = texte[l][2].Replace("\n", Environment.NewLine);
                    txtSig.Text = texte[l][3].Replace("\n", Environment.NewLine);
                };
                // Replaces the language's array with the trimmed box contents; inner line breaks
                // stay as the TextBox holds them, only leading and trailing whitespace is dropped.
                Action<string> sichereTexte = l =>
                {
                    texte[l] = new[] { txtReply.Text.Trim(), txtNoInput.Text.Trim(), txtAppt.Text.Trim(), txtSig.Text.Trim() };
                };
                ladeTexte(curLang);
                // The order matters: the old language is saved before curLang changes and the new
                // one is loaded after; saving after the switch would write the shown texts under
                // the wrong language.
                cmbLang.SelectedIndexChanged += (s, ev) => { sichereTexte(curLang); curLang = cmbLang.SelectedIndex == 1 ? "en" : "de"; ladeTexte(curLang); };

                var reset = DialogKnopf(L("Standardtexte", "Default texts"));
                // Reset only refills the four boxes with the defaults; texte is updated later by a
                // language switch or by Save, so Cancel still keeps the old texts.
                reset.Click += (s, ev) =>
                {
                    // The language is captured before the confirmation box opens, so the defaults
                    // match the language shown when the button was pressed.
                    string spr = curLang;
                    if (MeldungFrage(L("Alle vier Texte der gewählten Sprache auf die Vorgaben zurücksetzen?",
                        "Reset all four texts of the selected language to their defaults?"),
                        L("Standardtexte", "Default texts"), MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    if (spr == "en")
                    {
                        txtReply.Text = ThisAddIn.FooterDefaultsEn[0].Replace("\n", Environment.NewLine);
                        txtNoInput.Text = ThisAddIn.FooterDefaultsEn[1].Replace("\n", Environment.NewLine);
                        txtAppt.Text = ThisAddIn.FooterDefaultsEn[2].Replace("\n", Environment.NewLine);
                        txtSig.Text = ThisAddIn.SignatureDefaultEn.Replace("\n", Environment.NewLine);
                    }
                    else
                    {
                        txtReply.Text = ThisAddIn.FooterDefaultsDe[0].Replace("\n", Environment.NewLine);
                        txtNoInput.Text = ThisAddIn.FooterDefaultsDe[1].Replace("\n", Environment.NewLine);
                        txtAppt.Text = ThisAddIn.FooterDefaultsDe[2].Replace("\n", Environment.NewLine);
                        txtSig.Text = ThisAddIn.SignatureDefaultDe.Replace("\n", Environment.NewLine);
                    }
                };
                var ok = DialogKnopf(L("Speichern", "Save"), Color.FromArgb(0, 120, 212));
                ok.DialogResult = DialogResult.OK;
                var no = DialogKnopf(L("Abbrechen", "Cancel"));
                no.DialogResult = DialogResult.Cancel;
                stapel.Controls.Add(DialogKnopfzeile(no, ok, reset));
                dlg.Controls.Add(stapel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = no;
                // Everything below runs only for Save; the account list, texts and closing flag
                // are written together in one SaveFooterSettings call.
                if (DialogAnzeigen(dlg) == DialogResult.OK)
                {
                    var angehakte = new List<string>();
                    // CheckedIndices line up with konten because both were filled in the same
                    // order; the bound check drops the placeholder item.
                    foreach (int i in lst.CheckedIndices) if (i >= 0 && i < konten.Count) angehakte.Add(konten[i]);
                    // Saved accounts that do not appear in this session's list are kept as they
                    // are, so Save only changes accounts shown here: saved {a, old}, listed {a,
                    // b}, ticked b gives {b, old}.
                    var behalten = ThisAddIn.FooterAccounts.Where(a =>
                        !konten.Exists(k => string.Equals(k, a, StringComparison.OrdinalIgnoreCase))).ToList();
                    var alle = new List<string>(angehakte);
                    alle.AddRange(behalten);
                    // Stores the edits of the language currently on screen; without this the
                    // last-visible language would lose its changes.
                    sichereTexte(curLang);
                    if (chkSig.Checked)
                    {
                        // Warns only when exactly one language has an empty closing; with both
                        // filled or both empty nothing is shown, and the settings are saved in
                        // every case.
                        bool deutschLeer = string.IsNullOrWhiteSpace(texte["de"][3]);
                        bool enLeer = string.IsNullOrWhiteSpace(texte["en"][3]);
                        if (deutschLeer != enLeer) MeldungVorn(
                            L("Der Abschlussgruß ist nur für " + (deutschLeer ? "englische" : "deutsche") + " Mails hinterlegt. Bei "
                              + (deutschLeer ? "deutschen" : "englischen") + " Mails wird deshalb keiner angehängt.\n\nZum Ergänzen oben im Auswahlfeld die Sprache wechseln.",
                                "The closing is only defined for " + (deutschLeer ? "English" : "German") + " emails. No closing will be added to "
                              + (deutschLeer ? "German" : "English") + " emails.\n\nSwitch the language selector above to fill in the other one."),
                            L("Abschlussgruß unvollständig", "Closing incomplete"));
                    }
                    // Arguments go German reply, no-input and appointment texts first, then the
                    // English ones, then the closing flag and the German and English closings.
                    Globals.ThisAddIn.SaveFooterSettings(alle, texte["de"][0], texte["de"][1], texte["de"][2],
                        texte["en"][0], texte["en"][1], texte["en"][2], chkSig.Checked, texte["de"][3], texte["en"][3]);
                    // The count covers only accounts ticked here, not the kept ones from outside
                    // this list, so "disabled" can appear while kept accounts remain stored.
                    lblStatus.Text = angehakte.Count == 0
                        ? L("Hinweis für alle Konten dieses Profils deaktiviert.", "Note disabled for all accounts in this profile.")
                        : L("Hinweis aktiv für " + angehakte.Count + " Konto(en).", "Note active for " + angehakte.Count + " account(s).");
                }
            }
        }

        /// <summary>
        /// Opens the general settings dialog; apart from the width presets and the sub-dialogs it
        /// opens, all changes are applied only when it closes with OK.
        /// </summary>
        void BtnSettings_Click(object sender, EventArgs e)
        {
            using (Form dlg = DialogFenster(L("Einstellungen", "Settings")))
            {
                var panel = DialogStapel();
                Action<Control, int> rand = (c, px) => c.Margin = new Padding(c.Margin.Left, px, c.Margin.Right, c.Margin.Bottom);

                // With an enterprise key active the key field is never added to the dialog and
                // SaveApiKey is skipped on Save, so the stored key stays untouched.
                bool canEditKey = !ThisAddIn.EnterpriseKeyActive;
                var txtKey = new TextBox { Width = 400, Font = new Font("Consolas", 9f), Text = ThisAddIn.ClaudeApiKey, PasswordChar = '●' };
                if (canEditKey) { panel.Controls.Add(DialogText(L("Lizenzschlüssel:", "License Key:"), true, 0)); panel.Controls.Add(txtKey); panel.Controls.Add(DialogText(L("Zum Entfernen: Feld leeren und speichern.", "To remove the key, clear this field and save."), false, 400)); }

                if (!string.IsNullOrEmpty(_accountEmail))
                {
                    var lblEmail = DialogText(L("Registriert für: ", "Registered to: ") + _accountEmail, false, 400);
                    lblEmail.ForeColor = Color.Gray;
                    panel.Controls.Add(lblEmail);
                }

                // The "0" format shows the size without decimals, e.g. 10 as "10pt".
                var lblValue = DialogText(ThisAddIn.CurrentFontSize.ToString("0") + "pt", true, 0);
                var headerFlow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 12, 0, 0) };
                headerFlow.Controls.Add(DialogText(L("Schriftgröße:", "Font Size:"), true, 0)); headerFlow.Controls.Add(lblValue);
                panel.Controls.Add(headerFlow);

                // The slider spans 6 to 14 pt; the cast drops any fraction of the stored size, so
                // 9.5 starts the slider at 9.
                var trk = new TrackBar { Width = 400, Height = 45, Minimum = 6, Maximum = 14, Value = (int)ThisAddIn.CurrentFontSize, TickFrequency = 1, Margin = new Padding(0, 0, 0, 4) };
                // Only the label follows the slider live; the font itself changes through
                // ApplyFontSize after Save.
                trk.ValueChanged += (s, ev) => { lblValue.Text = trk.Value + "pt"; };
                panel.Controls.Add(trk);

                var headerLang = DialogText(L("Sprache / Plugin-Sprache:", "Language / Plugin Language:"), true, 0);
                rand(headerLang, 10); panel.Controls.Add(headerLang);
                var cmbLang = new ComboBox { Width = 400, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 9f) };
                cmbLang.Items.AddRange(new object[] { L("Automatisch (Systemsprache)", "Automatic (system language)"), "Deutsch", "English" });
                // Maps the stored preference to the list: "de" is item 1, "en" item 2, and any
                // other value, including "auto", item 0; the reverse mapping is done on Save.
                cmbLang.SelectedIndex = ThisAddIn.UiLanguagePref == "de" ? 1 : ThisAddIn.UiLanguagePref == "en" ? 2 : 0;
                panel.Controls.Add(cmbLang);

                var lblPluginWidth = DialogText(L("Plugin-Breite (Rand ziehen zum Feinjustieren):", "Plugin width (drag the edge to fine-tune):"), false, 400);
                lblPluginWidth.ForeColor = Color.Gray;
                rand(lblPluginWidth, 12); panel.Controls.Add(lblPluginWidth);
                // Three preset widths, 210, 260 and 320; a preset is highlighted only when the
                // current pane width equals it exactly, so a width set by dragging leaves none
                // highlighted.
                var widthPresets = new[] { (Label: L("Kompakt", "Compact"), Width: 210), (Label: L("Standard", "Standard"), Width: 260), (Label: L("Groß", "Large"), Width: 320) };
                var widthButtons = new List<Button>();
                var widthFlow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 4) };
                foreach (var p in widthPresets)
                {
                    var btnW = DialogKnopf(p.Label);
                    btnW.Margin = new Padding(0, 3, 6, 3);
                    if (ThisAddIn.CurrentTaskPaneWidth == p.Width) { btnW.BackColor = Color.FromArgb(0, 120, 212); btnW.ForeColor = Color.White; }
                    // Applies the width immediately, independent of Save or Cancel, then greys
                    // every preset button and highlights the clicked one; widthButtons is complete
                    // by the time any click can happen.
                    btnW.Click += (s, ev) => { Globals.ThisAddIn.ApplyTaskPaneWidthPreset(p.Width); foreach (var widthBtn in widthButtons) { widthBtn.BackColor = Color.FromArgb(235, 235, 235); widthBtn.ForeColor = Color.FromArgb(30, 30, 30); } btnW.BackColor = Color.FromArgb(0, 120, 212); btnW.ForeColor = Color.White; };
                    widthButtons.Add(btnW);
                    widthFlow.Controls.Add(btnW);
                }
                panel.Controls.Add(widthFlow);

                var btnInvKw = DialogKnopf(L("€  Rechnungen extrahieren – Einstellungen…", "€  Extract Invoices – Settings…"));
                btnInvKw.Margin = new Padding(0, 12, 0, 3);
                // Opens the invoice settings from inside this dialog; whatever that dialog saves
                // is kept even if this one is cancelled.
                btnInvKw.Click += BtnManageInvoiceKeywords_Click;
                panel.Controls.Add(btnInvKw);

                var btnFooterSettings = DialogKnopf(L("✎  Abschlussgruß und Hinweis auf den KI-Assistenten…", "✎  Closing and note about the AI Assistant…"));
                btnFooterSettings.Margin = new Padding(0, 0, 0, 3);
                // Opens the footer dialog described above as a nested modal dialog; its Save
                // persists on its own, regardless of this dialog's outcome.
                btnFooterSettings.Click += BtnFooterSettings_Click;
                panel.Controls.Add(btnFooterSettings);

                var chkArchive = new CheckBox { Text = L("Mailarchiv-Suche verwenden", "Use mail archive search"), AutoSize = true,
                    Font = new Font("Segoe UI", 9f), Checked = ThisAddIn.ArchiveEnabled, Margin = new Padding(0, 12, 0, 4) };
                panel.Controls.Add(chkArchive);
                var btnArchiveCreds = DialogKnopf(L("⊡  Mailarchiv – Zugangsdaten…", "⊡  Mail archive – credentials…"));
                btnArchiveCreds.Margin = new Padding(0, 0, 0, 3);
                btnArchiveCreds.Enabled = ThisAddIn.ArchiveEnabled;
                // The credentials button follows the checkbox live, so archive credentials can be
                // entered before the archive setting itself is saved.
                chkArchive.CheckedChanged += (s, ev) => btnArchiveCreds.Enabled = chkArchive.Checked;
                btnArchiveCreds.Click += (s, ev) => EnsureArchiveLogin(true);
                panel.Controls.Add(btnArchiveCreds);

                // When _availableUpdateBuild holds a value, the label names both the installed
                // build and the newer one.
                var lblInstalledVersion = DialogText(string.IsNullOrEmpty(_availableUpdateBuild)
                    ? L("Installierte Version: " + BuildVersion, "Installed version: " + BuildVersion)
                    : L("Installierte Version: " + BuildVersion + " – neu verfügbar: " + _availableUpdateBuild,
                        "Installed version: " + BuildVersion + " – update available: " + _availableUpdateBuild), false, 400);
                lblInstalledVersion.ForeColor = Color.Gray;
                rand(lblInstalledVersion, 12); panel.Controls.Add(lblInstalledVersion);
                var linkDownload = new LinkLabel { Text = L("Aktuelle Version herunterladen…", "Download the latest version…"), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0, 0, 0, 4) };
                linkDownload.LinkClicked += (s, ev) => OpenUpdateDownloadPage();
                panel.Controls.Add(linkDownload);

                var ok = DialogKnopf(L("Speichern", "Save"), Color.FromArgb(0, 120, 212)); ok.DialogResult = DialogResult.OK;
                var no = DialogKnopf(L("Abbrechen", "Cancel")); no.DialogResult = DialogResult.Cancel;
                panel.Controls.Add(DialogKnopfzeile(no, ok));
                dlg.Controls.Add(panel); dlg.AcceptButton = ok; dlg.CancelButton = no;
                if (DialogAnzeigen(dlg) == DialogResult.OK)
                {
                    // The key is trimmed before saving; an empty field stores an empty key, which
                    // is how the hint above tells the user to remove it.
                    if (canEditKey) ThisAddIn.SaveApiKey(txtKey.Text.Trim());
                    Globals.ThisAddIn.ApplyFontSize(trk.Value);
                    // Reverses the mapping used when the list was filled: item 1 becomes "de",
                    // item 2 "en", item 0 "auto".
                    string newLang = cmbLang.SelectedIndex == 1 ? "de" : cmbLang.SelectedIndex == 2 ? "en" : "auto";
                    Globals.ThisAddIn.SetUiLanguagePref(newLang);
                    // Archive changes are acted on only when the value differs from the stored
                    // one; switching it off also forgets the credentials, and the top panel is
                    // rebuilt in both directions.
                    if (chkArchive.Checked != ThisAddIn.ArchiveEnabled)
                    {
                        Globals.ThisAddIn.SetArchiveEnabled(chkArchive.Checked);
                        if (!chkArchive.Checked) ForgetArchiveCredentials();
                        RebuildTopPanel();
                    }
                    // Checks the key after saving, so clearing the field leads to the prompt to
                    // enter a license key instead of the saved message.
                    lblStatus.Text = string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey)
                        ? L("⚠ Bitte Lizenzschlüssel eingeben!", "⚠ Please enter a license key!")
                        : L("Einstellungen gespeichert.", "Settings saved.");
                    // Refreshes the usage display after every Save, so a changed key or language
                    // shows up in it.
                    RefreshUsageDisplayAsync();
                }
            }
        }

        /// <summary>
        /// Stops when no key passes CheckApiKey or no mail is selected; ResetMode runs before the
        /// reply is generated so the pane leaves any earlier mode first.
        /// </summary>
        async void BtnReply_Click(object sender, EventArgs e) { if (!CheckApiKey()) return; Outlook.MailItem mail = GetCurrentMail(); if (mail == null) return; ResetMode(); await AntwortSchreibenAsync(mail, null, null, null, null, null, false); }

        (string name, string hinweis) ShowNamePromptDialog()
        {
            // Both values stay null unless the dialog closes with OK; on OK they are trimmed and
            // may be empty strings, so callers can tell cancel from an empty name.
            string name = null, hinweis = null;
            using (var dlg = new Form())
            {
                // A fixed-size dialog with absolutely placed controls; changing the width or
                // heights means moving the buttons and text boxes by hand.
                dlg.Text = L("Mail weiterleiten", "Forward Email"); dlg.Width = 480; dlg.Height = 340;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog; dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.BackColor = Color.White;
                var lbl = new Label { Text = L("An wen (Name) möchtest du weiterleiten?", "Who (name) would you like to forward this to?"), Left = 12, Top = 14, Width = 418, Height = 20, Font = new Font("Segoe UI", 9f) };
                var txt = new TextBox { Left = 12, Top = 38, Width = 418, Font = new Font("Segoe UI", 10f), TabIndex = 0 };
                var lblHint = new Label { Text = L("Stichworte / Inhalte für die Weiterleitung (optional):", "Keywords / content for the forward (optional):"), Left = 12, Top = 72, Width = 418, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                var txtHint = new TextBox { Left = 12, Top = 96, Width = 418, Height = 120, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9f), TabIndex = 1 };
                var btn = new Button { Text = L("Weiter", "Continue"), Left = 238, Top = 230, Width = 110, Height = 32, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 130, 150), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9f) };
                var btnCancel = new Button { Text = L("Abbrechen", "Cancel"), Left = 356, Top = 230, Width = 90, Height = 32, Font = new Font("Segoe UI", 9f) };
                StyleFlatButton(btnCancel, Color.FromArgb(235, 235, 235), Color.FromArgb(30, 30, 30));
                dlg.Controls.AddRange(new Control[] { lbl, txt, lblHint, txtHint, btn, btnCancel });
                dlg.AcceptButton = btn; dlg.CancelButton = btnCancel;
                // AcceptButton is the Continue button, but Enter inside the multiline hint box
                // inserts a line break because AcceptsReturn is set.
                if (DialogAnzeigen(dlg) == DialogResult.OK) { name = txt.Text.Trim(); hinweis = txtHint.Text.Trim(); }
            }
            return (name, hinweis);
        }

        /// <summary>
        /// Shows the feedback text read-only in a fixed-size dialog; the result of DialogAnzeigen
        /// is ignored because the dialog only offers Close.
        /// </summary>
        void ShowCoachingDialog(string feedback)
        {
            using (var dlg = new Form())
            {
                dlg.Text = L("Coaching-Feedback (Entwurf bleibt unverändert)", "Coaching Feedback (Draft Stays Unchanged)");
                dlg.Width = 480; dlg.Height = 380;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;
                var txt = new TextBox { Left = 12, Top = 12, Width = 440, Height = 290, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 9f), BackColor = Color.FromArgb(250, 250, 245), Text = feedback };
                var btn = new Button { Text = L("Schließen", "Close"), Left = 372, Top = 312, Width = 80, Height = 30, DialogResult = DialogResult.OK };
                StyleFlatButton(btn, Color.FromArgb(0, 120, 212), Color.White);
                dlg.Controls.Add(txt); dlg.Controls.Add(btn);
                dlg.AcceptButton = btn;
                DialogAnzeigen(dlg);
            }
        }
    }
}
