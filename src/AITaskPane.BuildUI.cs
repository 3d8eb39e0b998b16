/*
 * Builds the task pane's controls in code: a title bar with the settings and layout buttons, a
 * hidden update banner, usage and subject lines, a button area, a status line, and a result box
 * that takes the remaining height. Knopf makes each action button and Zeile each combo-and-button
 * row. Both register their widget in _buttonWidgets under a string id, so that dictionary must
 * exist before BuildUI runs. Neither adds the widget to topPanel, so what the button area shows is
 * left to RebuildTopPanel, which is called last.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Baut den Taskbereich auf: Kopf, Hinweise, Knopfbereich (Reihenfolge per RebuildTopPanel), Status und Ergebnis.
        private void BuildUI()
        {
            // Layout is suspended while the many docked controls are created and added, so docking
            // is worked out once at ResumeLayout rather than after each addition.
            SuspendLayout();
            BackColor = Color.White;

            lblTitle = new Label { Text = L("KI-Assistent", "AI Assistant"), Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 6, 0, 0), ForeColor = Color.FromArgb(0, 90, 160) };
            btnSettings = new Button { Text = "⚙", Width = 28, Height = 20, Dock = DockStyle.Right };
            btnLayoutCustomize = new Button { Text = "☰", Width = 28, Height = 20, Dock = DockStyle.Right };
            StyleFlatButton(btnSettings, Color.White, Color.FromArgb(60, 60, 60));
            StyleFlatButton(btnLayoutCustomize, Color.White, Color.FromArgb(60, 60, 60));
            btnSettings.Click += BtnSettings_Click;
            btnLayoutCustomize.Click += BtnLayoutCustomize_Click;
            // Both buttons dock right inside the title label, and WinForms docks the later-added
            // child first, so the layout button sits at the far right with the settings button to
            // its left.
            lblTitle.Controls.Add(btnSettings);
            lblTitle.Controls.Add(btnLayoutCustomize);

            lblUpdateBanner = new Label { Dock = DockStyle.Top, Height = 24, Visible = false, Cursor = Cursors.Hand, BackColor = Color.FromArgb(255, 200, 80), TextAlign = ContentAlignment.MiddleLeft };
            lblUpdateBanner.Click += (s, e) => OpenUpdateDownloadPage();
            lblUsage = new Label { Dock = DockStyle.Top, Height = 18, ForeColor = Color.FromArgb(100, 100, 100), Padding = new Padding(8, 0, 0, 0) };
            lblSubject = new Label { Dock = DockStyle.Top, Height = 20, AutoEllipsis = true, Padding = new Padding(8, 0, 0, 0) };
            topPanel = new Panel { Dock = DockStyle.Top, Height = 600, AutoScroll = true, Padding = new Padding(6, 0, 6, 0) };
            lblStatus = new Label { Dock = DockStyle.Top, Height = 34, Padding = new Padding(8, 2, 4, 0) };
            lblResult = new Label { Text = L("Ergebnis:", "Result:"), Dock = DockStyle.Top, Height = 18, Padding = new Padding(8, 0, 0, 0) };
            txtResult = new RichTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };

            btnReply = Knopf("reply", BtnReply_Click);
            btnQuickReply = Knopf("quickreply", btnQuickReply_Click);
            btnNewMail = Knopf("newmail", btnMailComposer_Click);
            btnCreateAppointment = Knopf("appointment", btnInvite_Click);
            btnForward = Knopf("forward", btnForward_Click);
            btnPriority = Knopf("priority", btnWichtigkeit_Click);
            btnCoaching = Knopf("coaching", btnCoaching_Click);
            btnRefineSelection = Knopf("improve", (s, e) => ImproveSelectionAsync());
            btnShorten = Knopf("shorten", btnShorten_Click);
            btnSummarize = Knopf("summarize", btnSummarize_Click);
            btnThreadSummarize = Knopf("threadsummarize", btnThread_Click);
            btnReadAttachment = Knopf("attachment", btnAttachmentRead_Click);
            btnActionPoints = Knopf("actionitems", btnActionItems_Click);
            btnSearchAnalyze = Knopf("searchanalyze", async (s, e) => await SearchMailsCalendarAsync());
            btnExtractInvoices = Knopf("extractinvoices", btnInvoices_Click);
            btnArchiveSearch = Knopf("archivesearch", BtnArchiveSearch_Click);

            cmbTone = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 0, Top = 2, Width = 110 };
            // Tone labels follow the UI language: "en" gives ToneLabelsEn and anything else gives
            // ToneLabelsDe. The first tone is preselected.
            cmbTone.Items.AddRange(ThisAddIn.UiLanguage == "en" ? ToneLabelsEn : ToneLabelsDe);
            cmbTone.SelectedIndex = 0;
            btnTone = new Button { Text = L("Ton anpassen", "Adjust tone") };
            // The whole row panel, not just the button, is registered under "tonerow", so
            // _buttonWidgets holds rows alongside single buttons.
            _buttonWidgets["tonerow"] = Zeile(cmbTone, btnTone, btnTone_Click);

            cmbLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 0, Top = 2, Width = 110 };
            cmbLanguage.Items.AddRange(new object[] { L("Deutsch", "German"), L("Englisch", "English"), L("Französisch", "French"), L("Italienisch", "Italian"), L("Spanisch", "Spanish") });
            // Preselects the other language as the target: an "en" UI gets index 0 (German), any
            // other gets index 1 (English), following the item order above.
            cmbLanguage.SelectedIndex = ThisAddIn.UiLanguage == "en" ? 0 : 1;
            btnTranslate = new Button { Text = L("Übersetzen", "Translate") };
            _buttonWidgets["translaterow"] = Zeile(cmbLanguage, btnTranslate, BtnTranslate_Click);

            // Angedockt oben: das zuletzt hinzugefügte Element steht ganz oben.
            Controls.Add(txtResult);
            // txtResult was added first, so its Fill is applied after all the top-docked controls
            // and it gets the space left below lblResult. From top to bottom the pane reads:
            // title, update banner, usage, subject, button area, status, result label, result box.
            Controls.AddRange(new Control[] { lblResult, lblStatus, topPanel, lblSubject, lblUsage, lblUpdateBanner, lblTitle });
            RebuildTopPanel();
            ResumeLayout();
        }

        /// <summary>
        /// Creates one flat action button and wires its click handler. It registers the button
        /// under id, replacing any earlier entry with that id, and puts it into no container.
        /// </summary>
        private Button Knopf(string id, EventHandler klick)
        {
            var b = new Button { Text = ButtonDisplayName(id), Dock = DockStyle.Top, Height = 30 };
            StyleFlatButton(b, Color.FromArgb(240, 244, 250), Color.FromArgb(30, 30, 30));
            SetupDisabledLabelPainting(b);
            b.Click += klick;
            _buttonWidgets[id] = b;
            return b;
        }

        // Auswahlfeld links, Knopf rechts daneben in einer eigenen Zeile.
        private Panel Zeile(ComboBox auswahl, Button knopf, EventHandler klick)
        {
            var zeile = new Panel { Dock = DockStyle.Top, Height = 34 };
            // 114 is the combo's width of 110 plus a 4-pixel gap. The width of 120 only lasts
            // until the first Resize.
            knopf.SetBounds(114, 0, 120, 30);
            StyleFlatButton(knopf, Color.FromArgb(240, 244, 250), Color.FromArgb(30, 30, 30));
            SetupDisabledLabelPainting(knopf);
            knopf.Click += klick;
            zeile.Controls.Add(auswahl);
            zeile.Controls.Add(knopf);
            // Stretches the button over the rest of the row, with a minimum of 40: a 300-wide row
            // gives 300 − 114 = 186, while a 120-wide row gives 6, which is raised to 40.
            zeile.Resize += (s, e) => knopf.Width = Math.Max(40, zeile.ClientSize.Width - 114);
            return zeile;
        }
    }
}
