/*
 * Stand-in for the WebView2 browser runtime and its WinForms control, which run only on Windows.
 * Holds only the members that LorviVio calls. Navigate really fetches the address over HTTP(S) with
 * the settings' user agent and shows the page plainly: its title (or its text) and its links, whose
 * clicks navigate again, or ask for a new window where the link has target="_blank".
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// A null userDataFolder makes Directory.CreateDirectory throw ArgumentNullException here,
    /// whereas the real CreateAsync falls back to a default folder; browserExecutableFolder is
    /// ignored.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception { }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } public bool Handled { get; set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// The real default user agent is the browser's full string, so a value built on it is
        /// shorter here than in the real browser.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0";
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        /// <summary>Creates the profile folder; the stand-in keeps nothing in it.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        readonly Control page;
        string current;
        internal CoreWebView2(Control page) { this.page = page; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        // Raised by the real browser for page scripts and crashes, which the stand-in does not have.
#pragma warning disable 67
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            current = uri;
            string html = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.UserAgent = Settings.UserAgent;
                using (var response = await request.GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    html = await reader.ReadToEndAsync();
            }
            catch (Exception) { }
            Show(html ?? "");
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = html != null });
        }

        internal void Reload() { Navigate(current); }

        void Show(string html)
        {
            const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", options);
            page.Controls.Clear();
            page.Controls.Add(new Label { AutoSize = true, Text = WebUtility.HtmlDecode(title.Success ? title.Groups[1].Value : Regex.Replace(html, "<[^>]*>", " ")).Trim() });
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", options))
            {
                var href = Regex.Match(a.Groups[1].Value, "href\\s*=\\s*[\"']([^\"']*)", options);
                Uri target;
                if (!href.Success || !Uri.TryCreate(new Uri(current), WebUtility.HtmlDecode(href.Groups[1].Value), out target)) continue;
                bool blank = Regex.IsMatch(a.Groups[1].Value, "target\\s*=\\s*[\"']_blank", options);
                var link = new LinkLabel { AutoSize = true, Text = WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "")).Trim() };
                link.LinkClicked += (s, e) => { if (blank) NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target.AbsoluteUri }); else Navigate(target.AbsoluteUri); };
                page.Controls.Add(link);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : FlowLayoutPanel
    {
        public WebView2() { FlowDirection = FlowDirection.TopDown; WrapContents = false; AutoScroll = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored, so the profile folder made by CreateAsync plays
            // no part here, unlike the real control, which runs its browser with that
            // environment's profile.
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        public void Reload() { CoreWebView2.Reload(); }
    }
}
