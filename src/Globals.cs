/*
 * Gives the add-in static access to its single ThisAddIn instance, the Office tools factory, and
 * lazily built ribbon and form-region collections. The add-in constructor assigns Factory and
 * Initialize assigns ThisAddIn. Ribbons depends on Factory and FormRegions depends on ThisAddIn,
 * so both getters must run only after startup has set these.
 */
namespace OutlookAIAssistant {
    using System;
    
    
    /// <summary>
    ///   Provides static access to the singleton instance of objects defined in this project.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
    internal sealed class Globals {
        
        private static ThisAddIn _ThisAddIn;

        private static Microsoft.Office.Tools.Outlook.Factory _factory;

        private static ThisRibbonCollection _ThisRibbonCollection;

        private static ThisFormRegionCollection _ThisFormRegionCollection;
        
        private Globals() {
        }
        
        /// <summary>
        /// Set-once: the first non-null assignment sticks, and any later set throws
        /// NotSupportedException. Assigning null while it is still unset leaves it open.
        /// </summary>
        internal static ThisAddIn ThisAddIn {
            get {
                return _ThisAddIn;
            }
            set {
                if ((_ThisAddIn == null)) {
                    _ThisAddIn = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Same set-once rule as ThisAddIn, so the factory cannot be swapped after the constructor
        /// stores it.
        /// </summary>
        internal static Microsoft.Office.Tools.Outlook.Factory Factory {
            get {
                return _factory;
            }
            set {
                if ((_factory == null)) {
                    _factory = value;
                }
                else {
                    throw new System.NotSupportedException();
                }
            }
        }

        internal static ThisRibbonCollection Ribbons {
            get {
                // Built on first read from the factory's ribbon factory; reading this before
                // Factory is set fails on the null factory.
                if ((_ThisRibbonCollection == null)) {
                    _ThisRibbonCollection = new ThisRibbonCollection(_factory.GetRibbonFactory());
                }
                return _ThisRibbonCollection;
            }
        }

        internal static ThisFormRegionCollection FormRegions {
            get {
                // Built on first read from the add-in's form-region list, so ThisAddIn must
                // already be set.
                if ((_ThisFormRegionCollection == null)) {
                    _ThisFormRegionCollection = new ThisFormRegionCollection(ThisAddIn.GetFormRegions());
                }
                return _ThisFormRegionCollection;
            }
        }
    }
}
