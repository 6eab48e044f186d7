// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core and .WinForms) on machines without
// the Edge browser engine. It draws no page: the control is a plain Control in DefaultBackgroundColor.
// Navigation only checks the virtual host mapping; each line of standard input is raised as a message
// the page posted, and PostWebMessageAsJson writes its JSON as one line to standard output.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The folder is ignored in this stub; the real method sets where the WebView2 loader DLL
        /// is taken from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        /// <summary>
        /// Gives this stub assembly's version, whereas the real method reports the version of the
        /// installed WebView2 runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, object options)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// All three arguments are ignored here; the real method uses them to choose the browser,
        /// the user data folder and the options.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    /// <summary>
    /// Every setting here starts as false and changes nothing; in the real engine most of them
    /// default to true and change how the page behaves.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly Control owner;
        private string host, folder, current;
        private Thread input;

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// The access kind is ignored here; the real mapping enforces it for pages that load from
        /// the host.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            host = hostName;
            folder = folderPath;
        }

        // As in the real engine, the navigation events come after Navigate has returned.
        public void Navigate(string uri)
        {
            owner.BeginInvoke(new Action(() => Go(uri)));
        }

        public void Reload()
        {
            Navigate(current);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
            Console.Out.Flush();
        }

        private void Go(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            var done = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!starting.Cancel)
            {
                Uri u = new Uri(uri);
                done.IsSuccess = host != null && string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
                done.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown;
                if (done.IsSuccess)
                {
                    current = uri;
                    StartInput();
                }
            }
            NavigationCompleted?.Invoke(this, done);
        }

        // Standard input stands for the page: each line is one message it posted.
        private void StartInput()
        {
            if (input != null) { return; }
            input = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    var e = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = line };
                    try { owner.BeginInvoke(new Action(() => { e.Source = current; WebMessageReceived?.Invoke(this, e); })); }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true };
            input.Start();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the task is already finished; the real control starts the
        /// browser process from it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) { CoreWebView2 = new CoreWebView2(this); }
            return Task.FromResult(0);
        }
    }
}
