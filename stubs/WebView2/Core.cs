// Plain stand-in for Microsoft Edge WebView2 (Core), whose runtime is Windows-only: see README.md.
// Pages are fetched over HTTP and held as text; there is no script engine, so the page's side
// (PostWebMessageFromPage, SetFullScreenFromPage, OpenWindowFromPage) is called instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; }
    }

    public class CoreWebView2Environment
    {
        private static string loaderFolder;

        public static void SetLoaderDllFolderPath(string folderPath) => loaderFolder = folderPath;

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            await Task.Yield();
            if (!File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("WebView2Loader.dll");
            // With no folder given here or in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, this stub
            // succeeds without looking for an installed runtime, unlike WebView2, which throws
            // WebView2RuntimeNotFoundException when none is found; options is never read, so its
            // browser arguments have no effect here.
            browserExecutableFolder ??= Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (browserExecutableFolder != null && !File.Exists(Path.Combine(browserExecutableFolder, "msedgewebview2.exe")))
                throw new WebView2RuntimeNotFoundException("No WebView2 runtime in " + browserExecutableFolder);
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment();
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, Timeout = 7, CannotConnect = 12, HostNameNotResolved = 13, OperationCanceled = 14 }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// This stub returns whatever text the page side passed, unlike WebView2, which throws
        /// ArgumentException when the page posted a value that is not a string.
        /// </summary>
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            WebErrorStatus = webErrorStatus;
        }
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2
    {
        private readonly Action<string> show;
        private int navigation;

        internal CoreWebView2(Action<string> show) { this.show = show; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; private set; }
        // Scripts are kept, not run: there is no script engine.
        public List<string> DocumentCreatedScripts { get; } = new List<string>();
        public List<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            DocumentCreatedScripts.Add(javaScript);
            return Task.FromResult(DocumentCreatedScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            // This stub gives null, unlike WebView2, which gives the script's result as JSON text,
            // such as the string "null" for a script with no value.
            return Task.FromResult<string>(null);
        }

        public void Navigate(string uri) => Load(uri, null);

        public void NavigateToString(string htmlContent) =>
            Load("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)), htmlContent);

        // Like the engine, a navigation runs after the call returns, and a newer one cancels it.
        private async void Load(string uri, string html)
        {
            int id = ++navigation;
            await Task.Yield();
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            int status = 0;
            var error = CoreWebView2WebErrorStatus.Unknown;
            if (!starting.Cancel && html == null)
            {
                HttpWebResponse answer = null;
                try { answer = (HttpWebResponse)await WebRequest.CreateHttp(uri).GetResponseAsync(); }
                catch (WebException e) when (e.Response != null) { answer = (HttpWebResponse)e.Response; }
                catch (WebException e)
                {
                    error = e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                        : e.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                        : e.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;
                }
                if (answer != null)
                    using (answer)
                    using (var reader = new StreamReader(answer.GetResponseStream()))
                    {
                        status = (int)answer.StatusCode;
                        html = await reader.ReadToEndAsync();
                    }
            }
            else if (html != null) status = 200;
            if (starting.Cancel || id != navigation)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            show(html ?? "");
            if (html != null && Regex.IsMatch(html, "<title>", RegexOptions.IgnoreCase)) DocumentTitleChanged?.Invoke(this, null);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status >= 200 && status < 300, status, error));
        }

        // The page's side: what a page's script would cause.
        public void PostWebMessageFromPage(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));

        public void SetFullScreenFromPage(bool fullScreen)
        {
            ContainsFullScreenElement = fullScreen;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public CoreWebView2NewWindowRequestedEventArgs OpenWindowFromPage(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args;
        }
    }
}
