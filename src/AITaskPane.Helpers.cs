/*
 * Helper members of the task pane that its actions share. They scale dialogs and the pane by the
 * configured font size relative to an 8 pt base, custom-paint buttons, and build a language rule
 * for prompts. They also update the subject and update-banner labels on the UI thread, turn mail
 * HTML into trimmed plain text, send a non-streaming model request, and write results into a
 * mail's Word editor with links and bolded phrases. The invoice keywords and the export path are
 * kept as small files under the roaming application-data folder, with built-in defaults whenever a
 * file is missing or unusable. Outlook and Word COM references taken here are released through
 * ReleaseCom, mostly in finally blocks.
 */
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Builds a single-column container that stacks its children top to bottom without
        /// wrapping, sizes itself to its content and fills its parent.
        /// </summary>
        internal static FlowLayoutPanel DialogStapel()
        {
            return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill };
        }

        internal static DialogResult DialogAnzeigen(Form form)
        {
            // Scaling runs before TextPasstMachen, so the fitting step works on the already
            // enlarged layout and fonts; the dialog is then shown modally.
            FensterAnpassen(form);
            TextPasstMachen(form);
            return form.ShowDialog();
        }

        internal static void FensterAnpassen(Form form)
        {
            // The factor is relative to an 8 pt base and is clamped to 0.8–3. For example, 12 pt
            // gives 1.5, 30 pt gives 3.75 and is cut to 3, and 5 pt gives 0.625 and is raised to
            // 0.8.
            float faktor = ThisAddIn.CurrentFontSize / 8f;
            faktor = Math.Max(0.8f, Math.Min(3f, faktor));
            ArchivSpur(string.Format("Fensteranpassung \"{0}\": Schrift {1}, Faktor {2:0.00}", form.Text, ThisAddIn.CurrentFontSize, faktor));
            // A factor within 2% of 1 (for example 8.1 pt → 1.0125) leaves the form untouched,
            // though the log line above is still written.
            if (Math.Abs(faktor - 1f) < 0.02f)
                return;

            // Switching automatic scaling off means only the manual factor below resizes the form.
            form.AutoScaleMode = AutoScaleMode.None;
            // Scale moves and resizes child controls but not their fonts, hence the separate font
            // pass below. It resizes the form itself as well.
            form.Scale(new SizeF(faktor, faktor));
            SchriftenSkalieren(form, faktor);
        }

        /// <summary>
        /// Recursively replaces each descendant's font with one of the same family and style, sized
        /// by the factor. The root's own font is left as it is, and a font that can't be created is
        /// silently kept.
        /// </summary>
        internal static void SchriftenSkalieren(Control wurzel, float faktor)
        {
            foreach (Control child in wurzel.Controls)
            {
                // Nested controls come first: one that inherits its font still reads the unscaled
                // font of this child, which is scaled only afterwards.
                if (child.HasChildren)
                    SchriftenSkalieren(child, faktor);

                try
                {
                    // The factor multiplies the current size, so a second call compounds it: 9 pt
                    // scaled by 1.5 twice ends at 20.25 pt.
                    child.Font = new Font(child.Font.FontFamily, child.Font.Size * faktor, child.Font.Style);
                }
                catch { }
            }
        }

        // Custom painting: hover/pressed shading and an optional leading symbol drawn larger than the caption.
        private static void SetupDisabledLabelPainting(Button b)
        {
            // The pressed flag lives in the closure and is shared by this button's mouse handlers
            // and its paint handler. Each of these handlers only updates the flag and forces a
            // repaint.
            bool gedrueckt = false;
            b.MouseEnter += (s, ev) => ((Control)s).Invalidate();
            b.MouseLeave += (s, ev) => { gedrueckt = false; ((Control)s).Invalidate(); };
            b.MouseDown += (s, ev) => { gedrueckt = true; ((Control)s).Invalidate(); };
            b.MouseUp += (s, ev) => { gedrueckt = false; ((Control)s).Invalidate(); };
            b.EnabledChanged += (s, ev) => ((Control)s).Invalidate();
            // The paint handler fills the whole client area over the standard rendering and then
            // draws the text itself, so shading and text come only from this code.
            b.Paint += (s, ev) =>
            {
                var btn = (Button)s;
                var rect = btn.ClientRectangle;
                if (rect.Width <= 0 || rect.Height <= 0)
                    return;

                bool hover = false;
                try
                {
                    // Hover is worked out from the cursor position at paint time rather than
                    // tracked by events. A disabled button never shades, and any failure leaves
                    // hover false.
                    hover = btn.Enabled && rect.Contains(btn.PointToClient(Cursor.Position));
                }
                catch { }

                var fill = btn.BackColor;
                // The darker pressed shade shows only while the cursor is still over the button; a
                // press dragged outside paints the plain back colour.
                if (gedrueckt && hover)
                    fill = ControlPaint.Dark(btn.BackColor, 0.05f);
                else if (hover)
                    fill = ControlPaint.Light(btn.BackColor, 0.12f);

                using (var brush = new SolidBrush(fill))
                    ev.Graphics.FillRectangle(brush, rect);

                string text = btn.Text ?? "";
                if (text.Length == 0)
                    return;

                string symbol = "";
                string caption = text;
                // A leading symbol is split off at the first double space, or else at the first
                // single space, and only when that prefix is 1–2 UTF-16 characters long, which
                // leaves room for a surrogate-pair emoji. "⚙  Einstellungen" gives symbol "⚙" and
                // caption "Einstellungen". "Reply all" splits at 5, so it has no symbol, and a
                // leading space (split 0) is never treated as a symbol.
                int split = text.IndexOf("  ", StringComparison.Ordinal);
                if (split < 0)
                    split = text.IndexOf(' ');
                if (split > 0 && split <= 2)
                {
                    symbol = text.Substring(0, split);
                    caption = text.Substring(split).TrimStart();
                }

                const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
                if (symbol.Length == 0)
                {
                    TextRenderer.DrawText(ev.Graphics, caption, btn.Font, rect, btn.ForeColor, flags | TextFormatFlags.HorizontalCenter);
                    return;
                }

                // The symbol's target edge is 40% of the button height, clamped to 10–18 px: a
                // height of 30 gives 12, while a height of 60 gives 24, which is cut to 18.
                int edge = Math.Max(10, Math.Min(18, (int)(rect.Height * 0.4)));
                using (var symbolFont = SymbolSchriftFuer(symbol, btn.Font, edge))
                {
                    var unbounded = new Size(int.MaxValue, int.MaxValue);
                    var symbolSize = TextRenderer.MeasureText(ev.Graphics, symbol, symbolFont, unbounded, flags);
                    var captionSize = TextRenderer.MeasureText(ev.Graphics, caption, btn.Font, unbounded, flags);
                    const int spacing = 6;
                    int totalWidth = symbolSize.Width + spacing + captionSize.Width;
                    // Symbol, spacing and caption are centred as one group with at least 2 px of
                    // left margin. When the group is wider than the button it starts at 2 px, and
                    // the caption's rectangle, ending 2 px before the right edge, makes it end
                    // with an ellipsis.
                    int x = rect.Left + Math.Max(2, (rect.Width - totalWidth) / 2);
                    TextRenderer.DrawText(ev.Graphics, symbol, symbolFont, new Rectangle(x, rect.Top, symbolSize.Width, rect.Height), btn.ForeColor, flags);
                    int captionX = x + symbolSize.Width + spacing;
                    TextRenderer.DrawText(ev.Graphics, caption, btn.Font, new Rectangle(captionX, rect.Top, Math.Max(0, rect.Right - captionX - 2), rect.Height), btn.ForeColor, flags);
                }
            };
        }

        /// <summary>
        /// Picks a pixel font size at which the symbol's outline measures about zielKante pixels in
        /// its larger dimension. The glyph is traced at 64 units with GraphicsPath and scaled
        /// proportionally: bounds 48 wide at an edge of 12 give 64 × 12 / 48 = 16 px. If measuring
        /// fails or the outline is empty, the fallback is 1.4 × edge. Results are clamped to 6–40
        /// px and cached in _symbolGrade by symbol, family and edge, with style not part of the
        /// key. The caller owns and disposes the returned font.
        /// </summary>
        private static Font SymbolSchriftFuer(string symbol, Font grundschrift, int zielKante)
        {
            string key = symbol + "|" + grundschrift.FontFamily.Name + "|" + zielKante.ToString();
            float size;
            if (!_symbolGrade.TryGetValue(key, out size))
            {
                size = zielKante * 1.4f;
                try
                {
                    using (var path = new GraphicsPath())
                    {
                        path.AddString(symbol, grundschrift.FontFamily, (int)grundschrift.Style, 64f, new PointF(0f, 0f), StringFormat.GenericTypographic);
                        var bounds = path.GetBounds();
                        float extent = Math.Max(bounds.Width, bounds.Height);
                        if (extent > 1f)
                            size = 64f * (zielKante / extent);
                    }
                }
                catch { }

                size = Math.Max(6f, Math.Min(40f, size));
                _symbolGrade[key] = size;
            }
            return new Font(grundschrift.FontFamily, size, grundschrift.Style, GraphicsUnit.Pixel);
        }

        private void StyleFlatButton(Button b, Color backColor, Color foreColor, Color? borderColor = null)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = backColor;
            b.ForeColor = foreColor;
            // The border colour is captured here, so the rectangle painted below keeps it even if
            // FlatAppearance is changed later. Each call adds another Paint handler to the button.
            var border = borderColor ?? Color.FromArgb(150, 150, 150);
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            b.Paint += (s, ev) =>
            {
                var btn = (Button)s;
                using (var pen = new Pen(border, 1f))
                    ev.Graphics.DrawRectangle(pen, 0, 0, btn.Width - 1, btn.Height - 1);
            };
        }

        /// <summary>
        /// DetectLanguageHint runs only when a subject or body is passed. The hints "Englisch" and
        /// "Deutsch" yield a fixed rule for that language, and any other result, or no arguments,
        /// yields a rule asking the model to mirror the mail's language.
        /// </summary>
        private string LangInstruction(string subject = null, string body = null)
        {
            string hint = subject != null || body != null ? DetectLanguageHint(subject, body) : null;
            if (hint == "Englisch")
                return "WICHTIG - SPRACHE: Diese Mail ist NICHT auf Deutsch verfasst, sondern auf Englisch. Antworte AUSSCHLIESSLICH auf Englisch, nicht auf Deutsch. Diese Sprachregel hat Vorrang vor allen anderen Anweisungen.";
            if (hint == "Deutsch")
                return "WICHTIG - SPRACHE: Diese Mail ist auf Deutsch verfasst. Antworte AUSSCHLIESSLICH auf Deutsch. Diese Sprachregel hat Vorrang vor allen anderen Anweisungen.";
            return "WICHTIG - SPRACHE: Erkenne die Sprache der Original-Mail automatisch und antworte AUSSCHLIESSLICH in genau dieser Sprache. Ist die Mail z.B. auf Englisch verfasst, antworte NUR auf Englisch (nicht auf Deutsch). Ist sie auf Deutsch verfasst, antworte auf Deutsch. Diese Sprachregel hat Vorrang vor allen anderen Anweisungen.";
        }

        public void UpdateSubjectLabel(string subject)
        {
            // Calls from another thread are re-run on the label's UI thread through a blocking
            // Invoke.
            if (lblSubject.InvokeRequired)
            {
                lblSubject.Invoke(new MethodInvoker(() => UpdateSubjectLabel(subject)));
                return;
            }
            // Long subjects are cut to 47 characters plus "...", so the label never exceeds 50
            // characters: a 60-character subject shows its first 47 characters followed by the
            // dots.
            lblSubject.Text = subject.Length > 50 ? subject.Substring(0, 47) + "..." : subject;
        }

        public void ShowUpdateAvailable(string newBuild)
        {
            if (lblUpdateBanner.InvokeRequired)
            {
                lblUpdateBanner.Invoke(new MethodInvoker(() => ShowUpdateAvailable(newBuild)));
                return;
            }
            // Records the offered build so that a later click on the banner can refer to it.
            _availableUpdateBuild = newBuild;
            lblUpdateBanner.Text = L("⟳ Neue Version " + newBuild + " verfügbar – Klicken zum Installieren", "⟳ New version " + newBuild + " available – Click to install");
            lblUpdateBanner.Visible = true;
        }

        public void ShowUpdateRecommended()
        {
            if (lblUpdateBanner.InvokeRequired)
            {
                lblUpdateBanner.Invoke(new MethodInvoker(ShowUpdateRecommended));
                return;
            }
            // Clears any previously recorded build, so this banner state names no specific
            // version.
            _availableUpdateBuild = "";
            lblUpdateBanner.Text = L("⟳ Ihre Version ist älter als 1 Monat – Klicken für aktuelle Version", "⟳ Your version is older than 1 month – Click for the latest version");
            lblUpdateBanner.Visible = true;
        }

        private void OpenUpdateDownloadPage()
        {
            try
            {
                // Opens the download page in the default browser through the shell. A failure is
                // ignored and leaves no message.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://api.vendor.example/download/plugin", UseShellExecute = true });
            }
            catch { }
        }

        public void ApplyFontSize(float fontSize)
        {
            // Sizes are relative to an 8 pt base, and secondary labels use one point less, with a
            // minimum of 6. At 10 pt the scale is 1.25, action buttons become 37 px high and the
            // title 13 pt bold in a 42 px row.
            float scale = fontSize / 8f;
            float smallSize = Math.Max(6f, fontSize - 1f);

            lblTitle.Font = new Font("Segoe UI", fontSize + 3f, FontStyle.Bold);
            lblTitle.Height = (int)(34f * scale);
            btnSettings.Height = (int)(20f * scale);
            btnSettings.Invalidate();
            lblUsage.Font = new Font("Segoe UI", smallSize);
            lblSubject.Font = new Font("Segoe UI", smallSize, FontStyle.Italic);
            lblSubject.Height = (int)(20f * scale);
            lblStatus.Font = new Font("Segoe UI", smallSize);
            lblStatus.Height = (int)(34f * scale);

            var actionButtons = new[] { btnReply, btnQuickReply, btnNewMail, btnCreateAppointment, btnForward, btnPriority, btnShorten, btnCoaching, btnRefineSelection, btnSummarize, btnThreadSummarize, btnReadAttachment, btnActionPoints, btnSearchAnalyze, btnExtractInvoices, btnArchiveSearch };
            foreach (var button in actionButtons)
            {
                button.Font = new Font("Segoe UI", fontSize);
                button.Height = (int)(30f * scale);
            }

            cmbTone.Font = new Font("Segoe UI", smallSize);
            cmbTone.Height = (int)(30f * scale);
            btnTone.Font = new Font("Segoe UI", fontSize);
            btnTone.Height = (int)(30f * scale);
            cmbLanguage.Font = new Font("Segoe UI", smallSize);
            cmbLanguage.Height = (int)(30f * scale);
            btnTranslate.Font = new Font("Segoe UI", fontSize);
            btnTranslate.Height = (int)(30f * scale);

            // The tone and translate buttons take their row's width minus 114 px, with a minimum
            // of 40 px, and only once they have a parent to measure.
            if (btnTone.Parent != null)
                btnTone.Width = Math.Max(40, btnTone.Parent.ClientSize.Width - 114);
            if (btnTranslate.Parent != null)
                btnTranslate.Width = Math.Max(40, btnTranslate.Parent.ClientSize.Width - 114);

            lblResult.Font = new Font("Segoe UI", smallSize, FontStyle.Bold);
            lblResult.Height = (int)(18f * scale);
            txtResult.Font = new Font("Segoe UI", fontSize);
            // The result box height is clamped to 55–120 px: 8 pt gives 72, while 14 pt gives 126,
            // which is cut to 120.
            txtResult.Height = Math.Max(55, Math.Min(120, (int)(72f * scale)));
            // This requires both combo boxes to be placed in their row panels already, because
            // their parents are dereferenced without a check.
            cmbTone.Parent.Height = (int)(34f * scale);
            cmbLanguage.Parent.Height = (int)(34f * scale);
            topPanel.Height = (int)(600f * scale);
        }

        private MailItem GetCurrentMail()
        {
            // When nothing is selected, the status asks the user to pick a mail and null is
            // returned, so callers must stop there.
            MailItem mail = Globals.ThisAddIn.GetSelectedMail();
            if (mail == null)
            {
                lblStatus.Text = L("Bitte eine Mail auswählen.", "Please select an email.");
                return null;
            }

            string entryId = "";
            try
            {
                // If the EntryID can't be read, it stays empty and is remembered as such.
                entryId = mail.EntryID;
            }
            catch { }

            if (entryId != _lastSelectedMailEntryId)
                _lastSelectedMailEntryId = entryId;

            UpdateSubjectLabel(mail.Subject ?? "");
            return mail;
        }

        private string ToHtmlText(string text)
        {
            // "&" is escaped first so that the entities produced next are not escaped twice, and
            // "\r\n" is replaced before "\n" so a Windows line break becomes a single <br>. For
            // example, "a<b\r\nc" becomes "a&lt;b<br>c"; quotes are left as they are.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        private string CleanResult(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            // Removes every whole line that starts with Betreff:, Subject:, Re: or AW:, not just
            // the first one. For example, "Betreff: Angebot\nHallo" becomes "Hallo". Runs of three
            // or more line breaks are then reduced to one blank line.
            text = Regex.Replace(text, "^(Betreff|Subject|Re|AW)\\s*:.*\\n?", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            text = Regex.Replace(text, "\\n{3,}", "\n\n");
            return text.Trim();
        }

        private string HtmlToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html))
                return "";

            const RegexOptions blockOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            // Head, style and script blocks are dropped whole, including their content, before any
            // other tag handling. The matching is non-greedy and single-line, so each block ends
            // at its first closing tag.
            string text = Regex.Replace(html, "<head[^>]*>.*?</head>", " ", blockOptions);
            text = Regex.Replace(text, "<style[^>]*>.*?</style>", " ", blockOptions);
            text = Regex.Replace(text, "<script[^>]*>.*?</script>", " ", blockOptions);
            // Hidden elements (preheaders, tracking blocks) are dropped.
            text = Regex.Replace(text, "<(div|span|td|p)[^>]*style\\s*=\\s*[\"'][^\"']*(display\\s*:\\s*none|visibility\\s*:\\s*hidden|max-height\\s*:\\s*0)[^\"']*[\"'][^>]*>.*?</\\1>", " ", blockOptions);
            // Upper- and lower-case tag names are listed separately because this pattern has no
            // IgnoreCase option. Each line-breaking tag becomes a newline, while every other tag
            // turns into a space on the next line.
            text = Regex.Replace(text, "<(br|BR|p|P|tr|TR|div|DIV)[^>]*>", "\n");
            text = Regex.Replace(text, "<[^>]+>", " ");
            // Only a fixed set of entities is decoded; "&amp;" is replaced before "&lt;" and
            // "&gt;", so an escaped "&amp;lt;" turns into "<".
            text = text.Replace("&nbsp;", " ")
                       .Replace("&amp;", "&")
                       .Replace("&lt;", "<")
                       .Replace("&gt;", ">")
                       .Replace("&euro;", "€")
                       .Replace("&#8364;", "€")
                       .Replace("&auml;", "ä")
                       .Replace("&ouml;", "ö")
                       .Replace("&uuml;", "ü")
                       .Replace("&szlig;", "ß");
            // Collapses the runs of spaces and tabs that tag removal leaves behind while keeping
            // newlines, then reduces blank-line runs to a single blank line.
            text = Regex.Replace(text, "[ \\t]{2,}", " ");
            text = Regex.Replace(text, "\\n{3,}", "\n\n");
            return text.Trim();
        }

        // Mailtext für Prompts: HTML als Klartext, sonst der Text, gekürzt.
        private string CleanMailBody(MailItem mail)
        {
            string html = mail.HTMLBody ?? "";
            // The HTML body is preferred and the plain body is the fallback; either way the text
            // is cut by TrimBody to 10000 characters.
            return TrimBody(string.IsNullOrEmpty(html) ? (mail.Body ?? "") : HtmlToPlainText(html));
        }

        // Anfrage ohne Streaming; liefert den Antworttext oder null (Fehler steht dann in lblStatus).
        private async System.Threading.Tasks.Task<string> CallClaudeAsync(string prompt)
        {
            try
            {
                // Sends a single user message with a 4096-token limit, using the model name from
                // ThisAddIn.ClaudeModel.
                var req = CreateClaudeRequest(JsonConvert.SerializeObject(new { model = ThisAddIn.ClaudeModel, max_tokens = 4096, messages = new[] { new { role = "user", content = prompt } } }));
                var resp = await _http.SendAsync(req);
                string body = await resp.Content.ReadAsStringAsync();
                // On a non-success status the API error text goes to the status label and null is
                // returned, without parsing the body.
                if (!resp.IsSuccessStatusCode) { lblStatus.Text = BuildApiErrorMessage(resp, body); return null; }
                // The usage display refresh is started but not awaited, so the answer text is
                // returned without waiting for it.
                RefreshUsageDisplayAsync();
                return ExtractClaudeText(Newtonsoft.Json.Linq.JObject.Parse(body));
            }
            catch (System.Exception ex) { lblStatus.Text = L("Fehler: ", "Error: ") + (ex.InnerException?.Message ?? ex.Message); return null; }
        }

        // Adressen im eingesetzten Text als Links setzen.
        private static void LinkifyDocument(Word.Document wordDoc, string text)
        {
            // URLs run until whitespace, "<", ">" or a double quote. Each search starts again from
            // the whole document, so the first occurrence of that URL text is the one that gets
            // the hyperlink.
            foreach (Match m in Regex.Matches(text ?? "", @"https?://[^\s<>""]+"))
            {
                Word.Range bereich = wordDoc.Content;
                bereich.Find.Text = m.Value;
                if (bereich.Find.Execute()) wordDoc.Hyperlinks.Add(bereich, m.Value);
            }
        }

        private bool CheckApiKey()
        {
            if (!string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey))
                return true;

            lblStatus.Text = L("⚠ Bitte zuerst Lizenzschlüssel über ⚙ Einstellungen eingeben!", "⚠ Please enter a license key via ⚙ Settings first!");
            BtnSettings_Click(null, null);
            return !string.IsNullOrEmpty(ThisAddIn.ClaudeApiKey);
        }

        /// <summary>
        /// Toggles only the action buttons; the tone and language combo boxes keep their state.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            btnReply.Enabled = enabled;
            btnQuickReply.Enabled = enabled;
            btnTone.Enabled = enabled;
            btnShorten.Enabled = enabled;
            btnSummarize.Enabled = enabled;
            btnThreadSummarize.Enabled = enabled;
            btnReadAttachment.Enabled = enabled;
            btnNewMail.Enabled = enabled;
            btnActionPoints.Enabled = enabled;
            btnSearchAnalyze.Enabled = enabled;
            btnTranslate.Enabled = enabled;
            btnExtractInvoices.Enabled = enabled;
            btnCreateAppointment.Enabled = enabled;
            btnArchiveSearch.Enabled = enabled;
            btnForward.Enabled = enabled;
            btnPriority.Enabled = enabled;
            btnCoaching.Enabled = enabled;
            btnRefineSelection.Enabled = enabled;

            if (enabled)
            {
                // Enabling stops the dot animation, and the dots last shown stay in the status
                // text until it is overwritten.
                _busyTimer?.Stop();
                return;
            }

            // UI animations: cycling dots behind the status text while busy.
            _busyDotCount = 0;
            // The timer and its Tick handler are created once and reused, so repeated busy phases
            // don't add handlers.
            if (_busyTimer == null)
            {
                _busyTimer = new Timer { Interval = 400 };
                _busyTimer.Tick += (s, ev) =>
                {
                    // Trailing dots are stripped before new ones are appended, so the status
                    // cycles through 1, 2, 3 and 0 dots every 400 ms. Dots that belong to the
                    // status message itself are removed as well.
                    string baseText = lblStatus.Text.TrimEnd('.');
                    _busyDotCount = (_busyDotCount + 1) % 4;
                    lblStatus.Text = baseText + new string('.', _busyDotCount);
                };
            }
            _busyTimer.Start();
        }

        /// <summary>
        /// Leaves translation and new-mail mode and clears the data they kept, along with the last
        /// user input, the result box and the status line.
        /// </summary>
        private void ResetMode()
        {
            _translationMode = false;
            _translatedHtml = "";
            _originalMailForTranslation = null;
            _newMailMode = false;
            _newMailSubject = "";
            _lastUserInput = "";
            txtResult.Text = "";
            lblStatus.Text = "";
        }

        private string TrimBody(string body, int maxChars = 10000)
        {
            if (string.IsNullOrEmpty(body))
                return "";
            if (body.Length <= maxChars)
                return body;
            // A 12000-character body keeps its first 10000 characters plus a "[...]" marker on a
            // new line; a body of exactly 10000 characters is returned unchanged.
            return body.Substring(0, maxChars) + "\n[...]";
        }

        internal static void ReleaseCom(object o)
        {
            try
            {
                // Releases one runtime reference, only for COM objects; null and managed objects
                // are skipped and errors are swallowed.
                if (o != null && Marshal.IsComObject(o))
                    Marshal.ReleaseComObject(o);
            }
            catch { }
        }

        private void InsertTextViaWordEditor(MailItem mail, string text)
        {
            object inspectorRef = null;
            object documentRef = null;
            object rangeRef = null;
            try
            {
                Inspector inspector = mail.GetInspector;
                inspectorRef = inspector;
                // The inspector is activated before its WordEditor is read, because the Word
                // document comes from the open mail window.
                inspector.Activate();

                var wordDoc = inspector.WordEditor as Word.Document;
                documentRef = wordDoc;
                if (wordDoc == null)
                    return;

                object start = 0;
                object end = 0;
                // An empty range at position 0 makes the text go to the very start of the body,
                // ahead of any existing content such as a quoted original.
                Word.Range range = wordDoc.Range(ref start, ref end);
                rangeRef = range;
                // "\r" is Word's paragraph mark, so the inserted text ends its own paragraph
                // before the old content.
                range.Text = text + "\r";
                LinkifyDocument(wordDoc, text);

                if (_footerBoldPhrases.Count > 0)
                {
                    foreach (string phrase in _footerBoldPhrases)
                        BoldPhraseInRange(wordDoc, phrase, text.Length + 10);
                    _footerBoldPhrases.Clear();
                }
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }
            finally
            {
                // References are released in reverse order of acquisition, range first and
                // inspector last.
                ReleaseCom(rangeRef);
                ReleaseCom(documentRef);
                ReleaseCom(inspectorRef);
            }
        }

        // Bolds the last occurrence of the phrase within the first 'limit' characters.
        private void BoldPhraseInRange(Word.Document wordDoc, string phrase, int limit)
        {
            try
            {
                Word.Range content = wordDoc.Content;
                // The limit is capped at the document end, and the content range is released as
                // soon as its end has been read.
                int searchEnd = Math.Min(limit, content.End);
                ReleaseCom(content);
                if (searchEnd <= 0)
                    return;

                Word.Range lastHit = null;
                int position = 0;
                // Find.Execute narrows searchRange to the hit, and its end becomes the next start,
                // so only the last hit survives, with earlier hits released. For a phrase at 5 and
                // at 40 under a limit of 60, the third search fails and the hit at 40 is bolded.
                while (position < searchEnd)
                {
                    object from = position;
                    object to = searchEnd;
                    Word.Range searchRange = wordDoc.Range(ref from, ref to);
                    searchRange.Find.ClearFormatting();
                    searchRange.Find.MatchWildcards = false;
                    searchRange.Find.Forward = true;
                    searchRange.Find.MatchCase = true;
                    searchRange.Find.Text = phrase;
                    if (!searchRange.Find.Execute())
                    {
                        ReleaseCom(searchRange);
                        break;
                    }
                    if (lastHit != null)
                        ReleaseCom(lastHit);
                    lastHit = searchRange;
                    position = searchRange.End;
                }

                if (lastHit != null)
                {
                    lastHit.Bold = 1;
                    ReleaseCom(lastHit);
                }
            }
            catch { }
        }

        private void InsertPriorityIntoHtmlBody(MailItem mail, string level, string fullText)
        {
            try
            {
                string heading = L("Priorität", "Priority") + ": " + level;
                string rest = fullText;
                int lineBreak = fullText.IndexOf('\n');
                if (lineBreak >= 0)
                {
                    // An answer whose first line already starts with "Priorität" or "Priority" has
                    // that line used as the heading and the remaining lines as the text.
                    // "Priorität: Hoch\nBitte heute antworten" gives heading "Priorität: Hoch" and
                    // text "Bitte heute antworten".
                    string trimmed = fullText.TrimStart();
                    if (trimmed.StartsWith("Priorität", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("Priority", StringComparison.OrdinalIgnoreCase))
                    {
                        heading = fullText.Substring(0, lineBreak).TrimEnd('\r');
                        rest = fullText.Substring(lineBreak + 1).TrimStart('\r', '\n');
                    }
                }

                string levelLower = level.ToLowerInvariant();
                // "hoch" or "high" in any case gives red, "niedrig" or "low" gives grey, and any
                // other level gives black.
                string color = levelLower == "hoch" || levelLower == "high" ? "#C00000"
                    : levelLower == "niedrig" || levelLower == "low" ? "#808080"
                    : "#000000";

                // Heading and text are HTML-encoded before being placed in the block, so model
                // output can't inject markup.
                string headingHtml = System.Net.WebUtility.HtmlEncode(heading);
                string restHtml = System.Net.WebUtility.HtmlEncode(rest).Replace("\r\n", "<br>").Replace("\n", "<br>");
                string block = "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\"><b style=\"color:" + color + "\">" + headingHtml + "</b><br>" + restHtml + "<br><br></div>";

                string html = mail.HTMLBody ?? "";
                int bodyTag = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                int insertAt = -1;
                if (bodyTag >= 0)
                {
                    int tagEnd = html.IndexOf('>', bodyTag);
                    if (tagEnd >= 0)
                        insertAt = tagEnd + 1;
                }
                // The block goes right after the opening body tag; when no complete body tag is
                // found, it is put in front of the whole HTML.
                mail.HTMLBody = insertAt >= 0 ? html.Substring(0, insertAt) + block + html.Substring(insertAt) : block + html;
            }
            catch (Exception ex) { ZeigeFehlerKurz(ex); }
        }

        private string ButtonDisplayName(string id)
        {
            // Looks the id up in ButtonCatalog and returns the localized name; an unknown id is
            // returned unchanged.
            foreach (var entry in ButtonCatalog)
            {
                if (entry.Id == id)
                    return L(entry.Name, entry.NameEn);
            }
            return id;
        }

        private static string InvoiceKeywordsPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookAIAssistant", "invoice_keywords.json"); }
        }

        private List<(string Word, bool Enabled)> LoadInvoiceKeywords()
        {
            try
            {
                // A missing, unreadable or invalid file, or an empty saved list, yields the
                // built-in defaults, all enabled.
                if (File.Exists(InvoiceKeywordsPath))
                {
                    var items = JsonConvert.DeserializeObject<List<InvoiceKeywordItem>>(File.ReadAllText(InvoiceKeywordsPath));
                    if (items != null && items.Count > 0)
                        return items.Select(item => (item.Word, item.Enabled)).ToList();
                }
            }
            catch { }
            return DefaultInvoiceKeywords.Select(word => (word, true)).ToList();
        }

        private void SaveInvoiceKeywords(List<(string, bool)> keywords)
        {
            try
            {
                // The folder is created first. A failure is reported to the user with its message,
                // and the file is left as it was.
                Directory.CreateDirectory(Path.GetDirectoryName(InvoiceKeywordsPath));
                var items = keywords.Select(k => new InvoiceKeywordItem { Word = k.Item1, Enabled = k.Item2 }).ToList();
                File.WriteAllText(InvoiceKeywordsPath, JsonConvert.SerializeObject(items, Formatting.Indented));
            }
            catch (Exception ex) { MeldungVorn(L("Die Suchbegriffe konnten nicht gespeichert werden: ", "The keywords could not be saved: ") + ex.Message); }
        }

        private static string InvoiceExportPathFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookAIAssistant", "invoice_export_path.txt"); }
        }

        private static string DefaultInvoiceExportPath
        {
            // The default export folder is a fixed subfolder of the user's documents folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Rechnungen extrahiert aus Outlook"); }
        }

        private string LoadInvoiceExportPath()
        {
            try
            {
                if (File.Exists(InvoiceExportPathFile))
                {
                    // A file that is missing or holds only whitespace gives the default path. A
                    // stored path is returned without checking that the folder exists.
                    string path = File.ReadAllText(InvoiceExportPathFile).Trim();
                    if (!string.IsNullOrEmpty(path))
                        return path;
                }
            }
            catch { }
            return DefaultInvoiceExportPath;
        }

        private void SaveInvoiceExportPath(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(InvoiceExportPathFile));
                // A null path is stored as empty text, which LoadInvoiceExportPath treats as the
                // default, and write errors are ignored without a message.
                File.WriteAllText(InvoiceExportPathFile, path ?? "");
            }
            catch { }
        }
    }
}
