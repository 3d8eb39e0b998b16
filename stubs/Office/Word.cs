// Stand-in for the Word object model behind Outlook's mail editor (no Office here): the document
// is the body text box of the inspector window, its selection is the user's selection there.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        internal readonly RichTextBox Box;
        internal Application(RichTextBox box) { Box = box; }
        public Selection Selection => new Selection(this);
    }

    public class Document
    {
        internal Document(RichTextBox box) { Application = new Application(box); }
        public Application Application { get; }
        public Range Content => new Range(Application, 0, Application.Box.TextLength);
        public Range Range(ref object Start, ref object End) => new Range(Application, Convert.ToInt32(Start), Convert.ToInt32(End));
        public Hyperlinks Hyperlinks => new Hyperlinks();
    }

    // A link shows as blue underlined text in the box.
    public class Hyperlinks
    {
        public void Add(Range anchor, string address) =>
            anchor.Edit(box => { box.SelectionColor = Color.Blue; box.SelectionFont = new Font(box.Font, FontStyle.Underline); });
    }

    public class Selection
    {
        readonly Application app;
        internal Selection(Application app) { this.app = app; }
        public string Text => app.Box.SelectedText;
        // Mono's SelectionLength counts a line break twice; the selected text's length does not.
        public Range Range => new Range(app, app.Box.SelectionStart, app.Box.SelectionStart + app.Box.SelectedText.Length);
        public void SetRange(int start, int end) => app.Box.Select(start, end - start);
    }

    public class Range
    {
        Find find;
        int bold;
        internal Range(Application app, int start, int end)
        {
            Application = app;
            End = Math.Max(0, Math.Min(end, app.Box.TextLength));
            Start = Math.Max(0, Math.Min(start, End));
        }
        public Application Application { get; }
        public int Start { get; set; }
        public int End { get; set; }
        public Range Duplicate => new Range(Application, Start, End);
        public Find Find => find ?? (find = new Find(this));
        public string Text
        {
            get => Application.Box.Text.Substring(Start, End - Start);
            set
            {
                // Word ends paragraphs with \r; the text box keeps one \n per line break.
                string text = (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
                Edit(box => box.SelectedText = text);
                End = Start + text.Length;
            }
        }
        public int Bold
        {
            get => bold;
            set { bold = value; Edit(box => box.SelectionFont = new Font(box.Font, value != 0 ? FontStyle.Bold : FontStyle.Regular)); }
        }

        // Works on this range through the box's selection and gives the user's selection back.
        internal void Edit(Action<RichTextBox> change)
        {
            var box = Application.Box;
            int start = box.SelectionStart, length = box.SelectedText.Length, before = box.TextLength, end = End;
            box.Select(Start, End - Start);
            change(box);
            int delta = box.TextLength - before;
            if (delta == 0 || start + length <= Start) box.Select(start, length);
            else if (start >= end) box.Select(start + delta, length);
        }
    }

    public class Find
    {
        readonly Range range;
        internal Find(Range range) { this.range = range; }
        public string Text { get; set; } = "";
        public bool Forward { get; set; } = true;
        public bool MatchCase { get; set; }
        public bool MatchWildcards { get; set; }
        public void ClearFormatting() { }
        // On a hit the range becomes the found text, as in Word.
        public bool Execute()
        {
            string within = range.Text;
            var how = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int at = Forward ? within.IndexOf(Text, how) : within.LastIndexOf(Text, how);
            if (Text.Length == 0 || at < 0) return false;
            range.Start += at;
            range.End = range.Start + Text.Length;
            return true;
        }
    }
}
