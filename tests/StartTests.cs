/*
 * Checks that the first session yields a pane with one widget per catalog entry, ribbon XML wired
 * to OnTogglePane, and a ribbon button that hides and shows the pane.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace OutlookAIAssistant.Tests
{
    // The start: the host stand-in loads the add-in as Outlook does.
    [Collection("Pane")]
    public class StartTests
    {
        [Fact]
        public void HostLoadsAddInWithPaneAndRibbonToggle()
        {
            using (var sitzung = new Sitzung())
            {
                var pane = sitzung.Pane;
                var catalog = (System.Collections.IEnumerable)typeof(AITaskPane).GetField("ButtonCatalog", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // 18 catalog entries and 18 widgets, one widget for each entry.
                Assert.Equal(18, catalog.Cast<object>().Count());
                Assert.Equal(18, sitzung.Widgets.Count);

                string xml = sitzung.Host.AddIn.RibbonExtensibility.GetCustomUI("Microsoft.Outlook.Explorer");
                Assert.Contains("onAction=\"OnTogglePane\"", xml);
                var taskPane = sitzung.Host.Factory.TaskPanes.First();
                // Read rather than assumed, so two clicks must restore whatever state the pane
                // had.
                bool sichtbar = taskPane.Visible;
                Sitzung.Ui(() => sitzung.RibbonButton().PerformClick());
                Assert.Equal(!sichtbar, taskPane.Visible);
                Sitzung.Ui(() => sitzung.RibbonButton().PerformClick());
                Assert.Equal(sichtbar, taskPane.Visible);
            }
        }
    }
}
