using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Motif
{
    /// <summary>
    /// The panel window, one per Revit session. Owned by Revit's main window so it
    /// stays above Revit and never grabs a taskbar button of its own, shown
    /// non-modally so the model is still usable while interchange is pending.
    ///
    /// Closing hides rather than disposes, so the next open shows this exact
    /// window again with its web view intact.
    /// </summary>
    internal sealed class MotifWindow : Window
    {
        private const double DEFAULT_WIDTH = 1030;
        private const double DEFAULT_HEIGHT = 680;
        private const double MINIMUM_SIZE = 480;
        private const string BOUNDS_KEY = "window_bounds";
        private const string RUNTIME_DOWNLOAD_URL =
                "https://developer.microsoft.com/microsoft-edge/webview2/";

        /// <summary>Installed per document, before any page script runs. Replaces the
        /// sketchup host object with a postMessage round-trip: no HostObject interop,
        /// no per-call COM dispatch, and no second window for a host object to live on.</summary>
        private const string SHIM_SCRIPT =
                "window.sketchup={host:function(json){window.chrome.webview.postMessage(json)}};"
                + "window.chrome.webview.addEventListener('message',function(event){"
                + "if(window.__sketchupHost)window.__sketchupHost.receive(event.data)});";

        private static MotifWindow current;

        /// <summary>
        /// Used only to pull the packaged WebView2Loader.dll into the process before WebView2 looks
        /// for it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        private readonly WebView2 webView = new WebView2();
        private readonly RevitQueue queue;
        private readonly HostBridge bridge;
        private bool shuttingDown;

        private MotifWindow(UIApplication application)
        {
            queue = RevitQueue.Create();
            // dialog.close only hides, so the page and its state survive until the next Open.
            bridge = new HostBridge(queue, Hide);
            // Run once per window creation, which means once per Revit session in practice.
            LocalOps.DeleteStaleTempFiles();

            Title = "Motif";
            Icon = Application.LoadIcon("motif-32.png");
            Content = webView;
            ShowInTaskbar = false;
            MinWidth = MINIMUM_SIZE;
            MinHeight = MINIMUM_SIZE;

            WindowInteropHelper interop = new WindowInteropHelper(this);
            // Setting the Win32 owner keeps the panel above Revit and out of the taskbar, without
            // needing a WPF owner window.
            interop.Owner = application.MainWindowHandle;

            ApplyRememberedBounds();
            // CoreWebView2 is created once the window is loaded, which needs a window handle;
            // creating it earlier is not attempted.
            Loaded += async (sender, e) => await InitializeAsync();
        }

        /// <summary>Shows the shared panel, creating it on first use. Must run on
        /// the Revit thread, because <see cref="RevitQueue" /> captures it here
        /// rather than at add-in load.</summary>
        public static void Open(UIApplication application)
        {
            if (current == null)
            {
                current = new MotifWindow(application);
            }
            current.Show();
            // Show alone does not restore a minimised window, so the state is reset explicitly.
            if (current.WindowState == WindowState.Minimized)
            {
                current.WindowState = WindowState.Normal;
            }
            current.Activate();
        }

        /// <summary>Revit process end only; the window is not disposed on ordinary
        /// close. Closing here releases the web view and the Revit queue.</summary>
        public static void Shutdown()
        {
            if (current == null)
            {
                return;
            }
            current.shuttingDown = true;
            current.Close();
            current = null;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Bounds are saved on every close, while the window is still visible, before Hide
            // makes SaveBounds skip.
            SaveBounds();
            if (!shuttingDown)
            {
                // An ordinary close is turned into a hide so the web view and queue survive; only
                // Shutdown and Abandon set the flag that lets the close go through.
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Must run before EnsureCoreWebView2Async, which is when the loader DLL is
                // resolved.
                PreloadLoader();
                // CreationProperties only take effect if set before the core web view is created.
                webView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = HostSettings.WebViewDataDirectory
                };
                await webView.EnsureCoreWebView2Async();
                CoreWebView2 core = webView.CoreWebView2;
                core.Settings.AreDevToolsEnabled = HostSettings.IsDevelopment;
                core.Settings.IsStatusBarEnabled = false;
                // Host objects stay off; the page talks only through the postMessage shim.
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.IsWebMessageEnabled = true;

                // Registered before Navigate so the shim exists before the first page script runs.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(SHIM_SCRIPT);
                core.WebMessageReceived += OnWebMessage;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;

                core.Navigate(HostSettings.StartUrl);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Close runs here before any message box, so a failed start leaves no window
                // behind and the next Open builds a new one.
                Abandon();
                MessageBoxResult answer = MessageBox.Show(
                        "Motif needs the Microsoft Edge WebView2 runtime, which is not installed.\n\n"
                            + "Open the download page now?\n" + RUNTIME_DOWNLOAD_URL,
                        "Motif", MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (answer == MessageBoxResult.Yes)
                {
                    LocalOps.OpenUrl(RUNTIME_DOWNLOAD_URL);
                }
            }
            catch (Exception error)
            {
                Abandon();
                MessageBox.Show("Motif could not start its web view.\n\n" + error.Message,
                        "Motif", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Runs only on a real close, since every ordinary close is cancelled in OnClosing.
            webView.Dispose();
            queue.Dispose();
            base.OnClosed(e);
        }

        /// <summary>Gives up before the window is ever shown, so Revit does not retain
        /// a dead dialog. Setting shuttingDown is what lets Close actually close.</summary>
        private void Abandon()
        {
            shuttingDown = true;
            current = null;
            Close();
        }

        /// <summary>
        /// The origin check is the whole security story on this host: anything that
        /// gets a page here gets full control of Revit. Top-level navigations get the
        /// same check by being cancelled and moved to the default browser.
        ///
        /// The reply is only posted while the web view still shows the allowed origin.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Messages from any other origin are dropped without any reply.
                if (!HostSettings.IsAllowedOrigin(e.Source))
                {
                    return;
                }
                string request = e.TryGetWebMessageAsString();
                string reply = await bridge.HandleAsync(request);
                // The origin is checked again after the await, since the page may have navigated
                // while the op ran; a reply is never posted to a different origin.
                if (reply == null || webView.CoreWebView2 == null
                        || !HostSettings.IsAllowedOrigin(webView.Source.ToString()))
                {
                    return;
                }
                webView.CoreWebView2.PostWebMessageAsString(reply);
            }
            catch (Exception)
            {
                // One bad message must not take the window down with it.
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigations within the allowed origin stay in the panel; everything else is
            // cancelled and handed to the default browser.
            if (HostSettings.IsAllowedOrigin(e.Uri))
            {
                return;
            }
            // Includes 'about:blank' and every other non-origin target, by design.
            e.Cancel = true;
            // OpenExternally swallows failures, so a non-https target is simply dropped.
            OpenExternally(e.Uri);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled so WebView2 never opens a popup window of its own.
            e.Handled = true;
            OpenExternally(e.Uri);
        }

        /// <summary>Falls back on Process.Start with shell execute so the default
        /// browser takes over.</summary>
        private static void OpenExternally(string url)
        {
            try
            {
                LocalOps.OpenUrl(url);
            }
            catch (Exception)
            {
                // No handler, or not a plain https url: the same outcome either way.
            }
        }

        /// <summary>The remembered bounds are only applied if they are plausibly on a
        /// screen that still exists (a monitor since unplugged must not strand the
        /// panel off-screen) and at least a usable minimum size.</summary>
        private void ApplyRememberedBounds()
        {
            Width = DEFAULT_WIDTH;
            Height = DEFAULT_HEIGHT;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Stored as "left,top,width,height" rounded to whole numbers, e.g. "120,80,1030,680";
            // anything else keeps the centred defaults.
            string remembered = LocalOps.StoreRead(BOUNDS_KEY) ?? "";
            string[] parts = remembered.Split(',');
            double[] bounds = new double[4];
            if (parts.Length != 4)
            {
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out bounds[i]))
                {
                    return;
                }
            }

            // At least 40 units of the window must overlap the virtual screen horizontally, and
            // the top edge must lie inside it, so the title bar stays reachable.
            bool onScreen = bounds[0] + bounds[2] > SystemParameters.VirtualScreenLeft + 40
                    && bounds[0] < SystemParameters.VirtualScreenLeft
                            + SystemParameters.VirtualScreenWidth - 40
                    && bounds[1] >= SystemParameters.VirtualScreenTop
                    && bounds[1] < SystemParameters.VirtualScreenTop
                            + SystemParameters.VirtualScreenHeight - 40;
            if (!onScreen || bounds[2] < MINIMUM_SIZE || bounds[3] < MINIMUM_SIZE)
            {
                return;
            }
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds[0];
            Top = bounds[1];
            Width = bounds[2];
            Height = bounds[3];
        }

        private void SaveBounds()
        {
            // Minimised, maximised or hidden sizes are not saved, so restoring never brings back
            // an odd size.
            if (WindowState != WindowState.Normal || !IsVisible)
            {
                return;
            }
            try
            {
                // Formatted with the invariant culture to match the invariant parsing in
                // ApplyRememberedBounds.
                string value = string.Join(",", new[] { Left, Top, Width, Height }
                        .Select(number => number.ToString("0",
                                CultureInfo.InvariantCulture)));
                LocalOps.StoreWrite(BOUNDS_KEY, value);
            }
            catch (Exception)
            {
                // Losing the window position is not worth reporting.
            }
        }

        /// <summary>Loads WebView2Loader.dll from the copy packaged next to the plugin
        /// DLL. No-op when the file is absent.</summary>
        private static void PreloadLoader()
        {
            string loader = Path.Combine(HostSettings.AssemblyDirectory,
                    "runtimes", "win-x64", "native", "WebView2Loader.dll");
            if (File.Exists(loader))
            {
                // The handle is never freed, so the loader stays in the process for the rest of
                // the session.
                LoadLibrary(loader);
            }
        }

    }
}
