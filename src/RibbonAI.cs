/*
 * Supplies Office with the add-in's custom ribbon through COM callbacks. Office fetches the ribbon
 * XML from an embedded resource, hands over the ribbon UI in Ribbon_Load, and then asks for
 * labels, screentips and the button image, which depend on ThisAddIn.UiLanguage. The static
 * instance and stored ribbon let RefreshLabels invalidate the ribbon after a language change. The
 * button click forwards to the add-in's task pane toggle.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using stdole;

namespace OutlookAIAssistant
{
    /// <summary>
    /// Office calls the ribbon callbacks named in the XML through COM, so the class must be
    /// COM-visible.
    /// </summary>
    [ComVisible(true)]
    public class RibbonAI : IRibbonExtensibility
    {
        private IRibbonUI ribbon;
        /// <summary>
        /// Holds the most recently constructed instance so the static RefreshLabels can reach the
        /// loaded ribbon.
        /// </summary>
        private static RibbonAI _instance;

        public RibbonAI()
        {
            _instance = this;
        }

        public string GetCustomUI(string ribbonID)
        {
            // The ribbonID is ignored, so every ribbon type gets the same XML.
            return GetResourceText("OutlookAIAssistant.RibbonAI.xml");
        }

        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
        }

        public string GetLabel(IRibbonControl control)
        {
            // Only the exact value "en" selects English; any other value, including null, gives
            // German.
            bool en = ThisAddIn.UiLanguage == "en";
            switch (control.Id)
            {
                case "tabAI":   return en ? "AI Assistant" : "KI-Assistent";
                case "grpAI":   return en ? "Actions" : "Aktionen";
                case "btnAI":   return en ? "AI Assistant" : "KI-Assistent";
                default:        return en ? "AI Assistant" : "KI-Assistent";
            }
        }

        public string GetScreentip(IRibbonControl control)
        {
            return ThisAddIn.UiLanguage == "en"
                ? "Show/hide sidebar"
                : "Seitenleiste öffnen/schließen";
        }

        public static void RefreshLabels()
        {
            // Invalidate makes Office call GetLabel and GetScreentip again. Before Ribbon_Load
            // runs, this does nothing, and any error is swallowed.
            try { _instance?.ribbon?.Invalidate(); } catch { }
        }

        public void OnTogglePane(IRibbonControl control)
        {
            Globals.ThisAddIn.ToggleTaskPane();
        }

        public IPictureDisp GetButtonImage(IRibbonControl control)
        {
            try
            {
                // A missing resource gives null, and the method then returns null so the button
                // shows no image.
                var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OutlookAIAssistant.OutlookAI_Robot_white_32.png");
                if (stream != null)
                {
                    // The picture holds its own copy of the bitmap, so stream and bitmap are freed.
                    using (stream)
                    using (var bild = new System.Drawing.Bitmap(stream))
                        return AxHostConverter.ImageToIPictureDisp(bild);
                }
            }
            catch { }
            return null;
        }

        private static string GetResourceText(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            foreach (string str in assembly.GetManifestResourceNames())
                if (string.Compare(resourceName, str, StringComparison.OrdinalIgnoreCase) == 0)
                    using (StreamReader s = new StreamReader(assembly.GetManifestResourceStream(str)))
                        return s?.ReadToEnd();
            return null;
        }

        // AxHost helper to convert System.Drawing.Image → IPictureDisp
        private class AxHostConverter : System.Windows.Forms.AxHost
        {
            /// <summary>
            /// Never instantiated; it derives from AxHost only to reach the protected static
            /// GetIPictureDispFromPicture.
            /// </summary>
            private AxHostConverter() : base("") { }
            public static IPictureDisp ImageToIPictureDisp(System.Drawing.Image image)
            {
                return (IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }
    }
}
