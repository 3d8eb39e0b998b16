using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        // Die Lesebestätigungen, die die Frage an das Archiv nachschlägt.
        private sealed partial class ArchivSuche
        {
            private readonly Lesebestaetigungen datenbank = new Lesebestaetigungen();
            private Outlook.Application application => Globals.ThisAddIn.Application;
            // Das Konto, unter dem gesucht wird: das aktuelle Outlook-Konto.
            private Label suchKonto => new Label { Text = pane.GetCurrentAccount() };

            // Liest die Datenbank jedes Mal neu ein; ohne lesbare Datei gibt es keine.
            private bool PruefeDatenbank() => datenbank.Laden();
        }

        /// <summary>
        /// The read-receipt store, a .json under %APPDATA%\OutlookAIAssistant\: "konten" maps an
        /// account to its number, "eintraege" holds per id the account number, the archive's eid
        /// and the mail's Outlook entry_id and store_id, and "gemeldet" keeps per "konto/eid" the
        /// reported receipts (quelle, von, am, status).
        /// </summary>
        private sealed class Lesebestaetigungen
        {
            private static string Pfad => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OutlookAIAssistant", "lesebestaetigungen.json");

            private JObject daten;

            public bool Laden()
            {
                try { daten = File.Exists(Pfad) ? JObject.Parse(File.ReadAllText(Pfad)) : null; }
                catch { daten = null; }
                return daten != null;
            }

            public int? Kontonummer(string konto) => (int?)daten["konten"]?[konto];

            public int EintragsID(int konto, int eid) => (int?)daten["eintraege"]?.FirstOrDefault(e => (int?)e["konto"] == konto && (int?)e["eid"] == eid)?["id"] ?? 0;

            public string EntryIDAusID(int id) => (string)daten["eintraege"]?.FirstOrDefault(e => (int?)e["id"] == id)?["entry_id"];

            public string StoreIDAusID(int id) => (string)daten["eintraege"]?.FirstOrDefault(e => (int?)e["id"] == id)?["store_id"];

            // Die in Outlook gemeldeten Lesebestätigungen der Mail: je Empfänger, der sie gelesen hat.
            public JArray GemeldeteLesebestaetigungen(Outlook.MailItem mail)
            {
                var liste = new JArray();
                foreach (Outlook.Recipient empfaenger in mail.Recipients)
                    if (empfaenger.TrackingStatus == Outlook.OlTrackingStatus.olTrackingRead)
                        liste.Add(new JObject { ["quelle"] = "Outlook", ["von"] = empfaenger.Name, ["am"] = empfaenger.TrackingStatusTime.ToString("yyyy-MM-dd HH:mm") });
                return liste;
            }

            public void GemeldeteLesebestaetigungenSchreiben(int konto, int eid, JArray liste)
            {
                if (!(daten["gemeldet"] is JObject gemeldet)) daten["gemeldet"] = gemeldet = new JObject();
                gemeldet[konto + "/" + eid] = liste;
                File.WriteAllText(Pfad, daten.ToString());
            }

            public JArray GemeldeteLesebestaetigungenLesen(int konto, int eid) => daten["gemeldet"]?[konto + "/" + eid] as JArray;
        }
    }
}
