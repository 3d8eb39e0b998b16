// Stand-in for Outlook's Items.Restrict filter language (no Office here): the forms the add-in
// writes, "[Prop] >= 'date' AND ..." and "@SQL=\"schema name\" LIKE '%text%' OR ...", with
// AND/OR/NOT and parentheses, evaluated against the items' properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    internal class Filter
    {
        static readonly Dictionary<string, string> Dasl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["urn:schemas:httpmail:subject"] = "Subject",
            ["urn:schemas:httpmail:fromname"] = "SenderName",
            ["urn:schemas:httpmail:fromemail"] = "SenderEmailAddress",
            ["http://schemas.microsoft.com/mapi/proptag/0x0C1F001E"] = "SenderEmailAddress",
            ["urn:schemas:httpmail:textdescription"] = "Body",
        };
        static readonly Regex Token = new Regex(@"\G\s*(?:[()]|(?:AND|OR|NOT)\b|(?:\[(?<n>[^\]]+)\]|""(?<n>[^""]+)"")\s*(?<c>>=|<=|<>|=|>|<|LIKE)\s*'(?<v>(?:[^']|'')*)')", RegexOptions.IgnoreCase);
        readonly List<Match> tokens = new List<Match>();
        readonly bool sql;
        int pos;
        public readonly Func<OutlookItem, bool> Matches;

        public Filter(string filter)
        {
            sql = filter.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase);
            if (sql) filter = filter.Substring(5);
            Match m;
            int at = 0;
            while ((m = Token.Match(filter, at)).Success) { tokens.Add(m); at = m.Index + m.Length; }
            Matches = Or();
            if (pos < tokens.Count || filter.Substring(at).Trim().Length > 0) throw new ArgumentException("Cannot parse filter: " + filter);
        }

        Func<OutlookItem, bool> Or()
        {
            var left = And();
            while (Is("OR")) { var a = left; var b = And(); left = i => a(i) || b(i); }
            return left;
        }

        Func<OutlookItem, bool> And()
        {
            var left = Not();
            while (Is("AND")) { var a = left; var b = Not(); left = i => a(i) && b(i); }
            return left;
        }

        Func<OutlookItem, bool> Not()
        {
            if (Is("NOT")) { var f = Not(); return i => !f(i); }
            if (Is("(")) { var f = Or(); if (!Is(")")) throw new ArgumentException("Missing )"); return f; }
            if (pos >= tokens.Count || !tokens[pos].Groups["n"].Success) throw new ArgumentException("Condition expected");
            return Condition(tokens[pos++]);
        }

        bool Is(string word)
        {
            if (pos >= tokens.Count || !string.Equals(tokens[pos].Value.Trim(), word, StringComparison.OrdinalIgnoreCase)) return false;
            pos++;
            return true;
        }

        Func<OutlookItem, bool> Condition(Match t)
        {
            string name = t.Groups["n"].Value, op = t.Groups["c"].Value.ToUpperInvariant(), text = t.Groups["v"].Value.Replace("''", "'");
            // In the bracket form the name is used as a property name as it stands. In @SQL form
            // only the five schema names in Dasl are known and any other throws, whereas Outlook's
            // Restrict accepts any schema property name.
            string prop = !sql ? name : Dasl.TryGetValue(name, out var p) ? p : throw new ArgumentException("Unknown property " + name);
            if (op == "LIKE")
            {
                var like = new Regex("^" + Regex.Escape(text).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return i => like.IsMatch(Value(i, prop) as string ?? "");
            }
            bool isDate = DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date);
            return i =>
            {
                object v = Value(i, prop);
                int c = v is DateTime d ? (isDate ? d.CompareTo(date) : throw new ArgumentException("Not a date: " + text))
                    : string.Compare(v?.ToString() ?? "", text, StringComparison.OrdinalIgnoreCase);
                switch (op)
                {
                    case "=": return c == 0;
                    case "<>": return c != 0;
                    case ">": return c > 0;
                    case "<": return c < 0;
                    case ">=": return c >= 0;
                    default: return c <= 0;
                }
            };
        }

        // Item property by name ("Start", "Subject", ...), as Restrict and Sort name them.
        internal static object Value(OutlookItem item, string property) =>
            (item.GetType().GetProperty(property) ?? throw new ArgumentException("Unknown property " + property)).GetValue(item);
    }
}
