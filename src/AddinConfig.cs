/*
 * Holds the add-in's user settings as one object of settable properties, covering pane state,
 * tone, the API endpoint and key, UI language, and footer and signature texts in German and
 * English variants. Initializers supply the defaults for any property that is never assigned.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;

namespace OutlookAIAssistant
{
    // Konfiguration als Klasse
    internal class AddinConfig
    {
        public bool TaskPaneVisible { get; set; }
        public int ToneIndex { get; set; }
        public int TaskPaneWidth { get; set; }
        public bool ArchiveEnabled { get; set; }
        public bool SignatureEnabled { get; set; }
        public string ApiKey { get; set; } = "";
        /// <summary>
        /// Default endpoint used until a stored value replaces it.
        /// </summary>
        public string ClaudeUrl { get; set; } = "https://api.vendor.example/api/claude/proxy";
        public float FontSize { get; set; } = 8;
        public string LastVersionCheckDate { get; set; } = "";
        /// <summary>
        /// "auto" is the default preference, kept distinct from an explicit language choice.
        /// </summary>
        public string UiLanguagePref { get; set; } = "auto";
        /// <summary>
        /// Starts as an empty list, not null, so callers can add to it or loop over it at once.
        /// </summary>
        public List<string> FooterAccounts { get; set; } = new List<string>();
        /// <summary>
        /// Unsuffixed footer and signature texts pair with the En variants below, giving one text
        /// per language.
        /// </summary>
        public string FooterTextReply { get; set; } = "";
        public string FooterTextReplyNoInput { get; set; } = "";
        public string FooterTextAppointment { get; set; } = "";
        public string FooterTextReplyEn { get; set; } = "";
        public string FooterTextReplyNoInputEn { get; set; } = "";
        public string FooterTextAppointmentEn { get; set; } = "";
        public string SignatureTextDe { get; set; } = "";
        public string SignatureTextEn { get; set; } = "";
    }
}
