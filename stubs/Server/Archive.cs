// Stand-in for the vendor's server (the real one cannot be had here): the mail archive. It is a
// folder of .eml files; every sub-folder, at any depth, is one archive folder. A message that
// lies in several folders (same Message-ID) is one hit with several locations.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MimeKit;
using Newtonsoft.Json.Linq;

namespace VendorServer
{
    class ArchivedMail
    {
        public string File, Folder, Id, From, To, Cc, Subject, Text, Html, Search;
        public long Uid, Validity, Size;
        public DateTimeOffset Date;
        public MimeMessage Message;
        public List<MimeEntity> Attachments;
        public string[] Names;
    }

    static class Archive
    {
        public static string Root;
        static readonly Dictionary<string, (DateTime, ArchivedMail)> cache = new Dictionary<string, (DateTime, ArchivedMail)>();

        public static JObject Call(string endpoint, JObject q)
        {
            switch (endpoint)
            {
                case "search": return Search(q);
                case "message": return Message(q);
                case "messages":
                    int max = (int?)q["max_zeichen"] ?? 4000;
                    var list = new JArray();
                    foreach (var ort in q["orte"] as JArray ?? new JArray())
                    {
                        var m = Find(ort);
                        if (m == null) continue;
                        var j = Info(m);
                        j["text"] = m.Text.Length > max ? m.Text.Substring(0, max) : m.Text;
                        j["gekuerzt"] = m.Text.Length > max;
                        list.Add(j);
                    }
                    return new JObject { ["messages"] = list };
                default: throw new ArgumentException("unbekannter Archivaufruf " + endpoint);
            }
        }

        // Every .eml under Root, read once and again only when the file changed.
        static List<ArchivedMail> All()
        {
            var all = new List<ArchivedMail>();
            lock (cache)
                foreach (string dir in new[] { Root }.Concat(Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string folder = dir == Root ? Path.GetFileName(Root.TrimEnd('/')) : dir.Substring(Root.Length).Trim('/').Replace('\\', '/');
                    long validity = folder.Aggregate(17L, (h, c) => (h * 31 + c) % 2147483629) + 1, uid = 0;
                    foreach (string file in Directory.GetFiles(dir, "*.eml").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        uid++;
                        DateTime stamp = System.IO.File.GetLastWriteTimeUtc(file);
                        if (!cache.TryGetValue(file, out var hit) || hit.Item1 != stamp)
                            cache[file] = hit = (stamp, Load(file));
                        hit.Item2.Folder = folder; hit.Item2.Uid = uid; hit.Item2.Validity = validity;
                        all.Add(hit.Item2);
                    }
                }
            return all;
        }

        static ArchivedMail Load(string file)
        {
            var msg = MimeMessage.Load(file);
            var atts = msg.Attachments.ToList();
            var m = new ArchivedMail
            {
                File = file, Message = msg, Attachments = atts, Size = new FileInfo(file).Length,
                Id = msg.MessageId ?? file, From = Names(msg.From), To = Names(msg.To), Cc = Names(msg.Cc),
                Subject = msg.Subject ?? "", Html = msg.HtmlBody ?? "",
                Date = msg.Date != DateTimeOffset.MinValue ? msg.Date : System.IO.File.GetLastWriteTime(file),
                Names = atts.Select(a => a is MessagePart mp ? (mp.Message?.Subject ?? "nachricht") + ".eml" : ((MimePart)a).FileName ?? "anhang.bin").ToArray()
            };
            m.Text = msg.TextBody ?? PlainText(m.Html);
            m.Search = string.Join("\n", m.Subject, m.Subject, m.Subject, m.From, m.To, m.Cc, m.Text, string.Join(" ", m.Names));
            return m;
        }

        static string Names(InternetAddressList list) =>
            string.Join(", ", list.Mailboxes.Select(b => string.IsNullOrEmpty(b.Name) ? b.Address : b.Name + " <" + b.Address + ">"));

        static string PlainText(string html)
        {
            html = Regex.Replace(html, @"<(style|script|head)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<(br|/p|/div|/tr|/li|/h\d)[^>]*>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", "")).Trim();
        }

