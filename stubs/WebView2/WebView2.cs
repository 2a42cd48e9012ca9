// Stand-in for the Microsoft Edge WebView2 runtime (package Microsoft.Web.WebView2), which exists only
// on Windows. It renders nothing: it carries out navigations with HttpClient and raises their events,
// with only the members that MainForm uses. Windows builds use the real package instead.
#nullable disable
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source { get; internal set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored and the call never fails. The real control
            // starts its browser process from that environment.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void Reload()
        {
            if (Source != null)
            {
                // This stub fetches Source again through Navigate. The real control reloads
                // through CoreWebView2.Reload.
                CoreWebView2?.Navigate(Source.AbsoluteUri);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string folder = string.IsNullOrEmpty(browserExecutableFolder)
                ? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER")
                : browserExecutableFolder;
            // This stub only checks that a given folder exists, and it ignores userDataFolder. The
            // real CreateAsync also throws when no runtime is installed, and it uses
            // userDataFolder as the browser profile.
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException();
            }

            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36 Edg/120.0.0.0";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly WebView2 owner;

        internal CoreWebView2(WebView2 owner)
        {
            this.owner = owner;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<object> DocumentTitleChanged;

        // Declared only: the stand-in has no page scripts and no browser process to raise them.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

        // Called on the UI thread; the awaits come back to it, so every event is raised there.
        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                return;
            }

            bool isSuccess = false;
            try
            {
                owner.Source = new Uri(uri);
                var request = new HttpRequestMessage(HttpMethod.Get, owner.Source);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using HttpResponseMessage response = await Client.SendAsync(request);
                string page = await response.Content.ReadAsStringAsync();
                isSuccess = response.IsSuccessStatusCode;
                Match title = Regex.Match(page, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                string documentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : "";
                if (documentTitle != DocumentTitle && !owner.IsDisposed)
                {
                    DocumentTitle = documentTitle;
                    DocumentTitleChanged?.Invoke(this, null);
                }
            }
            catch (Exception)
            {
                // No network, unknown host, TLS error or an address HttpClient cannot fetch: a failed navigation.
            }

            if (!owner.IsDisposed)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = isSuccess });
            }
        }
    }
}
