/*
 * This code runs the archive search dialog's actions: opening, replying to or forwarding one
 * archived hit, and asking the archive a free question that AI answers. A single-hit action takes
 * the first location of the current hit and posts a "message" request to the archive server, with
 * flags set by the mode. It then hands the response and the AI checkbox state to the pane's mail
 * opener. A question first runs a search if the result list is empty, collects metadata and
 * locations of the first hits, fetches their texts with a "messages" request and passes everything
 * to the AI answer routine for display. After the first await, controls are read through
 * VomBedienfaden and written through AufBedienfaden, and the event handlers wrap every call in
 * SicherAusfuehren.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Outlook = Microsoft.Office.Interop.Outlook;
using OutlookApplication = Microsoft.Office.Interop.Outlook.Application;
using Point = System.Drawing.Point;

namespace OutlookAIAssistant
{
    public partial class AITaskPane : UserControl
    {
        private sealed partial class ArchivSuche
        {
        /// <summary>
        /// Holt eine Nachricht aus dem Archiv und öffnet sie, beantwortet oder leitet sie weiter.
        /// </summary>
        internal async Task ArchivAktionAsync(string modus)
        {
            JObject antwort;
            string abrufFehler;

            // Only the first location of the current hit is used; with no hit or no locations the
            // method returns before any control is changed.
            JArray orte = aktuellerTreffer?["locations"] as JArray;

            if (orte == null || orte.Count == 0)
                return;

            // The three action buttons stay off during the fetch and are set again only through
            // NachrichtGeoeffnet, on both the error path and the success path.
            btnOpen.Enabled = btnReplyTo.Enabled = btnFwd.Enabled = false;
            balken.Value = 0;
            balken.Visible = true;
            lblStatusDlg.Text = pane.L("Nachricht wird geholt…", "Fetching message…");
            ArchivSpur($"Serveranfrage beginnt ({modus})");

            // The mode sets the flags: "oeffnen" asks for the raw message, "weiterleiten" for
            // attachments, and "antwort" sends both as false. A missing uid or uidvalidity is sent
            // as 0.
            JObject ziel = new JObject
            {
                ["folder"] = orte[0]["folder"]?.ToString(),
                ["uid"] = (long)(orte[0]["uid"] ?? 0),
                ["uidvalidity"] = (long)(orte[0]["uidvalidity"] ?? 0),
                ["raw"] = (modus == "oeffnen"),
                ["with_attachments"] = (modus == "weiterleiten")
            };

            (antwort, abrufFehler) = await pane.ArchivePostAsync("message", ziel, AbrufFortschritt);
            // A null error is logged as "keiner".
            ArchivSpur("Serveranfrage beendet, Fehler: " + (abrufFehler ?? "keiner"));
            pane.AufBedienfaden(() => { balken.Visible = false; });

            // On a failed fetch the buttons come back as after an opened message, and the error is
            // shown.
            if (antwort == null)
            {
                pane.AufBedienfaden(() => { NachrichtGeoeffnet(); lblStatusDlg.Text = pane.L("Fehler: ", "Error: ") + abrufFehler; });
                return;
            }

            // The AI checkbox state travels inside the response under "_mit_ki", so
            // OeffneMailAlsAsync gets it together with the message data.
            antwort["_mit_ki"] = pane.VomBedienfaden(() => chkKI.Checked);
            await pane.OeffneMailAlsAsync(antwort, modus, form);
            ArchivSpur("Aktion abgeschlossen");
            pane.AufBedienfaden(() => { NachrichtGeoeffnet(); });
        }

        /// <summary>
        /// Stellt eine Frage an das Archiv und lässt die gefundenen Nachrichten auswerten.
        /// </summary>
        internal async Task FrageStellenAsync(Action<string> meldung)
        {
            string frage = pane.VomBedienfaden(() => txtFrage.Text.Trim());

            if (frage.Length == 0)
            {
                meldung(pane.L("Bitte eine Frage eingeben.", "Please enter a question."));
                return;
            }

            // This warning goes through MeldungVorn, not the meldung callback. It returns before
            // the controls are changed, so there is nothing to reset.
            if (!pane.VomBedienfaden(() => chkKI.Checked))
            {
                MeldungVorn(pane.L("Für eine Frage an das Archiv muss „mit KI behandeln“ eingeschaltet sein.", "To ask the archive, “use AI” must be switched on."),
                    pane.L("Mailarchiv", "Mail archive"));
                return;
            }

            // The progress bar runs as a marquee because the number of steps is unknown. The
            // finally block undoes all of this.
            pane.AufBedienfaden(() =>
            {
                btnFrage.Enabled = false;
                lblStatusDlg.ForeColor = Color.FromArgb(90, 90, 90);
                lblStatusDlg.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
                balken.Style = ProgressBarStyle.Marquee;
                balken.Visible = true;
            });

            // The finally block turns the button back on, hides the bar and resets its style. This
            // happens on every early return and on exceptions too.
            try
            {
                // Liegt noch keine Trefferliste vor, wird zuerst gesucht.
                if (pane.VomBedienfaden(() => liste.Items.Count) == 0)
                {
                    // Search terms are derived from the question only when the query box is empty;
                    // otherwise the existing query is searched as typed.
                    if (pane.VomBedienfaden(() => txtQuery.Text.Trim().Length) == 0)
                    {
                        meldung(pane.L("Suchbegriffe werden abgeleitet…", "Deriving search terms…"));
                        string abgeleiteteBegriffe = await pane.ResolveSearchTerms(frage);

                        if (string.IsNullOrWhiteSpace(abgeleiteteBegriffe))
                        {
                            meldung(pane.L("Es ließen sich keine Suchbegriffe ableiten. Bitte selbst suchen.", "No search terms could be derived. Please search manually."));
                            return;
                        }

                        // The derived terms are written into the query box before the search runs,
                        // so the user sees what was searched.
                        pane.AufBedienfaden(() => { txtQuery.Text = abgeleiteteBegriffe; });
                        ArchivSpur($"Frage: '{frage}' -> abgeleitete Suchbegriffe: '{abgeleiteteBegriffe}'");
                    }

                    meldung(pane.L("Archiv wird durchsucht…", "Searching the archive…"));
                    await suchen(false);

                    // The list is counted again because the search has just refilled it.
                    int ergebnisse = pane.VomBedienfaden(() => liste.Items.Count);
                    if (ergebnisse == 0)
                    {
                        meldung(pane.L("Keine passenden Nachrichten gefunden.", "No matching messages found."));
                        return;
                    }
                }

                bool mitVolltexten = pane.VomBedienfaden(() => chkVolltexte.Checked);
                // With full texts switched off, wieviele is 0, so the loop below never runs, orte
                // and eckdaten stay empty and no fetch takes place. With full texts on and fewer
                // hits than ARCHIV_FRAGE_MAILS, every hit is taken.
                int wieviele = mitVolltexten ? Math.Min(ARCHIV_FRAGE_MAILS, pane.VomBedienfaden(() => liste.Items.Count)) : 0;

                meldung(wieviele > 0
                    ? string.Format(pane.L("{0} Nachrichten werden geholt…", "Fetching {0} messages…"), wieviele)
                    : pane.L("Trefferliste wird ausgewertet…", "Evaluating the result list…"));

                // Both arrays are filled in the same pass and skipped together, so the entry at
                // index i in orte and in eckdaten belongs to the same hit.
                JArray orte = new JArray();
                JArray eckdaten = new JArray();
                // Jede Nachricht einmal auslesen: Eckdaten und — auf Wunsch — Volltext zusammen.
                pane.AufBedienfaden(() =>
                {
                    // The loop runs on the UI thread because it reads the ListView items and also
                    // calls into Outlook.
                    for (int i = 0; i < wieviele; i++)
                    {
                        JObject fund = liste.Items[i].Tag as JObject;
                        if (fund == null) continue;

                        // A missing folder becomes an empty string, and a missing uid or
                        // uidvalidity becomes 0.
                        var loc = new JObject
                        {
                            ["folder"] = fund["folder"]?.ToString() ?? "",
                            ["uid"] = (long)(fund["uid"] ?? 0L),
                            ["uidvalidity"] = (long)(fund["uidvalidity"] ?? 0L)
                        };
                        orte.Add(loc);

                        // Fehlt die Lesebestätigung im Arbeitsspeicher, aus der Datenbank holen.
                        if (string.IsNullOrEmpty(fund["read_receipt"]?.ToString()) && PruefeDatenbank())
                        {
                            try
                            {
                                // The entry number comes from "entry_id", or from "eid" if the
                                // first is missing or not positive. If neither gives a positive
                                // number, the lookup is skipped.
                                int eid = 0;
                                JToken eintragsFeld = fund["entry_id"];
                                if (eintragsFeld != null) int.TryParse(eintragsFeld.ToString(), out eid);
                                if (eid <= 0) int.TryParse(fund["eid"]?.ToString(), out eid);

                                if (eid > 0)
                                {
                                    // An account name unknown to the database yields account
                                    // number 0.
                                    int suchKontoNr = datenbank.Kontonummer(suchKonto.Text) ?? 0;
                                    int dbid = datenbank.EintragsID(suchKontoNr, eid);
                                    if (dbid > 0)
                                    {
                                        // The Outlook item is found by the EntryID and StoreID
                                        // stored for this database row.
                                        Outlook.MailItem eintragsMail = (Outlook.MailItem)application.Session.GetItemFromID(datenbank.EntryIDAusID(dbid) ?? "", datenbank.StoreIDAusID(dbid));
                                        {
                                            int trefferKontoNr;
                                            // The reported receipts are written for the hit's own
                                            // account and then read back. Each one is rendered as
                                            // source, sender, " am " date and " [status]", and the
                                            // entries are joined with ";". For example, fields A,
                                            // B, C and D give "A B am C [D]".
                                            if (int.TryParse(fund["konto"]?.ToString() ?? "", out trefferKontoNr))
                                            {
                                                datenbank.GemeldeteLesebestaetigungenSchreiben(trefferKontoNr, eid, datenbank.GemeldeteLesebestaetigungen(eintragsMail));
                                                JArray gemeldete = datenbank.GemeldeteLesebestaetigungenLesen(trefferKontoNr, eid);
                                                if (gemeldete != null) fund["read_receipt"] = string.Join(";", from mm in gemeldete.Children() select mm["quelle"]?.ToString() + " " + mm["von"]?.ToString() + (mm["am"] != null ? " am " + mm["am"]?.ToString() : "") + (mm["status"] != null ? " [" + mm["status"]?.ToString() + "]" : ""));
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Only the listed fields that the hit has are copied into the metadata.
                        // uid and uidvalidity are always set, even when they are null.
                        var mail = new JObject();
                        foreach (string f in new[] { "message_id", "subject", "from", "to", "cc", "date", "folder", "list_unsubscribe", "auto", "direction", "body", "read_receipt", "tags" })
                            if (fund[f] != null) mail[f] = fund[f];

                        mail["uid"] = fund["uid"];
                        mail["uidvalidity"] = fund["uidvalidity"];
                        eckdaten.Add(mail);
                    }
                });

                JArray nachrichten = new JArray();
                // The server is asked only when there are locations, and the request limits each
                // message to 4000 characters.
                if (orte.Count > 0)
                {
                    // Inhalte vom Server holen.
                    (JObject antwort, string fehlerAbfrage) = await pane.ArchivePostAsync("messages", new JObject
                    {
                        ["orte"] = orte,
                        ["max_zeichen"] = 4000
                    }, null);

                    // On failure the reason is reported and the method returns; the finally block
                    // still resets the controls.
                    if (antwort == null)
                    {
                        meldung(pane.L("Nachrichten konnten nicht geholt werden: ", "Messages could not be fetched: ") + fehlerAbfrage);
                        return;
                    }

                    // A response without a "messages" array counts as no messages.
                    nachrichten = antwort["messages"] as JArray ?? new JArray();
                }

                meldung(pane.L("Claude wertet aus…", "Claude is analysing…"));
                // The total count and the month distribution come from the preceding search.
                string antwortText = await pane.AntwortenAufArchivAsync(frage, letzteGesamtzahl, eckdaten, nachrichten, letzteMonatsverteilung);
                ArchivSpur("Frage beantwortet, Anzeige beginnt");
                pane.AufBedienfaden(() => { pane.AntwortAnzeigen(txtVorschau, frage, antwortText, nachrichten.Count, letzteGesamtzahl); });
                ArchivSpur("Anzeige fertig");
            }
            finally
            {
                pane.AufBedienfaden(() =>
                {
                    btnFrage.Enabled = true;
                    balken.Visible = false;
                    balken.Style = ProgressBarStyle.Continuous;
                });
                ArchivSpur("Frage abgeschlossen");
            }
        }

        /// <summary>
        /// Knopf „Frage an das Archiv“.
        /// </summary>
        internal async void btnFrage_Click(object sender, EventArgs e)
        {
            // The button and the Enter key run the same call, with StatusSetzen receiving the
            // progress messages.
            await pane.SicherAusfuehren("Frage an das Archiv", async () => await FrageStellenAsync(StatusSetzen));
        }

        /// <summary>
        /// Eingabetaste im Fragefeld stellt die Frage an das Archiv.
        /// </summary>
        internal async void txtFrage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
                return;

            // SuppressKeyPress keeps the Enter key from reaching the text box.
            e.SuppressKeyPress = true;
            await pane.SicherAusfuehren("Frage an das Archiv", async () => await FrageStellenAsync(StatusSetzen));
        }

        internal async void btnOpen_Click(object sender, EventArgs e)
        {
            // The mode strings must match those tested in ArchivAktionAsync, which sets its
            // request flags from them.
            await pane.SicherAusfuehren("Mail öffnen", () => ArchivAktionAsync("oeffnen"));
        }

        internal async void btnReplyTo_Click(object sender, EventArgs e)
        {
            await pane.SicherAusfuehren("Antwort schreiben", () => ArchivAktionAsync("antwort"));
        }

        internal async void btnFwd_Click(object sender, EventArgs e)
        {
            await pane.SicherAusfuehren("Weiterleiten", () => ArchivAktionAsync("weiterleiten"));
        }
        }
    }
}
