// Stand-in for Outlook's item window (no Office here): a plain form with the item's fields and
// its body text, whose editor is the Word stand-in (Inspector.WordEditor).
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public class Inspector
    {
        readonly OutlookItem item;
        Form form;
        Word.Document editor;
        internal Inspector(OutlookItem item) { this.item = item; }
        public object CurrentItem => item;
        public object WordEditor { get { Window(); return editor; } }

        public void Activate()
        {
            Window().Show();
            form.Activate();
            item.Application.Active = this;
        }

        Form Window()
        {
            if (form != null && !form.IsDisposed) return form;
            form = new Form { Text = item.Subject, Size = new Size(720, 560), StartPosition = FormStartPosition.CenterScreen };
            var fields = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            void Field(string label, string value, Action<string> set)
            {
                var box = new TextBox { Text = value, Dock = DockStyle.Fill, ReadOnly = set == null };
                if (set != null) box.TextChanged += (s, e) => { try { set(box.Text); } catch (FormatException) { } };
                fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                fields.Controls.Add(box);
            }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            void Button(string text, Action click) { var b = new Button { Text = text, AutoSize = true }; b.Click += (s, e) => { click(); form.Close(); }; buttons.Controls.Add(b); }
            Button("Close", () => { });
            if (item is MailItem m)
            {
                bool received = m.ReceivedTime != default(DateTime);
                if (received) Field("From", m.SenderName + " <" + m.SenderEmailAddress + ">", null);
                Field("To", m.To, v => m.To = v);
                Field("CC", m.CC, v => m.CC = v);
                if (!received) Button("Send", m.Send);
            }
            Field("Subject", item.Subject, v => form.Text = item.Subject = v);
            if (item is AppointmentItem a)
            {
                Field("Location", a.Location, v => a.Location = v);
                Field("Start", a.Start.ToString("g"), v => a.Start = DateTime.Parse(v));
                Field("End", a.End.ToString("g"), v => a.End = DateTime.Parse(v));
                Field("Attendees", a.RequiredAttendees, v => a.Recipients.SetText(false, v));
                Button("Save", a.Save);
            }
            if (item is MailItem mail && mail.Attachments.Count > 0)
                Field("Attachments", string.Join("; ", mail.Attachments.Select(x => x.FileName)), null);
            var body = new RichTextBox { Dock = DockStyle.Fill, Text = item.Body, HideSelection = false };
            body.TextChanged += (s, e) => item.Body = body.Text;
            item.Box = body;
            editor = new Word.Document(body);
            form.Controls.Add(body);
            form.Controls.Add(fields);
            form.Controls.Add(buttons);
            // Closing never asks whether to save, because every edit has already been written into
            // the item as it was typed. Outlook instead prompts to save or discard the changes to
            // an edited item.
            form.FormClosed += (s, e) => { item.Box = null; if (item.Application.Active == this) item.Application.Active = null; };
            return form;
        }
    }
}
