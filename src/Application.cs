using System;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace Motif
{
    /// <summary>The whole Motif panel is one ribbon button.</summary>
    public sealed class Application : IExternalApplication
    {
        /// <summary>
        /// The same string names the ribbon panel, labels the button and titles the error dialog.
        /// </summary>
        private const string PANEL_NAME = "Motif";

        /// <summary>Builds the tab panel.</summary>
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                RibbonPanel panel = application.CreateRibbonPanel(PANEL_NAME);
                PushButtonData button = new PushButtonData(
                        "MotifShow", PANEL_NAME,
                        HostSettings.AssemblyPath, typeof(ShowCommand).FullName)
                {
                    ToolTip =
                        "Make a Revit material from a pattern: texture, surface pattern and cut pattern."
                };
                // Both icons come from LoadIcon, which frozen-loads embedded resources; a missing
                // resource name throws and lands in the catch below, failing startup.
                button.LargeImage = LoadIcon("motif-32.png");
                button.Image = LoadIcon("motif-16.png");
                panel.AddItem(button);
                return Result.Succeeded;
            }
            catch (Exception error)
            {
                // Any failure while building the ribbon is reported once here and returns Failed
                // rather than letting the exception reach Revit.
                TaskDialog.Show(PANEL_NAME,
                        "Motif could not add its ribbon button.\n\n" + error.Message);
                return Result.Failed;
            }
        }

        /// <summary>Revit process end hook; ordinary close only hides the panel.
        ///     The window needs to survive a document switch, so real teardown
        ///     lives here.</summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            // Sets the shutdown flag before closing, so the hide-on-close path does not cancel
            // this final close.
            MotifWindow.Shutdown();
            return Result.Succeeded;
        }

        /// <summary>Embedded PNG as a frozen bitmap Revit can draw without holding
        /// the manifest stream.</summary>
        internal static BitmapImage LoadIcon(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(name))
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is what allows the using
                // block to dispose the stream before the bitmap is drawn.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Frozen bitmaps are read-only and can be used from threads other than the one
                // that created them.
                bitmap.Freeze();
                return bitmap;
            }
        }
    }
}
