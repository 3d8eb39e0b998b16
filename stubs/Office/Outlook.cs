// Stand-in for the Outlook object model (no Office here): the session, stores, accounts, folders
// and collections over a mailbox folder on disk (<dir>/<store>/<folder>/*.eml|*.ics).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("OutlookHost")]

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1 }
    public enum OlDefaultFolders { olFolderInbox = 6, olFolderCalendar = 9 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlAttachmentType { olByValue = 1 }
    /// <summary>
    /// olTrackingRead is 1 here because the enum lists only two members. In Outlook it is 6, so
    /// code that compares the number rather than the name behaves differently.
    /// </summary>
    public enum OlTrackingStatus { olTrackingNone, olTrackingRead }

    // Outlook collections count from 1.
    public class OlCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> List;
        internal OlCollection(IEnumerable<T> items = null) { List = items?.ToList() ?? new List<T>(); }
        public int Count => List.Count;
        public T this[int index] => List[index - 1];
        public IEnumerator<T> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Stores : OlCollection<Store> { }
    public class Accounts : OlCollection<Account> { }
    public class Selection : OlCollection<object> { internal Selection(IEnumerable<object> items) : base(items) { } }

    public class Application
    {
        internal Inspector Active;
        readonly Explorer explorer = new Explorer();
        public Application(string mailboxDir) { Session = new NameSpace(this, mailboxDir); }
        public NameSpace Session { get; }
        /// <summary>
        /// The type argument is ignored and the one session comes back, whereas Outlook supports
        /// only "MAPI" there.
        /// </summary>
        public NameSpace GetNamespace(string type) => Session;
        public Explorer ActiveExplorer() => explorer;
        public Inspector ActiveInspector() => Active;
        public dynamic CreateItem(OlItemType type) =>
            type == OlItemType.olMailItem ? (OutlookItem)new MailItem(this) : new AppointmentItem(this);
    }

    public class NameSpace
    {
        internal NameSpace(Application app, string dir)
        {
            foreach (var d in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
                Stores.List.Add(new Store(app, d));
            foreach (var s in Stores) Accounts.List.Add(new Account { DisplayName = s.DisplayName, SmtpAddress = s.DisplayName, DeliveryStore = s });
            // A read receipt (MDN) in the mailbox marks its recipient of the original mail as read.
            var mails = Stores.SelectMany(s => s.Folders).SelectMany(f => f.List).OfType<MailItem>().ToList();
            foreach (var receipt in mails.Where(m => m.ReceiptFor != null))
                foreach (var r in mails.Where(m => m.MessageId == receipt.ReceiptFor).SelectMany(m => m.Recipients)
                    .Where(r => r.Address.Equals(receipt.SenderEmailAddress, StringComparison.OrdinalIgnoreCase)))
                { r.TrackingStatus = OlTrackingStatus.olTrackingRead; r.TrackingStatusTime = receipt.ReceivedTime; }
            var first = Accounts.FirstOrDefault();
            string name = mails.SelectMany(m => m.Recipients).FirstOrDefault(r => r.Address == first?.SmtpAddress && r.Name != r.Address)?.Name;
            CurrentUser = new Recipient(first?.SmtpAddress ?? "", name ?? Environment.UserName);
        }
        public Stores Stores { get; } = new Stores();
        public Accounts Accounts { get; } = new Accounts();
        public Recipient CurrentUser { get; }
        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder) => Stores.First().GetDefaultFolder(folder);
        /// <summary>
        /// The store id is ignored and every folder of every store is searched. An unknown id
        /// throws ArgumentException in this stub, where Outlook raises a COM error.
        /// </summary>
        public object GetItemFromID(string entryId, object storeId = null) =>
            Stores.SelectMany(s => s.Folders).SelectMany(f => f.List).FirstOrDefault(i => i.EntryID == entryId)
            ?? throw new ArgumentException("No item with EntryID " + entryId);
    }

    public class Account
    {
        public string DisplayName { get; internal set; }
        public string SmtpAddress { get; internal set; }
        public Store DeliveryStore { get; internal set; }
    }

    public class Store
    {
        internal readonly List<MAPIFolder> Folders = new List<MAPIFolder>();
        internal Store(Application app, string dir)
        {
            DisplayName = Path.GetFileName(dir);
            this.app = app;
            foreach (var d in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal)) Folders.Add(new Folder(app, this, Path.GetFileName(d), d));
        }
        readonly Application app;
        public string DisplayName { get; }
        /// <summary>
        /// StoreID is the store's folder name here, not the long hexadecimal id that Outlook gives.
        /// </summary>
        public string StoreID => DisplayName;
        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder) =>
            Folder(folder == OlDefaultFolders.olFolderInbox ? "Inbox" : "Calendar", false)
            ?? throw new InvalidOperationException(DisplayName + " has no " + folder);
        // The folder of that name; made (in memory only) when asked to.
        internal MAPIFolder Folder(string name, bool make)
        {
            var f = Folders.FirstOrDefault(x => x.Name == name);
            if (f == null && make) Folders.Add(f = new Folder(app, this, name));
            return f;
        }
    }

    public class MAPIFolder
    {
        internal readonly List<OutlookItem> List = new List<OutlookItem>();
        internal readonly Application App;
        internal MAPIFolder(Application app, Store store, string name, string dir)
        {
            App = app; Store = store; Name = name;
            if (dir == null) return;
            foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                string id = store.DisplayName + "/" + Name + "/" + Path.GetFileName(file);
                if (file.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)) Add(MailItem.Load(app, file, id));
                else if (file.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
                    foreach (var a in AppointmentItem.Load(app, file, id)) Add(a);
            }
        }
        public string Name { get; }
        public Store Store { get; }
        public Items Items => new Items(this, List);
        internal void Add(OutlookItem item) { item.Parent = this; List.Add(item); }
    }

    public class Folder : MAPIFolder { internal Folder(Application app, Store store, string name, string dir = null) : base(app, store, name, dir) { } }

    public class Items : IEnumerable
    {
        readonly MAPIFolder folder;
        List<OutlookItem> list;
        int next;
        internal Items(MAPIFolder folder, IEnumerable<OutlookItem> items) { this.folder = folder; list = items.ToList(); }
        public int Count => list.Count;
        public object this[int index] => list[index - 1];
        // Set, it lists each occurrence of a series as an item of its own.
        public bool IncludeRecurrences { set { if (value) list = list.SelectMany(i => i is AppointmentItem a && a.Count > 1 ? a.Occurrences() : new[] { i }).ToList(); } }
        public void Sort(string property, object descending = null)
        {
            list = list.OrderBy(i => Filter.Value(i, property.Trim('[', ']'))).ToList();
            if (descending is true) list.Reverse();
        }
        public Items Restrict(string filter)
        {
            var f = new Filter(filter);
            return new Items(folder, list.Where(f.Matches));
        }
        public object GetFirst() { next = 0; return GetNext(); }
        public object GetNext() => next < list.Count ? list[next++] : null;
        public object Add(OlItemType type)
        {
            OutlookItem item = folder.App.CreateItem(type);
            folder.Add(item); list.Add(item);
            return item;
        }
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class Conversation
    {
        readonly List<OutlookItem> items;
        internal Conversation(IEnumerable<OutlookItem> items) { this.items = items.ToList(); }
        public Table GetTable() => new Table(items);
    }

    public class Table
    {
        readonly Queue<OutlookItem> rows;
        internal Table(IEnumerable<OutlookItem> items) { rows = new Queue<OutlookItem>(items); }
        public bool EndOfTable => rows.Count == 0;
        public Row GetNextRow() => new Row(rows.Dequeue());
    }

    // A conversation row: the only column asked for is the item's entry id.
    public class Row
    {
        readonly OutlookItem item;
        internal Row(OutlookItem item) { this.item = item; }
        public object this[object column] => item.EntryID;
    }

    public class Explorer
    {
        public Selection Selection { get; private set; } = new Selection(null);
        public MAPIFolder CurrentFolder { get; set; }
        public event Action SelectionChange;
        // Called by the host window when the user selects items in the mail list.
        public void Select(IEnumerable<object> items) { Selection = new Selection(items); SelectionChange?.Invoke(); }
    }

    public class Recipient
    {
        internal bool Cc;
        internal Recipient(string address, string name = null) { Address = address; Name = string.IsNullOrEmpty(name) ? address : name; }
        public string Name { get; }
        public string Address { get; }
        public OlTrackingStatus TrackingStatus { get; internal set; }
        public DateTime TrackingStatusTime { get; internal set; }
        public override string ToString() => Name == Address ? Address : Name + " <" + Address + ">";
    }

    public class Recipients : OlCollection<Recipient>
    {
        public Recipient Add(string name)
        {
            var r = MimeKit.MailboxAddress.TryParse(name, out var m) ? new Recipient(m.Address, m.Name) : new Recipient(name);
            List.Add(r);
            return r;
        }
        public void Remove(int index) => List.RemoveAt(index - 1);
        /// <summary>
        /// Resolving here only checks that every address contains an @, and an empty list gives
        /// true. Outlook resolves each name against the address books.
        /// </summary>
        public bool ResolveAll() => List.All(r => r.Address.Contains("@"));
        internal string Text(bool cc) => string.Join("; ", List.Where(r => r.Cc == cc));
        internal void SetText(bool cc, string text)
        {
            List.RemoveAll(r => r.Cc == cc);
            foreach (var part in (text ?? "").Split(';', ','))
                if (part.Trim().Length > 0) Add(part.Trim()).Cc = cc;
        }
    }

    public class Attachment
    {
        internal readonly byte[] Data;
        internal Attachment(string fileName, byte[] data) { FileName = fileName; Data = data; }
        public string FileName { get; }
        public void SaveAsFile(string path) => File.WriteAllBytes(path, Data);
    }

    public class Attachments : OlCollection<Attachment>
    {
        /// <summary>
        /// The type and position arguments are ignored in this stub. Outlook uses type for the kind
        /// of attachment and position for its place in the body.
        /// </summary>
        public Attachment Add(string path, object type = null, object position = null, object displayName = null)
        {
            var a = new Attachment(displayName as string ?? Path.GetFileName(path), File.ReadAllBytes(path));
            List.Add(a);
            return a;
        }
    }
}
