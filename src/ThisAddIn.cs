/*
 * Holds the add-in's settings and its startup and shutdown steps. A configuration object is loaded
 * lazily from a JSON file in the roaming application data folder, backs every static settings
 * property, and is written back in full after each change. On startup the task pane is created
 * with its stored width and visibility, the active explorer's selection changes refresh the pane's
 * subject label, and a once-a-day version check starts without being awaited. An API key set by an
 * administrator in the machine registry takes precedence over the stored key. Footer and signature
 * lookups combine the configured texts with the sending account and the requested language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    // Art des Hinweises unter einem Entwurf: Termin, Antwort mit eigener Eingabe, Antwort ohne Eingabe.
    internal enum FooterKind { Termin, AntwortMitEingabe, AntwortOhneEingabe }

    public sealed partial class ThisAddIn
    {
        internal const string ClaudeModel = "claude-sonnet-4-5";
        internal const int ClaudeMonthlyLimit = 2000000;

        /// <summary>
        /// The three entries per language are, in order: reply with input, reply without input,
        /// appointment. LoadConfig maps indices 0, 1 and 2 to exactly those fields, so reordering
        /// the array swaps the defaults. The "{eingabe}" placeholder is kept as literal text here.
        /// </summary>
        internal static readonly string[] FooterDefaultsDe =
        {
            "Hinweis: Diese Antwort wurde nur durch Eingabe dieser Daten „{eingabe}\" mit Unterstützung durch unseren „KI-Assistent für Outlook\" erstellt.\nEine Testversion ist kostenfrei verfügbar via https://api.assistant-vendor.example/",
            "Hinweis: Diese Antwort wurde mit einem Klick ohne weitere Eingaben durch unseren „KI-Assistent für Outlook\" erstellt.\nEine Testversion ist kostenfrei verfügbar via https://api.assistant-vendor.example/",
            "Hinweis: Dieser Termin wurde mit einem Klick ohne weitere Eingaben durch unseren „KI-Assistent für Outlook\" erstellt.\nEine Testversion ist kostenfrei verfügbar via https://api.assistant-vendor.example/"
        };
        internal static readonly string[] FooterDefaultsEn =
        {
            "Note: This reply was created from the input \"{eingabe}\" alone, with the support of our \"AI Assistant for Outlook\".\nA free trial is available at https://api.assistant-vendor.example/",
            "Note: This reply was created with a single click, without any further input, with the support of our \"AI Assistant for Outlook\".\nA free trial is available at https://api.assistant-vendor.example/",
            "Note: This appointment was created with a single click, without any further input, with the support of our \"AI Assistant for Outlook\".\nA free trial is available at https://api.assistant-vendor.example/"
        };
        internal const string SignatureDefaultDe = "Mit freundlichen Grüßen";
        internal const string SignatureDefaultEn = "Kind regards";

        // Einstellungen liegen unter %APPDATA%\OutlookAIAssistant.
        private static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OutlookAIAssistant");
        private static string ConfigPath => Path.Combine(ConfigDir, "config.json");
        private static AddinConfig _config;
        /// <summary>
        /// The first access triggers LoadConfig, and every later access reuses that same instance,
        /// so all setters below change the object that SaveConfig serializes.
        /// </summary>
        private static AddinConfig Config => _config ?? (_config = LoadConfig());

        private AITaskPane _pane;
        private Microsoft.Office.Tools.CustomTaskPane _taskPane;

        internal static string ClaudeUrl => Config.ClaudeUrl;
        internal static bool EnterpriseKeyActive => !string.IsNullOrEmpty(EnterpriseKey());
        /// <summary>
        /// The registry is read on every access, and twice when a key is present: once for the
        /// check and once for the value. Any non-empty registry value wins over the key from the
        /// config file.
        /// </summary>
        internal static string ClaudeApiKey => EnterpriseKeyActive ? EnterpriseKey() : Config.ApiKey;
        internal static float CurrentFontSize => Config.FontSize;
        internal static string UiLanguagePref => Config.UiLanguagePref;
        /// <summary>
        /// Only "de" or "en" are taken literally. Any other preference falls back to the Windows UI
        /// culture. For example, de-AT gives "de", while fr-FR gives "en".
        /// </summary>
        internal static string UiLanguage => UiLanguagePref == "de" || UiLanguagePref == "en" ? UiLanguagePref
            : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en";
        internal static bool ArchiveEnabled => Config.ArchiveEnabled;
        internal static bool SignatureEnabled => Config.SignatureEnabled;
        internal static List<string> FooterAccounts => Config.FooterAccounts;
        internal static string FooterTextReply => Config.FooterTextReply;
        internal static string FooterTextReplyNoInput => Config.FooterTextReplyNoInput;
        internal static string FooterTextAppointment => Config.FooterTextAppointment;
        internal static string FooterTextReplyEn => Config.FooterTextReplyEn;
        internal static string FooterTextReplyNoInputEn => Config.FooterTextReplyNoInputEn;
        internal static string FooterTextAppointmentEn => Config.FooterTextAppointmentEn;
        internal static string SignatureTextDe => Config.SignatureTextDe;
        internal static string SignatureTextEn => Config.SignatureTextEn;
        /// <summary>
        /// Prefers the live pane width and falls back to the stored width while the add-in or its
        /// pane does not exist yet.
        /// </summary>
        internal static int CurrentTaskPaneWidth => Globals.ThisAddIn?._taskPane?.Width ?? Config.TaskPaneWidth;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            _pane = new AITaskPane();
            _taskPane = CustomTaskPanes.Add(_pane, UiLanguage == "en" ? "AI Assistant" : "KI-Assistent");
            // A stored width of zero or below, such as the int default when no width was ever
            // saved, falls back to 260.
            _taskPane.Width = Config.TaskPaneWidth > 0 ? Config.TaskPaneWidth : 260;
            _taskPane.Visible = Config.TaskPaneVisible;
            // Every show or hide, including one from ToggleTaskPane, rewrites the whole config
            // file.
            _taskPane.VisibleChanged += (s, ev) => { Config.TaskPaneVisible = _taskPane.Visible; SaveConfig(); };
            var explorer = Application.ActiveExplorer();
            // Only the first selected item counts. A selection that is not a mail item leaves the
            // label showing the previous subject. The handler is attached only to the explorer
            // that is active at startup.
            if (explorer != null) explorer.SelectionChange += () => { var mail = GetSelectedMail(); if (mail != null) _pane.UpdateSubjectLabel(mail.Subject ?? ""); };
            // Discarding the task lets startup continue at once; the method catches its own
            // exceptions.
            _ = CheckForUpdateAsync();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // The live width is copied into the config so that a width dragged by hand survives a
            // restart.
            if (_taskPane != null) Config.TaskPaneWidth = _taskPane.Width;
            SaveConfig();
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() => new RibbonAI();

        private static AddinConfig LoadConfig()
        {
            // Erster Start oder in der Datei fehlende Werte: Hinweistexte mit den Vorgaben vorbelegen.
            var config = new AddinConfig
            {
                FooterTextReply = FooterDefaultsDe[0], FooterTextReplyNoInput = FooterDefaultsDe[1], FooterTextAppointment = FooterDefaultsDe[2],
                FooterTextReplyEn = FooterDefaultsEn[0], FooterTextReplyNoInputEn = FooterDefaultsEn[1], FooterTextAppointmentEn = FooterDefaultsEn[2],
                SignatureTextDe = SignatureDefaultDe, SignatureTextEn = SignatureDefaultEn
            };
            try
            {
                // PopulateObject overwrites only the properties present in the JSON, so the
                // defaults above stay for missing keys. If the file is absent, the defaults are
                // returned as they are. If parsing throws, the exception is swallowed and whatever
                // was populated up to that point is kept.
                if (File.Exists(ConfigPath)) JsonConvert.PopulateObject(File.ReadAllText(ConfigPath), config);
            }
            catch { }
            return config;
        }

        private static void SaveConfig()
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                // Write failures are dropped silently, so the in-memory value stays changed but is
                // lost at the next start.
                File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(Config, Formatting.Indented));
            }
            catch { }
        }

        // Vom Administrator vorgegebener Schlüssel (HKLM\SOFTWARE\OutlookAIAssistant, Wert ApiKey).
        private static string EnterpriseKey()
        {
            try
            {
                // A missing key or a value that is not a string yields "", which
                // EnterpriseKeyActive treats as having no administrator key.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OutlookAIAssistant"))
                    return key?.GetValue("ApiKey") as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// A null key is stored as "".
        /// </summary>
        internal static void SaveApiKey(string key) { Config.ApiKey = key ?? ""; SaveConfig(); }

        internal static string GetFooterFor(string account, FooterKind kind, bool en)
        {
            if (!FooterAccounts.Any(a => string.Equals(a, account ?? "", StringComparison.OrdinalIgnoreCase))) return "";
            switch (kind)
            {
                case FooterKind.Termin: return en ? FooterTextAppointmentEn : FooterTextAppointment;
                case FooterKind.AntwortMitEingabe: return en ? FooterTextReplyEn : FooterTextReply;
                // AntwortOhneEingabe, and any other value outside the two cases above, uses the
                // no-input texts.
                default: return en ? FooterTextReplyNoInputEn : FooterTextReplyNoInput;
            }
        }

        /// <summary>
        /// When signatures are disabled this returns "" whatever the texts are; a null text also
        /// yields "".
        /// </summary>
        internal static string GetSignature(bool en) => !SignatureEnabled ? "" : (en ? SignatureTextEn : SignatureTextDe) ?? "";

        internal static void ProcessingDoneSound()
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }

        internal void SaveFooterSettings(List<string> accounts, string replyDe, string noInputDe, string apptDe,
            string replyEn, string noInputEn, string apptEn, bool signatureEnabled, string signatureDe, string signatureEn)
        {
            // The caller's list instance is stored as given, not copied.
            Config.FooterAccounts = accounts; Config.FooterTextReply = replyDe; Config.FooterTextReplyNoInput = noInputDe; Config.FooterTextAppointment = apptDe;
            Config.FooterTextReplyEn = replyEn; Config.FooterTextReplyNoInputEn = noInputEn; Config.FooterTextAppointmentEn = apptEn;
            Config.SignatureEnabled = signatureEnabled; Config.SignatureTextDe = signatureDe; Config.SignatureTextEn = signatureEn;
            SaveConfig();
        }

        internal void ToggleTaskPane()
        {
            if (_taskPane != null) _taskPane.Visible = !_taskPane.Visible;
        }

        internal void ApplyTaskPaneWidthPreset(int width)
        {
            if (_taskPane != null) _taskPane.Width = width;
            // The width is stored even when no pane exists yet, so it applies at the next startup.
            Config.TaskPaneWidth = width;
            SaveConfig();
        }

        internal void ApplyFontSize(float size)
        {
            Config.FontSize = size;
            SaveConfig();
            // The size is saved first, so it persists even when no pane has been created.
            _pane?.ApplyFontSize(size);
        }

        internal void SetUiLanguagePref(string pref)
        {
            Config.UiLanguagePref = pref;
            SaveConfig();
            // Only the ribbon labels refresh; the pane title set at startup keeps its original
            // language.
            RibbonAI.RefreshLabels();
        }

        internal void SetArchiveEnabled(bool enabled) { Config.ArchiveEnabled = enabled; SaveConfig(); }

        internal Outlook.MailItem GetSelectedMail()
        {
            try
            {
                var selection = Application.ActiveExplorer()?.Selection;
                // Outlook collections are 1-based, so index 1 is the first selected item. Any item
                // that is not a mail item becomes null through the "as" cast.
                return selection != null && selection.Count > 0 ? selection[1] as Outlook.MailItem : null;
            }
            catch { return null; }
        }

        internal string GetCurrentUserName()
        {
            // Falls back to the Windows logon name when there is no current Outlook user or the
            // COM call throws.
            try { return Application.Session.CurrentUser?.Name ?? Environment.UserName; }
            catch { return Environment.UserName; }
        }

        // Einmal am Tag beim Server nach der neuesten Version fragen.
        private async Task CheckForUpdateAsync()
        {
            string heute = DateTime.Today.ToString("yyyy-MM-dd");
            // The date is recorded only after a successful fetch, so a failed check is retried at
            // the next startup on the same day.
            if (Config.LastVersionCheckDate == heute) return;
            // Any failure, including a timeout after 20 seconds or invalid JSON, goes to the catch
            // block. There the add-in assembly's file time decides whether to recommend an update:
            // it is recommended when the file is older than one month.
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    // The endpoint is derived by swapping the path "/api/claude/proxy" for
                    // "/api/plugin/latest". A URL without that segment is requested unchanged.
                    var json = JObject.Parse(await http.GetStringAsync(ClaudeUrl.Replace("/api/claude/proxy", "/api/plugin/latest")));
                    Config.LastVersionCheckDate = heute;
                    SaveConfig();
                    string neu = json["build"]?.ToString() ?? "";
                    // For example, "B105" gives 105, which is greater than 98 from "B98", so the
                    // update notice appears. A missing "build" field gives 0 and never triggers
                    // it.
                    if (BuildNummer(neu) > BuildNummer(AITaskPane.BuildVersion)) _pane.ShowUpdateAvailable(neu);
                }
            }
            // Server nicht erreichbar: Hinweis, wenn die installierte Version älter als ein Monat ist.
            catch { if (File.GetLastWriteTime(typeof(ThisAddIn).Assembly.Location) < DateTime.Now.AddMonths(-1)) _pane.ShowUpdateRecommended(); }
        }

        /// <summary>
        /// TrimStart removes the whole leading run of 'B' and 'b'. For example, "B0042" gives 42,
        /// while "v12" or any text that is not a number gives 0.
        /// </summary>
        private static int BuildNummer(string build) => int.TryParse((build ?? "").TrimStart('B', 'b'), out int n) ? n : 0;
    }
}
