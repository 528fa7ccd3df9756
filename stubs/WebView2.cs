/*
 * Stand-in for the WebView2 control and runtime, which are a Windows browser engine that can't run
 * here. It holds only the members GamePane uses and does a plain browser's work: Navigate and Reload
 * fetch the address over HTTP without blocking the UI, Stop aborts a fetch in flight, and the
 * control paints the address and the answer's status. It runs no script and keeps no cache, so
 * clearing browsing data and DevTools calls just complete.
 */
using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    [Flags]
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 1, CacheStorage = 2 }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ConnectionAborted, OperationCanceled }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
        {
        }
    }

    public class CoreWebView2ControllerOptions
    {
        public string ProfileName { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub ignores all three arguments and returns a new environment at once, while the
        /// real CreateAsync starts the WebView2 runtime and can fail with
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions()
        {
            return new CoreWebView2ControllerOptions();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public class CoreWebView2Profile
    {
        /// <summary>
        /// This completes at once and removes nothing, while the real profile deletes the chosen
        /// kinds of browsing data before its task completes.
        /// </summary>
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            NavigationId = navigationId;
            HttpStatusCode = httpStatusCode;
            WebErrorStatus = webErrorStatus;
        }

        public ulong NavigationId { get; }
        public bool IsSuccess { get { return HttpStatusCode > 0 && HttpStatusCode < 400; } }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 control;
        private ulong lastNavigationId;
        private HttpWebRequest request;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
        }

        public bool IsMuted { get; set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
        internal string Source { get; private set; }
        internal string Status { get; private set; }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, ++lastNavigationId);
            control.OnNavigationStarting(starting);
            if (starting.Cancel) return;
            Stop();
            Source = uri;
            Fetch(starting.NavigationId);
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public void Stop()
        {
            if (request != null) request.Abort();
        }

        /// <summary>
        /// Any method name and parameters give "{}" here, while the real call sends the method to
        /// the DevTools protocol and returns its JSON result.
        /// </summary>
        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            return Task.FromResult("{}");
        }

        private async void Fetch(ulong navigationId)
        {
            var current = request = (HttpWebRequest)WebRequest.Create(Source);
            int status = 0;
            var error = CoreWebView2WebErrorStatus.Unknown;
            Status = "正在加载…";
            control.Invalidate();
            try
            {
                using (var response = (HttpWebResponse)await current.GetResponseAsync())
                    status = (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                var answer = ex.Response as HttpWebResponse;
                if (answer != null) status = (int)answer.StatusCode;
                ex.Response?.Dispose();
                error = ex.Status == WebExceptionStatus.RequestCanceled ? CoreWebView2WebErrorStatus.OperationCanceled
                    : ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : answer != null ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted;
            }
            // The await resumes on the UI thread that navigated, so the event is raised there.
            if (request == current) request = null;
            if (control.IsDisposed) return;
            Status = status > 0 ? "HTTP " + status : error.ToString();
            control.Invalidate();
            control.OnNavigationCompleted(new CoreWebView2NavigationCompletedEventArgs(navigationId, status, error));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// The environment and options are ignored and the core object is created at once, while
        /// the real control initializes the browser asynchronously and can fail.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void OnNavigationStarting(CoreWebView2NavigationStartingEventArgs e)
        {
            NavigationStarting?.Invoke(this, e);
        }

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            NavigationCompleted?.Invoke(this, e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Source + Environment.NewLine + CoreWebView2.Status,
                Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
