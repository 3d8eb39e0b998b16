// Stand-in for the VSTO runtime, the Office ribbon interfaces and stdole (no Office here):
// only the members the add-in and the host stand-in call.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility { string GetCustomUI(string ribbonId); }
    public interface IRibbonUI { void Invalidate(); }
    public interface IRibbonControl { string Id { get; } }
}

namespace stdole { public interface IPictureDisp { } }

namespace Microsoft.Office.Interop.Excel { public class Placeholder { } }
namespace Microsoft.Office.Interop.PowerPoint { public class Placeholder { } }
namespace Microsoft.VisualStudio.Tools.Applications.Runtime { public class Placeholder { } }

namespace Microsoft.Office.Tools.Ribbon
{
    public class RibbonFactory { }
    public class RibbonCollectionBase { protected RibbonCollectionBase(RibbonFactory factory) { } }
}

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        bool visible;
        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control; Title = title;
            control.Dock = DockStyle.Right; control.Visible = false;
        }
        public UserControl Control { get; }
        public string Title { get; }
        public int Width { get => Control.Width; set => Control.Width = value; }
        public bool Visible
        {
            get => visible;
            set { if (visible == value) return; visible = Control.Visible = value; VisibleChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler VisibleChanged;
    }

    public class CustomTaskPaneCollection : List<CustomTaskPane>
    {
        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            Add(pane);
            return pane;
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    using Microsoft.Office.Core;

    public interface IFormRegion { }

    public class FormRegionCollectionBase : List<IFormRegion>
    {
        public FormRegionCollectionBase(IList<IFormRegion> list) : base(list) { }
    }

    public class Factory
    {
        public Ribbon.RibbonFactory GetRibbonFactory() => new Ribbon.RibbonFactory();
        public CustomTaskPaneCollection TaskPanes { get; private set; }
        public CustomTaskPaneCollection CreateCustomTaskPaneCollection() => TaskPanes = new CustomTaskPaneCollection();
    }

    // Outlook loads an add-in as: construct, Initialize, raise Startup; Shutdown when it unloads.
    public abstract class OutlookAddInBase
    {
        readonly IServiceProvider services;
        IRibbonExtensibility ribbon;
        protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider) { services = serviceProvider; }
        public event EventHandler Startup, Shutdown;
        protected virtual void Initialize() { }
        /// <summary>
        /// The name is ignored here, and the host item is whatever the service provider gives for
        /// the type. VSTO looks the host item up by the name it is given.
        /// </summary>
        protected T GetHostItem<T>(string name) => (T)services.GetService(typeof(T));
        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject() => null;
        public IRibbonExtensibility RibbonExtensibility => ribbon ?? (ribbon = CreateRibbonExtensibilityObject());
        public IList<IFormRegion> GetFormRegions() => new List<IFormRegion>();
        public object GetFormRegions(object window, Type collectionType) => Activator.CreateInstance(collectionType, new List<IFormRegion>());
        public void Load() { Initialize(); Startup?.Invoke(this, EventArgs.Empty); }
        public void Unload() => Shutdown?.Invoke(this, EventArgs.Empty);
    }
}
