/*
 * Starts one shared run for every test class: a temporary root with config, home and registry
 * redirected, a copy of the sample mailbox, a random key and archive login, VendorServer.exe under
 * mono on a free port, and a config.json pointing at it. The host then runs on its own STA thread,
 * and the static host field is set only when its window has been shown. Later instances just close
 * stray forms. Ui marshals work onto that window's thread, Warten polls it, and Fenster, KnopfIn,
 * Druecken and Alle find forms and buttons by their text. Parallel test runs are turned off so no
 * two tests drive the single pane at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OutlookAIAssistant.Tests
{
    // One add-in per process (Globals.ThisAddIn is write-once): the host stand-in and the server
    // stand-in are started once, on a copy of the sample mailbox, with a UI thread of their own.
    public sealed class Sitzung : IDisposable
    {
        /// <summary>
        /// Lock that lets only one constructor run the start.
        /// </summary>
        static readonly object Sperre = new object();
        /// <summary>
        /// Set only from the window's Shown handler, so non-null means the explorer window is up.
        /// </summary>
        static OutlookHost.Host host;
        /// <summary>
        /// Written once by Starten and read by tests: key, archive login, mailbox copy, config path
        /// and server base URL.
        /// </summary>
        public static string Schluessel, ArchivBenutzer, ArchivPasswort, Postfach, Konfig, ServerUrl;
        static Process server;
        /// <summary>
        /// Lines of server output, added from the process's output thread; readers lock the list as
        /// well.
        /// </summary>
        public static readonly List<string> ServerLog = new List<string>();
        /// <summary>
        /// Keeps the first start error so later constructors throw at once.
        /// </summary>
        static Exception startFehler;

        public OutlookHost.Host Host => host;
        /// <summary>
        /// The control inside the host's first task pane.
        /// </summary>
        public AITaskPane Pane => (AITaskPane)Host.Factory.TaskPanes.First().Control;
        /// <summary>
        /// Maps each catalog id to its widget in the pane's top panel.
        /// </summary>
        public Dictionary<string, Control> Widgets => Feld<Dictionary<string, Control>>("_buttonWidgets");

        public Sitzung()
        {
            lock (Sperre)
            {
                // A failed start fails every test at once instead of starting again for each.
                if (startFehler != null) throw new InvalidOperationException("Start fehlgeschlagen", startFehler);
                // Starten runs only while host is null; a failure is stored and rethrown.
                if (host == null) try { Starten(); } catch (Exception e) { startFehler = e; throw; }
            }
            // ToList takes a copy first, because closing a form removes it from OpenForms.
            Ui(() => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != host.Window).ToList()) f.Close(); });
        }

        static void Starten()
        {
            // A fresh root per run, so config, registry and mailbox never mix with another run's.
            string wurzel = Path.Combine(Path.GetTempPath(), "oaa-tests-" + Guid.NewGuid().ToString("N"));
            // The add-in's config.json ends up under this config directory, at the path built at
            // 423.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(wurzel, "config"));
            Environment.SetEnvironmentVariable("HOME", wurzel);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(wurzel, "registry")); // HKLM of this run only
            // Walks up from the build directory to the first ancestor that holds stubs/mailbox.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "mailbox"))) repo = Path.GetDirectoryName(repo);
            Postfach = Path.Combine(wurzel, "mailbox");
            foreach (var datei in Directory.GetFiles(Path.Combine(repo, "stubs", "mailbox"), "*", SearchOption.AllDirectories))
            {
                // Keeps the path below the source mailbox, so a file at mailbox/x/y.eml is copied
                // to Postfach/x/y.eml.
                string ziel = Postfach + datei.Substring(Path.Combine(repo, "stubs", "mailbox").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                File.Copy(datei, ziel);
            }
            // Key and archive login are made up here, for this run only.
            Schluessel = Guid.NewGuid().ToString("N"); ArchivBenutzer = "u" + Guid.NewGuid().ToString("N").Substring(0, 6); ArchivPasswort = Guid.NewGuid().ToString("N");
            // Binding to port 0 gets a free port from the system, which is read and released for
            // the server.
            var frei = new TcpListener(IPAddress.Loopback, 0); frei.Start(); int port = ((IPEndPoint)frei.LocalEndpoint).Port; frei.Stop();
            ServerUrl = "http://127.0.0.1:" + port;
            // Starts the server with the mailbox copy as archive, the run's key and login, a
            // 2,000,000 monthly limit and latest build B240.
            server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --mail-archive \"{2}\" --key {3} --archive-user {4} --archive-password {5} --email tester@mail.example --limit 2000000 --latest-build B240",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServer.exe"), port, Postfach, Schluessel, ArchivBenutzer, ArchivPasswort)) { UseShellExecute = false, RedirectStandardOutput = true });
            // A null Data marks the end of the output stream and is not logged.
            server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (ServerLog) ServerLog.Add(e.Data); };
            server.BeginOutputReadLine();
            // Up to 100 tries 100 ms apart, about 10 seconds; after that the start goes on without
            // error.
            for (int i = 0; i < 100; i++) { try { new TcpClient("127.0.0.1", port).Close(); break; } catch { Thread.Sleep(100); } }

            Konfig = Path.Combine(wurzel, "config", "OutlookAIAssistant", "config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(Konfig));
            // Initial settings: server URL, key, German, pane visible and font 8, the values the
            // tests restore.
            File.WriteAllText(Konfig, "{\"ClaudeUrl\":\"" + ServerUrl + "/api/claude/proxy\",\"ApiKey\":\"" + Schluessel + "\",\"UiLanguagePref\":\"de\",\"TaskPaneVisible\":true,\"FontSize\":8}");
            var bereit = new ManualResetEventSlim();
            var faden = new Thread(() =>
            {
                OutlookHost.Host neu;
                // Created on this thread so the window and its controls belong to it.
                try { neu = OutlookHost.Host.Start(Postfach); }
                catch (Exception e) { startFehler = e; bereit.Set(); return; }
                neu.Window.Shown += (s, e) => { host = neu; bereit.Set(); };
                // Runs the message loop for the rest of the process.
                Application.Run(neu.Window);
            });
            // Windows Forms needs a single-threaded apartment.
            faden.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the process alive after the tests.
            faden.IsBackground = true;
            faden.Start();
            // Waits up to 120 seconds for Shown; a start error from the thread is rethrown here on
            // the test thread.
            Assert.True(bereit.Wait(120000), "Das Explorer-Fenster erschien nicht.");
            if (startFehler != null) throw startFehler;
        }

        /// <summary>
        /// Nothing to release per instance; the host lives for the whole process.
        /// </summary>
        public void Dispose() { }

        // The whole answer the server stand-in sent after log line ab, as its log line shows it.
        public static string GesendetSeit(int ab) => Warten(() =>
        {
            lock (ServerLog)
            {
                // The last matching line after index ab, so earlier jobs' answers are skipped.
                string zeile = ServerLog.Skip(ab).LastOrDefault(z => z.Contains("/api/claude/proxy -> 200"));
                // The payload starts 9 characters after "Zeichen) ", the length of that marker,
                // and is read as a JSON string; Warten retries for 30 seconds until such a line
                // arrives.
                return zeile == null ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<string>(zeile.Substring(zeile.IndexOf("Zeichen) ") + 9));
            }
        });

        // The Mono test host ends without running ProcessExit handlers, so the server stand-in is
        // ended when the collection's tests are done.
        [CollectionDefinition("Pane")]
        public sealed class ServerEnde : ICollectionFixture<ServerEnde>, IDisposable
        {
            /// <summary>
            /// Errors from Kill, such as a server that has already exited, are ignored.
            /// </summary>
            public void Dispose() { try { server?.Kill(); } catch { } }
        }

        /// <summary>
        /// Control.Invoke runs the delegate on the window's thread, waits, and passes back its
        /// result and any exception.
        /// </summary>
        public static T Ui<T>(Func<T> tun) => (T)host.Window.Invoke(tun);
        public static void Ui(Action tun) => host.Window.Invoke(tun);

        /// <summary>
        /// Reads a pane field of any visibility on the UI thread and casts it to T.
        /// </summary>
        public T Feld<T>(string name) => Ui(() => (T)typeof(AITaskPane).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Pane));
        public string Text(string feld) => Ui(() => Feld<Control>(feld).Text);

        /// <summary>
        /// The ribbon's first button is the add-in's toggle.
        /// </summary>
        public Button RibbonButton() => Ui(() => host.Window.Ribbon.Controls.OfType<Button>().First());

        // Selects the first mail whose subject contains the text, as the user does in the list.
        public void MailWaehlen(string betreff)
        {
            Ui(() =>
            {
                // The Inbox node below the sample account's top-level node in the folder tree.
                var folder = host.Window.Folders.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).First(n => n.Text == "Inbox" && n.Parent.Text.StartsWith("anna.schneider"));
                host.Window.Folders.SelectedNode = folder;
                // Column 1 of the mail list holds the subject; First throws when no row matches.
                var zeile = host.Window.Mails.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text.Contains(betreff));
                // Cleared first so only the target mail ends up selected.
                host.Window.Mails.SelectedItems.Clear();
                zeile.Selected = true;
            });
        }

        // Clicks a catalog button of the pane (for a row: its button).
        public void Klick(string id) => Ui(() => { var w = Widgets[id]; ((w as Button) ?? w.Controls.OfType<Button>().First()).PerformClick(); });

        /// <summary>
        /// First visible form whose title contains titel; Warten gives up after the given seconds.
        /// </summary>
        public static Form Fenster(string titel, int sekunden = 20) => Warten(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.Contains(titel)), sekunden);

        /// <summary>
        /// Runs the check on the UI thread every 100 ms until it yields a value that is neither
        /// null nor default, so a bool must be true and an int non-zero.
        /// </summary>
        public static T Warten<T>(Func<T> was, int sekunden = 30)
        {
            var ende = DateTime.Now.AddSeconds(sekunden);
            while (DateTime.Now < ende)
            {
                var wert = Ui(was);
                if (wert != null && !Equals(wert, default(T))) return wert;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Zeitüberschreitung beim Warten");
        }

        /// <summary>
        /// PerformClick runs through Invoke and waits, so a button that opens a modal dialog blocks
        /// here; such clicks are posted with BeginInvoke instead.
        /// </summary>
        public static void Druecken(Form form, string knopf) { var b = KnopfIn(form, knopf); Ui(() => b.PerformClick()); }
        /// <summary>
        /// Calls a static non-public AITaskPane method by name.
        /// </summary>
        public static object Regel(string name, params object[] args) => typeof(AITaskPane).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        /// <summary>
        /// First button in depth-first order whose text contains the given text, so a short text
        /// can also match a longer caption.
        /// </summary>
        public static Button KnopfIn(Form form, string text) => Ui(() => Alle(form).OfType<Button>().First(b => b.Text.Contains(text)));
        /// <summary>
        /// Each control followed by all its descendants; the sequence is lazy, so it is enumerated
        /// inside Ui by its callers.
        /// </summary>
        public static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));
    }
}
