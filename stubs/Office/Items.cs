// Stand-in for the Outlook object model (no Office here): mail and appointment items, read from
// .eml files (MimeKit) and .ics files, and the replies, forwards and drafts made from them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public class OutlookItem
    {
        internal string body = "", html;
        internal RichTextBox Box; // the body text of the open inspector window
        Inspector inspector;

        internal OutlookItem(Application app) { Application = app; }
        public Application Application { get; }
        public NameSpace Session => Application.Session;
        public string EntryID { get; internal set; } = Guid.NewGuid().ToString("N");
        public object Parent { get; internal set; }
        public string Subject { get; set; } = "";
        public Recipients Recipients { get; } = new Recipients();
        public string Body
        {
            get => Box?.Text ?? body;
            set { body = Lines(value); html = null; if (Box != null && Box.Text != body) Box.Text = body; }
        }
        public Inspector GetInspector => inspector ?? (inspector = new Inspector(this));
        public void Display(object modal = null) => GetInspector.Activate();
        // A new item is stored in the first store: mails as drafts, appointments in the calendar.
        public void Save()
        {
            // An item that already has a folder is left as it is, and nothing is ever written back
            // to the .eml or .ics files, whereas Outlook persists the changes.
            if (Parent == null) Session.Stores[1].Folder(this is MailItem ? "Drafts" : "Calendar", true).Add(this);
        }

        /// <summary>
        /// Line breaks are stored as "\n" alone, so Body returns "\n" where Outlook's Body uses
        /// "\r\n". Code that splits on "\r\n" finds a single line here.
        /// </summary>
        internal static string Lines(string text) => (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
        internal static string HtmlToText(string html)
        {
            string t = Regex.Replace(html ?? "", @"<(head|style|script)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<br\s*/?>|</(p|div|tr|li|h\d)>", "\n", RegexOptions.IgnoreCase);
            t = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(t, @"<[^>]*>", ""), @"[ \t]*\r?\n[ \t]*", "\n"));
            return Regex.Replace(t, @"\n{3,}", "\n\n").Trim();
        }
    }

    public class MailItem : OutlookItem
    {
        internal string MessageId, Thread, ReceiptFor;

        internal MailItem(Application app) : base(app) { Thread = EntryID; }
        public string SenderName { get; internal set; } = "";
        public string SenderEmailAddress { get; internal set; } = "";
        public string To { get => Recipients.Text(false); set => Recipients.SetText(false, value); }
        public string CC { get => Recipients.Text(true); set => Recipients.SetText(true, value); }
        public DateTime ReceivedTime { get; internal set; }
        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;
        public Attachments Attachments { get; } = new Attachments();
        public string HTMLBody
        {
            get => html ?? "<html><body>" + Body.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\n", "<br>") + "</body></html>";
            set { Body = HtmlToText(value); html = value; }
        }

        public MailItem Reply() => Answer("RE: ", true, false, false);
        public MailItem ReplyAll() => Answer("RE: ", true, true, false);
        public MailItem Forward() => Answer("FW: ", false, false, true);
        public object Copy()
        {
            var c = Answer("", false, false, true);
            c.Subject = Subject; c.To = To; c.CC = CC; c.body = body; c.html = html; c.Parent = Parent;
            c.SenderName = SenderName; c.SenderEmailAddress = SenderEmailAddress; c.ReceivedTime = ReceivedTime;
            return c;
        }

        MailItem Answer(string prefix, bool toSender, bool all, bool attachments)
        {
            string me = ((Parent as MAPIFolder)?.Store ?? Session.Stores[1]).DisplayName;
            var m = new MailItem(Application) { Thread = Thread };
            m.Subject = Subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Subject : prefix + Subject;
            if (toSender) m.Recipients.Add(SenderName + " <" + SenderEmailAddress + ">");
            if (all)
                foreach (var r in Recipients.Where(r => !r.Address.Equals(me, StringComparison.OrdinalIgnoreCase)))
                    m.Recipients.Add(r.ToString()).Cc = r.Cc;
            if (attachments) m.Attachments.List.AddRange(Attachments);
            // The reply body is plain text under an "-----Original Message-----" header and html
            // stays null. HTMLBody of a reply is therefore the escaped plain text, not the HTML
            // quote Outlook builds.
            m.Body = "\n\n-----Original Message-----\nFrom: " + SenderName + " <" + SenderEmailAddress + ">\nSent: "
                + ReceivedTime.ToString("f") + "\nTo: " + To + (CC.Length > 0 ? "\nCc: " + CC : "") + "\nSubject: " + Subject + "\n\n" + Body;
            return m;
        }

        // A conversation: the mails of the same store that share the thread (References) or the
        // subject without its Re:/AW:/Fwd: prefixes.
        public Conversation GetConversation()
        {
            var store = (Parent as MAPIFolder)?.Store;
            if (store == null) return null;
            return new Conversation(store.Folders.SelectMany(f => f.List).OfType<MailItem>()
                .Where(m => m.Thread == Thread || Topic(m.Subject) == Topic(Subject)).OrderBy(m => m.ReceivedTime));
        }
        static string Topic(string subject) => Regex.Replace(subject ?? "", @"^\s*((re|aw|fw|fwd|wg|antw)\s*:\s*)+", "", RegexOptions.IgnoreCase).Trim().ToLowerInvariant();

        // Sending files the mail under the store's Sent Items; nothing leaves the machine.
        public void Send()
        {
            var store = Session.Stores[1];
            (Parent as MAPIFolder)?.List.Remove(this);
            SenderEmailAddress = store.DisplayName; SenderName = Session.CurrentUser.Name;
            ReceivedTime = DateTime.Now;
            store.Folder("Sent Items", true).Add(this);
        }

        internal static MailItem Load(Application app, string file, string id)
        {
            var msg = MimeMessage.Load(file);
            var from = msg.From.Mailboxes.FirstOrDefault();
            var m = new MailItem(app)
            {
                EntryID = id, Subject = msg.Subject ?? "", MessageId = msg.MessageId,
                Thread = msg.References.FirstOrDefault() ?? msg.InReplyTo ?? msg.MessageId ?? id,
                SenderName = string.IsNullOrEmpty(from?.Name) ? from?.Address ?? "" : from.Name,
                SenderEmailAddress = from?.Address ?? "", ReceivedTime = msg.Date.LocalDateTime,
                Importance = (OlImportance)(int)msg.Importance,
            };
            m.ReceiptFor = msg.BodyParts.OfType<MessageDispositionNotification>().FirstOrDefault()?.Fields["Original-Message-ID"]?.Trim(' ', '<', '>');
            foreach (var r in msg.To.Mailboxes) m.Recipients.List.Add(new Recipient(r.Address, r.Name));
            foreach (var r in msg.Cc.Mailboxes) m.Recipients.List.Add(new Recipient(r.Address, r.Name) { Cc = true });
            if (msg.HtmlBody != null) m.HTMLBody = msg.HtmlBody;
            if (msg.TextBody != null) m.body = Lines(msg.TextBody);
            foreach (var part in msg.Attachments.OfType<MimePart>())
            {
                var data = new MemoryStream();
                part.Content.DecodeTo(data);
                m.Attachments.List.Add(new Attachment(part.FileName, data.ToArray()));
            }
            return m;
        }
    }

    public class AppointmentItem : OutlookItem
    {
        internal AppointmentItem(Application app) : base(app)
        {
            Start = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            End = Start.AddMinutes(30);
            Organizer = app.Session?.CurrentUser.Name ?? ""; // null while the mailbox loads
        }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; } = "";
        public string Categories { get; set; } = "";
        public string Organizer { get; internal set; }
        public bool AllDayEvent { get; set; }
        public string RequiredAttendees => Recipients.Text(false);

        // A series (RRULE FREQ=DAILY or WEEKLY with COUNT): its occurrences, each
        // with the series' EntryID, as Items lists them when IncludeRecurrences is set.
        internal int Count = 1, StepDays;
        internal IEnumerable<OutlookItem> Occurrences() => Enumerable.Range(0, Count).Select(k =>
        {
            var o = (AppointmentItem)MemberwiseClone();
            o.Start = Start.AddDays(k * StepDays); o.End = End.AddDays(k * StepDays);
            return (OutlookItem)o;
        });

        // A plain VEVENT reader: SUMMARY, DTSTART, DTEND, LOCATION, DESCRIPTION, CATEGORIES,
        // ORGANIZER, ATTENDEE, RRULE.
        internal static IEnumerable<AppointmentItem> Load(Application app, string file, string id)
        {
            AppointmentItem a = null;
            int n = 0;
            foreach (var line in Regex.Replace(File.ReadAllText(file), @"\r?\n[ \t]", "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string head = line.Substring(0, colon), name = head.Split(';')[0].ToUpperInvariant();
                string value = Regex.Replace(line.Substring(colon + 1).TrimEnd('\r'), @"\\([nN,;\\])", x => x.Groups[1].Value.ToLower() == "n" ? "\n" : x.Groups[1].Value);
                string person = Regex.Replace(value, "^mailto:", "", RegexOptions.IgnoreCase);
                var cn = Regex.Match(head, @"CN=""?([^"";]+)");
                if (cn.Success) person = cn.Groups[1].Value + " <" + person + ">";
                if (name == "BEGIN" && value == "VEVENT") a = new AppointmentItem(app) { EntryID = id + "#" + n++ };
                else if (a == null) continue;
                else if (name == "SUMMARY") a.Subject = value;
                else if (name == "LOCATION") a.Location = value;
                else if (name == "DESCRIPTION") a.Body = value;
                else if (name == "CATEGORIES") a.Categories = value;
                else if (name == "ORGANIZER") a.Organizer = person;
                else if (name == "ATTENDEE") a.Recipients.Add(person);
                else if (name == "DTSTART") { a.Start = Date(value); a.AllDayEvent = value.Length == 8; }
                else if (name == "DTEND") a.End = Date(value);
                else if (name == "RRULE")
                {
                    var rule = value.Split(';').Select(x => x.Split('=')).ToDictionary(x => x[0].ToUpperInvariant(), x => x[1]);
                    // Any FREQ other than WEEKLY steps one day, INTERVAL, UNTIL and BYDAY are
                    // ignored, and a rule without COUNT throws KeyNotFoundException. Outlook's
                    // calendar honours these RRULE parts.
                    a.StepDays = rule["FREQ"] == "WEEKLY" ? 7 : 1;
                    a.Count = int.Parse(rule["COUNT"]);
                }
                else if (name == "END" && value == "VEVENT") { yield return a; a = null; }
            }
        }
        static DateTime Date(string v)
        {
            // A TZID parameter is ignored: only a trailing Z is converted from UTC, and any other
            // time is taken as local, whereas Outlook converts from the named time zone. Formats
            // other than these two throw FormatException.
            var d = DateTime.ParseExact(v.TrimEnd('Z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return v.EndsWith("Z") ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime() : d;
        }
    }
}
