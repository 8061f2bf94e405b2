// Stand-in for the Revit API's application services, attributes and UI (RevitAPIUI), which no
// registry serves. RevitSession is the running Revit: ExternalEvent.Raise has it call the handler.
// The ribbon types only hold what they are given.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        private readonly List<Asset> appearanceLibrary = new List<Asset>
        {
            new Asset("Generic", new AssetProperty(Generic.GenericDiffuse), new AssetProperty(Generic.GenericBumpMap))
        };

        /// <summary>
        /// Fixed in this stub, unlike Revit, which reports the version actually running.
        /// </summary>
        public string VersionNumber { get { return "2025"; } }
        public string VersionBuild { get { return "25.0.0.0"; } }

        public IList<Asset> GetAssets(AssetType assetType)
        {
            return assetType == AssetType.Appearance ? appearanceLibrary : new List<Asset>();
        }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Stand-in only: starts Revit with a metric project of that title open, or with none.</summary>
    public static class RevitSession
    {
        public static UIApplication Current { get; private set; }

        public static UIApplication Start(string projectTitle)
        {
            var application = new ApplicationServices.Application();
            return Current = new UIApplication(application)
            {
                ActiveUIDocument = projectTitle == null ? null : new UIDocument(new Document(projectTitle, DisplayUnit.METRIC, application))
            };
        }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; internal set; }
        /// <summary>
        /// Always zero in this stub, unlike Revit, where it is the handle of Revit's main window.
        /// </summary>
        public IntPtr MainWindowHandle { get { return IntPtr.Zero; } }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class ExternalEvent : IDisposable
    {
        private IExternalEventHandler handler;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        /// <summary>The running Revit calls the handler at once, with its UIApplication.</summary>
        public void Raise()
        {
            // Revit only queues the request, returns an ExternalEventRequest and calls the handler
            // later when idle; this stub returns nothing and runs the handler within Raise.
            if (handler == null || RevitSession.Current == null) throw new InvalidOperationException("Revit is not running.");
            handler.Execute(RevitSession.Current);
        }

        public void Dispose() { handler = null; }
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel { Name = panelName };
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        public string Name { get; set; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();
        public void AddItem(PushButtonData item) { Items.Add(item); }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// This stub writes to standard error, unlike Revit, which shows a modal dialog and returns
        /// the button pressed.
        /// </summary>
        public static void Show(string title, string mainInstruction) { Console.Error.WriteLine(title + ": " + mainInstruction); }
    }
}
