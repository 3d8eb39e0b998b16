// Stand-in for Outlook as the add-in's host (no Office here): loads the add-in the way Outlook
// does (construct, Initialize, Startup) over a mailbox folder and shows an explorer window with
// the ribbon from GetCustomUI, the folder and mail list, and the add-in's task panes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public class Host : IServiceProvider
    {
        public Outlook.Application Application { get; private set; }
        public Factory Factory { get; } = new Factory();
        public OutlookAIAssistant.ThisAddIn AddIn { get; private set; }
        public HostWindow Window { get; private set; }
        public object GetService(Type type) => type == typeof(Outlook.Application) ? Application : null;

        // Loads the add-in over the mailbox and builds the (not yet shown) explorer window.
        public static Host Start(string mailboxDir)
        {
            var host = new Host { Application = new Outlook.Application(mailboxDir) };
            host.AddIn = new OutlookAIAssistant.ThisAddIn(host.Factory, host);
            host.AddIn.Load();
            host.Window = new HostWindow(host);
            return host;
        }

        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var host = Start(args.Length > 0 ? args[0] : "mailbox");
            System.Windows.Forms.Application.Run(host.Window);
            host.AddIn.Unload();
        }
    }

    public class HostWindow : Form, IRibbonUI
    {
        readonly object ribbon;
        readonly List<(Control control, XElement xml)> ribbonControls = new List<(Control, XElement)>();
        readonly ToolTip tips = new ToolTip();
        public ListView Mails { get; } = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        public TreeView Folders { get; } = new TreeView { Dock = DockStyle.Left, Width = 240, HideSelection = false };
        public FlowLayoutPanel Ribbon { get; } = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(235, 240, 248) };

        public HostWindow(Host host)
        {
            Text = "Outlook (stand-in)";
            StartPosition = FormStartPosition.Manual; Bounds = Screen.PrimaryScreen.WorkingArea;   // fills the screen it starts on
            var explorer = host.Application.ActiveExplorer();
            Mails.Columns.Add("From", 200); Mails.Columns.Add("Subject", 420); Mails.Columns.Add("Date", 140);
            Mails.SelectedIndexChanged += (s, e) => explorer.Select(Mails.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag));
            Mails.DoubleClick += (s, e) => (Mails.SelectedItems.Count > 0 ? Mails.SelectedItems[0].Tag as Outlook.OutlookItem : null)?.Display();
            foreach (var store in host.Application.Session.Stores)
            {
                var node = Folders.Nodes.Add(store.DisplayName);
                foreach (var folder in store.Folders) node.Nodes.Add(new TreeNode(folder.Name) { Tag = folder });
            }
            Folders.ExpandAll();
            Folders.NodeMouseClick += (s, e) => ShowFolder(explorer, e.Node.Tag as Outlook.MAPIFolder);
            Controls.Add(Mails);
            Controls.Add(Folders);
            foreach (var pane in host.Factory.TaskPanes ?? new Microsoft.Office.Tools.CustomTaskPaneCollection()) Controls.Add(pane.Control);
            Controls.Add(Ribbon);
            ribbon = host.AddIn.RibbonExtensibility;
            if (ribbon != null) BuildRibbon(XDocument.Parse(((IRibbonExtensibility)ribbon).GetCustomUI("Microsoft.Outlook.Explorer")).Root);
            Folders.SelectedNode = Folders.Nodes.Count > 0 ? Folders.Nodes[0].Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == "Inbox") : null;
            ShowFolder(explorer, Folders.SelectedNode?.Tag as Outlook.MAPIFolder);
        }

        void ShowFolder(Outlook.Explorer explorer, Outlook.MAPIFolder folder)
        {
            if (folder == null) return;
            explorer.CurrentFolder = folder;
            Mails.Items.Clear();
            var rows = new List<(DateTime date, ListViewItem row)>();
            foreach (var item in folder.Items)
            {
                if (item is Outlook.MailItem m) rows.Add((m.ReceivedTime, new ListViewItem(new[] { m.SenderName, m.Subject, m.ReceivedTime.ToString("g") }) { Tag = m }));
                if (item is Outlook.AppointmentItem a) rows.Add((a.Start, new ListViewItem(new[] { a.Organizer, a.Subject, a.Start.ToString("g") }) { Tag = a }));
            }
            Mails.Items.AddRange(rows.OrderByDescending(r => r.date).Select(r => r.row).ToArray());
            explorer.Select(new object[0]);
        }

        // The tab, its groups and buttons; labels, tips and images come from the ribbon callbacks.
        void BuildRibbon(XElement ui)
        {
            foreach (var e in ui.Descendants())
            {
                string kind = e.Name.LocalName;
                // Only tab, group and button elements become controls, and other ribbon elements
                // that Office renders, such as menus, are skipped. Buttons nested inside skipped
                // elements still appear, flat in the row.
                Control c = kind == "button" ? new Button { AutoSize = true, Height = 56, TextImageRelation = TextImageRelation.ImageAboveText }
                    : kind == "tab" || kind == "group" ? new Label { AutoSize = true, Font = new Font(Font, kind == "tab" ? FontStyle.Bold : FontStyle.Regular), Padding = new Padding(6, 20, 6, 0) }
                    : null;
                if (c == null) continue;
                if (Call(e, "onAction") != null) c.Click += (s, a) => Callback(e, "onAction");
                // The image is fetched only here. Unlike Office, Invalidate does not call getImage
                // again.
                if (Call(e, "getImage") != null && Callback(e, "getImage") is Image image) ((Button)c).Image = image;
                ribbonControls.Add((c, e));
                Ribbon.Controls.Add(c);
            }
            RefreshRibbon();
            if (Call(ui, "onLoad") is string onLoad) ribbon.GetType().GetMethod(onLoad).Invoke(ribbon, new object[] { this });
        }

        static string Call(XElement e, string attribute) => (string)e.Attribute(attribute);

        object Callback(XElement e, string attribute) =>
            ribbon.GetType().GetMethod(Call(e, attribute)).Invoke(ribbon, new object[] { new RibbonControl((string)e.Attribute("id")) });

        // IRibbonUI: re-reads every label and screentip.
        void IRibbonUI.Invalidate() => RefreshRibbon();
        void RefreshRibbon()
        {
            foreach (var (c, e) in ribbonControls)
            {
                c.Text = Call(e, "getLabel") != null ? (string)Callback(e, "getLabel") : Call(e, "label");
                if (Call(e, "getScreentip") != null) tips.SetToolTip(c, (string)Callback(e, "getScreentip"));
            }
        }

        class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id) { Id = id; }
            public string Id { get; }
        }
    }
}
