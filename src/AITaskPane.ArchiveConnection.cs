/*
 * Streams a Claude reply into the task pane and keeps the local state of the mail archive: the
 * sign-in, the window layout and preview placement, and a step trace. CallClaudeStreamingJson
 * sends the request, reads the reply line by line as server-sent events, and pushes text snapshots
 * to txtResult through Invoke. It turns the buttons back on in its finally block. For the archive,
 * EnsureArchiveLogin tries the in-memory fields _archiveUser and _archivePassword first, then the
 * encrypted file, then a dialog; those fields are the login state the other members share. Most
 * file helpers here swallow their failures and fall back to defaults, and the files sit under the
 * roaming AppData folder OutlookAIAssistant.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Office.Tools;
using UglyToad.PdfPig;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        /// <summary>
        /// Returns true once a reply has been streamed and shown, and false after an HTTP error
        /// status or any exception; in both failure cases the error text is left in txtResult.
        /// </summary>
        private async Task<bool> CallClaudeStreamingJson(string requestJson, int promptCharLength = 0)
        {
            // The buttons stay disabled while the reply streams; the finally block enables them
            // again on every path, including the early return on an error status.
            SetButtonsEnabled(false);
            txtResult.Text = "";
            // A status text already set by the caller is kept; the default text only appears when
            // the label is empty.
            if (string.IsNullOrEmpty(lblStatus.Text))
                lblStatus.Text = L("Claude schreibt...", "Claude is writing...");

            StringBuilder sb = new StringBuilder();

            try
            {
                var request = CreateClaudeRequest(requestJson);
                // ResponseHeadersRead completes as soon as the headers arrive, so the body below
                // can be read as a stream while the server is still sending it.
                var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    string errMsg;
                    try
                    {
                        // A JSON error body with a detail field shows only that text. A body that
                        // is not JSON, or has no detail, is shown exactly as received.
                        errMsg = JObject.Parse(body)["detail"]?.ToString() ?? body;
                    }
                    catch
                    {
                        errMsg = body;
                    }
                    this.Invoke(new Action(() =>
                    {
                        lblStatus.Text = $"API Fehler {(int)response.StatusCode}";
                        txtResult.Text = errMsg;
                    }));
                    return false;
                }
                // The routing label is taken from the response and reused in the final status, so
                // it is read once before the stream is consumed.
                string routingLabel = GetRoutingLabel(response);
                if (!string.IsNullOrEmpty(routingLabel))
                {
                    this.Invoke(new Action(() =>
                    {
                        lblStatus.Text = L("Claude fragt", "Asking Claude via") + " " + routingLabel + "...";
                    }));
                }

                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    int tokenCount = 0;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        // Only SSE data lines carry a payload; event lines and blank separators
                        // are skipped. Substring(6) removes the six-character "data: " prefix.
                        if (!line.StartsWith("data: ")) continue;
                        string jsonData = line.Substring(6).Trim();
                        if (jsonData == "[DONE]") break;

                        try
                        {
                            // Example: the payload
                            // {"type":"content_block_delta","delta":{"type":"text_delta","text":"Hi"}}
                            // appends "Hi". Other event types change nothing except message_stop,
                            // which ends the loop.
                            var evt = JObject.Parse(jsonData);
                            if (evt["type"]?.ToString() == "content_block_delta"
                                && evt["delta"]?["type"]?.ToString() == "text_delta")
                            {
                                sb.Append(evt["delta"]?["text"]?.ToString() ?? "");
                                // The counter counts text deltas, not model tokens. With 12
                                // deltas, the box is refreshed after the 5th and the 10th, and the
                                // last two appear only with the final update below.
                                tokenCount++;
                                // Nur alle 5 Tokens aktualisieren (flüssiger)
                                if (tokenCount % 5 == 0)
                                {
                                    // The snapshot is taken here because the StringBuilder keeps
                                    // growing on this thread; the update shows it as it is now.
                                    string current = sb.ToString();
                                    // Invoke waits for the UI, so this update is done before the
                                    // final one below and can never overwrite the complete text;
                                    // the order of updates matters here.
                                    this.Invoke(new Action(() =>
                                    {
                                        txtResult.Text = current;
                                        // Moving the caret to the end and scrolling keeps the
                                        // newest text in view while the reply grows.
                                        txtResult.SelectionStart = txtResult.Text.Length;
                                        txtResult.ScrollToCaret();
                                    }));
                                }
                            }
                            else if (evt["type"]?.ToString() == "message_stop")
                                break;
                        }
                        catch { }
                    }
                }

                // The final text is built from the whole buffer and passed through CleanResult, so
                // it replaces the raw snapshots shown during streaming.
                string final = CleanResult(sb.ToString());
                this.Invoke(new Action(() =>
                {
                    txtResult.Text = final;
                    lblStatus.Text = string.IsNullOrEmpty(routingLabel) ? L("Fertig.", "Done.") : L("Fertig", "Done") + " - " + routingLabel;
                }));

                // The usage display is refreshed only after a successful reply, following an 800
                // ms pause; the error paths return without a refresh.
                await Task.Delay(800);
                RefreshUsageDisplayAsync();
                return true;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred for the short status, for example the
                // cause wrapped by a request exception, while the full exception text with its
                // stack goes to the result box.
                string msg = ex.InnerException?.Message ?? ex.Message;
                this.Invoke(new Action(() =>
                {
                    lblStatus.Text = L("Fehler: ", "Error: ") + msg;
                    txtResult.Text = ex.ToString();
                }));
                return false;
            }
            finally
            {
                // Finally also runs after the return statements above, so the buttons come back
                // after success, an error status and an exception alike.
                this.Invoke(new Action(() => SetButtonsEnabled(true)));
            }
        }

        /// <summary>
        /// Releases the designer container created in InitializeComponent, then lets the base
        /// control release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the container is created here, so that components is not null when Dispose checks
        /// it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        // ==== MAILARCHIV ====

        private static string ArchiveCredPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OutlookAIAssistant", "archive_login.bin");

        // Ablaufspur des Archivs, eine Zeile je Schritt.
        private static string ArchivSpurPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OutlookAIAssistant", "archiv_ablauf.log");

        // Führt eine Archivarbeit aus; ein Fehler wird protokolliert und gemeldet, nicht weitergereicht.
        private async Task SicherAusfuehren(string was, Func<Task> arbeit)
        {
            try
            {
                await arbeit();
            }
            catch (Exception ex)
            {
                // The trace entry is written before the message box, so the log keeps the error
                // even if showing the message fails.
                ArchivSpur("FEHLER bei '" + was + "': " + ex.GetType().Name + " - " + ex.Message);
                try
                {
                    // A failure while showing the message is swallowed as well, so no exception
                    // from the archive work ever reaches the caller.
                    MeldungVorn(L("Bei '", "During '") + was + L("' ist ein Fehler aufgetreten:", "' an error occurred:")
                        + Environment.NewLine + ex.Message, L("Mailarchiv", "Mail archive"));
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs the action on the UI thread and waits for it. If the control is already disposed or
        /// has no handle yet, Invoke throws one of the two caught exceptions and the action is
        /// silently dropped.
        /// </summary>
        private void AufBedienfaden(Action tun)
        {
            try
            {
                if (InvokeRequired)
                    Invoke(tun);
                else
                    tun();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Same as AufBedienfaden but returns the action's value. When the control is gone, the
        /// caller gets default(T): null for reference types, 0 for numbers, false for bool.
        /// </summary>
        private T VomBedienfaden<T>(Func<T> lesen)
        {
            try
            {
                if (InvokeRequired)
                    return (T)Invoke(lesen);
                return lesen();
            }
            catch (ObjectDisposedException)
            {
                return default(T);
            }
            catch (InvalidOperationException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Static, so it can be called from any thread or class. A line looks like "09:41:07.250
        /// [T1/UI]  step", made of the time with milliseconds, the managed thread id and the step
        /// text.
        /// </summary>
        internal static void ArchivSpur(string schritt)
        {
            try
            {
                // Application.MessageLoop is true only on a thread that runs a message loop, which
                // tells UI-thread entries from worker-thread entries.
                string faden = "T" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()
                    + (System.Windows.Forms.Application.MessageLoop ? "/UI" : "/ohne Schleife");
                // Any write failure is swallowed so that tracing can never break the step being
                // traced.
                File.AppendAllText(ArchivSpurPath,
                    DateTime.Now.ToString("HH:mm:ss.fff") + "  [" + faden + "]  " + schritt + Environment.NewLine);
            }
            catch { }
        }

        // Fenstergröße, Spaltenbreiten und Vorschaumaß des Archivfensters.
        private static string ArchiveLayoutPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OutlookAIAssistant", "archive_fenster.json");

        private static JObject ArchivLayoutLesen()
        {
            try
            {
                // A missing or unreadable file gives an empty object. Indexing a missing key on a
                // JObject returns null, so callers can fall back to their defaults without extra
                // checks.
                if (File.Exists(ArchiveLayoutPath))
                    return JObject.Parse(File.ReadAllText(ArchiveLayoutPath));
            }
            catch { }
            return new JObject();
        }

        /// <summary>
        /// Returns the chosen count only if it is a positive integer; an empty selection, text or
        /// zero falls back to ARCHIV_TREFFER_HOECHSTZAHL.
        /// </summary>
        private static int AnzahlAusAuswahl(ComboBox feld)
        {
            int anzahl;
            // A selection such as "-3" parses but fails the > 0 test, so it also yields
            // ARCHIV_TREFFER_HOECHSTZAHL.
            if (int.TryParse((feld.SelectedItem ?? "").ToString(), out anzahl) && anzahl > 0)
                return anzahl;
            return ARCHIV_TREFFER_HOECHSTZAHL;
        }

        /// <summary>
        /// Saves the window size, whether it is maximized, the preview size and one width per list
        /// column, with the widths in column order.
        /// </summary>
        private static void ArchivLayoutSchreiben(Form form, ListView liste, int vorschauMass)
        {
            try
            {
                var spalten = new JArray();
                foreach (ColumnHeader spalte in liste.Columns)
                    spalten.Add(spalte.Width);

                // RestoreBounds is used when the window is maximized or minimized. Example: a 900
                // by 600 window maximized to full screen is stored as 900 and 600 with maximiert
                // true, so it reopens at its normal size.
                bool normal = form.WindowState == FormWindowState.Normal;
                var layout = new JObject
                {
                    ["breite"] = normal ? form.Width : form.RestoreBounds.Width,
                    ["hoehe"] = normal ? form.Height : form.RestoreBounds.Height,
                    ["maximiert"] = form.WindowState == FormWindowState.Maximized,
                    ["vorschau"] = vorschauMass,
                    ["spalten"] = spalten
                };
                // The folder may not exist on the first save; CreateDirectory does nothing if it
                // is already there.
                Directory.CreateDirectory(Path.GetDirectoryName(ArchiveLayoutPath));
                File.WriteAllText(ArchiveLayoutPath, layout.ToString());
            }
            catch { }
        }

        private static string ArchivePreviewPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OutlookAIAssistant", "archive_view.txt");

        // Vorschau rechts neben der Liste statt darunter.
        private static bool VorschauRechts
        {
            get
            {
                try
                {
                    // Only the exact text "rechts", after trimming, means right. A missing file,
                    // "unten" or any other content places the preview below the list.
                    return File.Exists(ArchivePreviewPath) && File.ReadAllText(ArchivePreviewPath).Trim() == "rechts";
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ArchivePreviewPath));
                    File.WriteAllText(ArchivePreviewPath, value ? "rechts" : "unten");
                }
                catch { }
            }
        }

        private static string ArchiveUrl(string endpunkt)
        {
            // Example: if ClaudeUrl ends in /api/claude/proxy, the endpoint "search" gives the
            // same host with /api/archive/search. If that segment is absent, Replace returns the
            // URL unchanged.
            return ThisAddIn.ClaudeUrl.Replace("/api/claude/proxy", "/api/archive/" + endpunkt);
        }

        // Zugangsdaten werden nur für den angemeldeten Windows-Benutzer verschlüsselt abgelegt.
        private void SaveArchiveCredentials(string user, string password)
        {
            try
            {
                // User name and password are joined by a newline into one UTF-8 blob. With
                // CurrentUser scope, DPAPI can decrypt it only under the same Windows user
                // account.
                byte[] daten = ProtectedData.Protect(Encoding.UTF8.GetBytes(user + "\n" + password),
                    null, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(ArchiveCredPath));
                File.WriteAllBytes(ArchiveCredPath, daten);
            }
            catch { }
        }

        private bool LoadArchiveCredentials()
        {
            try
            {
                if (!File.Exists(ArchiveCredPath))
                    return false;
                byte[] daten = ProtectedData.Unprotect(File.ReadAllBytes(ArchiveCredPath),
                    null, DataProtectionScope.CurrentUser);
                // Example: "user1\npw" splits into user1 and pw. A blob without a newline gives
                // one part and returns false, leaving the fields untouched.
                string[] teile = Encoding.UTF8.GetString(daten).Split('\n');
                if (teile.Length < 2)
                    return false;
                _archiveUser = teile[0];
                _archivePassword = teile[1];
                // The fields are set even when one of them is empty, but only a complete pair
                // counts as a stored login.
                return !string.IsNullOrEmpty(_archiveUser) && !string.IsNullOrEmpty(_archivePassword);
            }
            catch
            {
                // When decryption fails, for example under another Windows account or on a damaged
                // file, the file is deleted, so the next load stops at the File.Exists check and
                // the dialog is shown instead.
                try { File.Delete(ArchiveCredPath); } catch { }
                return false;
            }
        }

        private void ForgetArchiveCredentials()
        {
            // Clearing both the memory and the file means the next EnsureArchiveLogin call has to
            // ask through the dialog.
            _archiveUser = "";
            _archivePassword = "";
            try
            {
                if (File.Exists(ArchiveCredPath))
                    File.Delete(ArchiveCredPath);
            }
            catch { }
        }

        // Vorschlag für den Benutzernamen: der Teil des Kontos vor dem '@'.
        private string GuessArchiveUser()
        {
            try
            {
                // The account of the current action wins, then the current account, then an empty
                // string.
                string konto = _currentActionAccount ?? GetCurrentAccount() ?? "";
                int at = konto.IndexOf('@');
                // Example: "user@domain" gives "user". An account without '@', or with '@' as its
                // first character, is returned whole.
                return at > 0 ? konto.Substring(0, at) : konto;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true when a login is available. With erzwingen set, the dialog is shown even if
        /// credentials are stored.
        /// </summary>
        private bool EnsureArchiveLogin(bool erzwingen = false)
        {
            if (!erzwingen && !string.IsNullOrEmpty(_archiveUser) && !string.IsNullOrEmpty(_archivePassword))
                return true;
            // The load also runs when forced, so the stored values reach the fields and prefill
            // the dialog's text boxes.
            if (LoadArchiveCredentials() && !erzwingen)
                return true;

            using (var dlg = new Form())
            {
                dlg.Text = L("Anmeldung am Mailarchiv", "Mail Archive Login");
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.AutoSize = true;
                dlg.AutoSizeMode = AutoSizeMode.GrowAndShrink;

                var layout = new TableLayoutPanel
                {
                    ColumnCount = 2,
                    RowCount = 6,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(12, 10, 12, 10)
                };

                var lblHinweis = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(400, 0),
                    Font = new Font("Segoe UI", 8f),
                    ForeColor = Color.FromArgb(90, 90, 90),
                    Margin = new Padding(0, 0, 0, 8),
                    Text = L("Melden Sie sich mit Ihren eigenen Archiv-Zugangsdaten an. Sie sehen nur die Ordner, für die Sie berechtigt sind.",
                             "Sign in with your own archive credentials. You will only see the folders you are entitled to.")
                };
                // The grid holds the hint in row 0, user in row 1, password in row 2, the remember
                // box in row 3, the recommendation in row 4 and the buttons in row 5; the first
                // and last rows span both columns.
                layout.Controls.Add(lblHinweis, 0, 0);
                layout.SetColumnSpan(lblHinweis, 2);

                var lblUser = new Label
                {
                    Text = L("Benutzername:", "User name:"),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(0, 6, 8, 4)
                };
                var txtUser = new TextBox
                {
                    Width = 260,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(0, 3, 0, 3),
                    Text = string.IsNullOrEmpty(_archiveUser) ? GuessArchiveUser() : _archiveUser
                };
                layout.Controls.Add(lblUser, 0, 1);
                layout.Controls.Add(txtUser, 1, 1);

                var lblPassword = new Label
                {
                    Text = L("Kennwort:", "Password:"),
                    AutoSize = true,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(0, 6, 8, 4)
                };
                var txtPassword = new TextBox
                {
                    Width = 260,
                    Font = new Font("Segoe UI", 9f),
                    UseSystemPasswordChar = true,
                    Margin = new Padding(0, 3, 0, 3),
                    Text = _archivePassword ?? ""
                };
                layout.Controls.Add(lblPassword, 0, 2);
                layout.Controls.Add(txtPassword, 1, 2);

                var chkMerken = new CheckBox
                {
                    AutoSize = true,
                    Font = new Font("Segoe UI", 8f),
                    Text = L("Zugangsdaten merken", "Remember credentials"),
                    Checked = true,
                    Margin = new Padding(0, 4, 0, 0)
                };
                layout.Controls.Add(chkMerken, 1, 3);

                var lblEmpfehlung = new Label
                {
                    AutoSize = true,
                    MaximumSize = new Size(300, 0),
                    Font = new Font("Segoe UI", 7.5f),
                    ForeColor = Color.FromArgb(120, 120, 120),
                    Margin = new Padding(0, 2, 0, 8),
                    Text = L("Empfohlen: ein App-Kennwort des Archivs, kein Anmeldekennwort.",
                             "Recommended: an archive app password, not your login password.")
                };
                layout.Controls.Add(lblEmpfehlung, 1, 4);

                var buttons = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.RightToLeft,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Dock = DockStyle.Bottom,
                    Padding = new Padding(12, 0, 12, 10)
                };
                var btnCancel = new Button
                {
                    Text = L("Abbrechen", "Cancel"),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(100, 30),
                    DialogResult = DialogResult.Cancel,
                    Font = new Font("Segoe UI", 9f)
                };
                StyleFlatButton(btnCancel, Color.FromArgb(235, 235, 235), Color.FromArgb(30, 30, 30), null);
                var btnOk = new Button
                {
                    Text = L("Anmelden", "Sign in"),
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    MinimumSize = new Size(100, 30),
                    DialogResult = DialogResult.OK,
                    BackColor = Color.FromArgb(0, 120, 212),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(6, 3, 0, 3)
                };
                // With right-to-left flow, Cancel is added first and sits rightmost, with Sign in
                // to its left.
                buttons.Controls.Add(btnCancel);
                buttons.Controls.Add(btnOk);

                dlg.Controls.Add(layout);
                layout.Controls.Add(buttons, 0, 5);
                layout.SetColumnSpan(buttons, 2);
                // Enter triggers Sign in and Esc triggers Cancel; each button's DialogResult
                // closes the dialog with that result.
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;

                // Cancelling or closing the dialog returns false and leaves the previous login
                // fields unchanged.
                if (DialogVorn(dlg) != DialogResult.OK)
                    return false;
                // A blank user name or an empty password also counts as no login. The user name is
                // trimmed, but the password is kept exactly as typed.
                if (string.IsNullOrWhiteSpace(txtUser.Text) || txtPassword.Text.Length == 0)
                    return false;

                _archiveUser = txtUser.Text.Trim();
                _archivePassword = txtPassword.Text;
                // If the box is unchecked, the stored file is removed but the login stays in
                // memory for this session.
                if (chkMerken.Checked)
                {
                    SaveArchiveCredentials(_archiveUser, _archivePassword);
                }
                else
                {
                    try
                    {
                        if (File.Exists(ArchiveCredPath))
                            File.Delete(ArchiveCredPath);
                    }
                    catch { }
                }
                return true;
            }
        }

        private async Task<(JObject, string)> ArchivePostAsync(string endpunkt, JObject koerper, Action<int> fortschritt = null)
        {
            // Forwards the endpoint, body and optional progress callback unchanged to
            // CallArchiveApi and returns its result tuple as is.
            return await CallArchiveApi(endpunkt, koerper, fortschritt);
        }
    }
}