        static JObject Search(JObject q)
        {
            var watch = Stopwatch.StartNew();
            var words = ((string)q["query"] ?? "").Replace("\"", " ").Split(new[] { ' ', '\t', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w != "*")
                .Select(w => new Regex(@"(?<!\w)" + Regex.Escape(w.TrimEnd('*')) + (w.EndsWith("*") ? "" : @"(?!\w)"), RegexOptions.IgnoreCase)).ToList();
            bool any = (bool?)q["any_word"] ?? false;
            string sender = (string)q["sender"] ?? "", recipient = (string)q["recipient"] ?? "", subject = (string)q["subject"] ?? "";
            DateTime since = Day(q["since"]) ?? DateTime.MinValue, until = Day(q["until"])?.AddDays(1) ?? DateTime.MaxValue;
            bool Has(string text, string part) => text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

            var all = All();
            var hits = new List<(ArchivedMail m, int score, List<ArchivedMail> places)>();
            foreach (var g in all.GroupBy(m => m.Id))
            {
                var m = g.First();
                if (!Has(m.From, sender) || !Has(m.To + " " + m.Cc, recipient) || !Has(m.Subject, subject)) continue;
                if (m.Date.LocalDateTime < since || m.Date.LocalDateTime >= until) continue;
                var counts = words.Select(r => r.Matches(m.Search).Count).ToList();
                if (words.Count > 0 && (any ? counts.All(c => c == 0) : counts.Any(c => c == 0))) continue;
                hits.Add((m, counts.Sum(), g.ToList()));
            }
            string sort = (string)q["sort"] ?? "rang";
            hits = (sort == "datum" ? hits.OrderByDescending(h => h.m.Date)
                  : sort == "groesse" ? hits.OrderByDescending(h => h.m.Size)
                  : hits.OrderByDescending(h => h.score).ThenByDescending(h => h.m.Date)).ToList();
            int offset = (int?)q["offset"] ?? 0, limit = (int?)q["limit"] ?? 50;
            var page = new JArray();
            foreach (var h in hits.Skip(offset).Take(limit))
            {
                var j = Info(h.m);
                string flat = Regex.Replace(h.m.Text, @"\s+", " ").Trim();
                j["snippet"] = flat.Length > 200 ? flat.Substring(0, 200) + "…" : flat;
                j["locations"] = new JArray(h.places.Select(p => new JObject { ["folder"] = p.Folder, ["uid"] = p.Uid, ["uidvalidity"] = p.Validity, ["display"] = p.Folder }));
                page.Add(j);
            }
            return new JObject
            {
                ["total"] = hits.Count,
                ["months"] = new JArray(hits.GroupBy(h => h.m.Date.ToString("yyyy-MM")).OrderBy(g => g.Key).Select(g => new JObject { ["month"] = g.Key, ["count"] = g.Count() })),
                ["elapsed_ms"] = (int)watch.ElapsedMilliseconds,
                ["folders_allowed"] = all.Select(m => m.Folder).Distinct().Count(),
                ["hits"] = page
            };
        }

        static DateTime? Day(JToken t) =>
            DateTime.TryParseExact((string)t ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        static ArchivedMail Find(JToken ort)
        {
            long validity = (long?)ort["uidvalidity"] ?? 0;
            return All().FirstOrDefault(m => m.Folder == (string)ort["folder"] && m.Uid == ((long?)ort["uid"] ?? 0) && (validity == 0 || validity == m.Validity));
        }

        static JObject Info(ArchivedMail m) => new JObject
        {
            ["folder"] = m.Folder, ["uid"] = m.Uid, ["uidvalidity"] = m.Validity, ["message_id"] = m.Id,
            ["date"] = m.Date.ToString("yyyy-MM-ddTHH:mm:sszzz"), ["from"] = m.From, ["to"] = m.To, ["cc"] = m.Cc,
            ["subject"] = m.Subject, ["size"] = m.Size, ["has_attachment"] = m.Names.Length > 0, ["attachments"] = new JArray(m.Names)
        };

        static JObject Message(JObject q)
        {
            var m = Find(q);
            if (m == null) return null;
            var j = Info(m);
            j["text"] = m.Text;
            j["html"] = m.Html;
            if ((bool?)q["raw"] ?? false) j["raw"] = Convert.ToBase64String(System.IO.File.ReadAllBytes(m.File));
            if ((bool?)q["with_attachments"] ?? false)
            {
                var data = new JArray();
                for (int i = 0; i < m.Attachments.Count; i++)
                    using (var ms = new MemoryStream())
                    {
                        if (m.Attachments[i] is MessagePart mp) mp.Message.WriteTo(ms);
                        else ((MimePart)m.Attachments[i]).Content.DecodeTo(ms);
                        var e = new JObject { ["name"] = m.Names[i], ["size"] = ms.Length };
                        if (ms.Length > 25 * 1024 * 1024) e["zu_gross"] = true;
                        else e["data"] = Convert.ToBase64String(ms.ToArray());
                        data.Add(e);
                    }
                j["attachment_data"] = data;
            }
            return j;
        }
    }
}
