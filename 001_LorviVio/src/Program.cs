/*
 * A desktop window that keeps one embedded browser on a single HTTPS server origin. Main opens a
 * MailWindow, whose constructor builds the toolbar, restores the saved address and calls Connect
 * once the window is shown. Connect checks the address with ServerOrigin, gives each origin its
 * own browser profile, replaces any earlier view, turns off browser features and navigates.
 * Navigations and new windows that leave the origin go to External, which asks before opening
 * them, while same-origin popups open another MailWindow with its toolbar hidden.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LorviVio
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MailWindow());
        }
    }

    public sealed class MailWindow : Form
    {
        readonly string folder;
        WebView2 view;
        /// <summary>
        /// Set only in Connect, and null until then, so SameOrigin is false before the first
        /// successful connect.
        /// </summary>
        Uri origin;
        TextBox address;
        Label status;
        Button connect;
        /// <summary>
        /// Stops overlapping Connect calls, for example a click on Connect while the Shown handler
        /// is still connecting.
        /// </summary>
        bool busy;
        /// <summary>
        /// Non-null only for popup windows; Connect then navigates here instead of the mail start
        /// page.
        /// </summary>
        readonly Uri initial;

        public MailWindow(Uri entry = null)
        {
            // Holds server.txt and the Profiles subfolder.
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelraTro", "Mail");
            Text = "WelraTro Mail";
            initial = entry;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize = new Size(800, 600);
            Size = new Size(1200, 850);
            StartPosition = FormStartPosition.CenterScreen;

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), BackColor = Color.FromArgb(246, 248, 252) };
            bar.Controls.Add(new PictureBox { Image = Icon.ToBitmap(), Width = 28, Height = 28, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(4) });
            bar.Controls.Add(new Label { Text = "WelraTro server", AutoSize = true, Margin = new Padding(5, 10, 5, 5) });
            address = new TextBox { Width = 310, Margin = new Padding(5, 6, 5, 5) };
            connect = new Button { Text = "Connect", AutoSize = true };
            connect.Click += async (s, e) => { await Connect(); };
            bar.Controls.Add(address); bar.Controls.Add(connect);
            foreach (var name in new[] { "Mail", "Calendar" })
            {
                var b = new Button { Text = name, AutoSize = true };
                b.Click += (s, e) => { if (view != null && view.CoreWebView2 != null) view.CoreWebView2.Navigate(new Uri(origin, "/apps/" + name.ToLowerInvariant()).AbsoluteUri); };
                bar.Controls.Add(b);
            }
            var reload = new Button { Text = "Reload", AutoSize = true };
            reload.Click += (s, e) => { if (view != null && view.CoreWebView2 != null) view.Reload(); };
            bar.Controls.Add(reload);

            status = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(8, 5, 0, 0), Text = "Connect to your WelraTro server. Your mail stays on that server." };
            Controls.Add(status);
            Controls.Add(bar);
            Directory.CreateDirectory(folder);
            // Only an IOException while reading is ignored, which leaves the box empty.
            try { var saved = Path.Combine(folder, "server.txt"); if (File.Exists(saved)) address.Text = File.ReadAllText(saved).Trim(); } catch (IOException) { }
            if (initial != null) { address.Text = initial.GetLeftPart(UriPartial.Authority); bar.Visible = false; }
            // Connects only when an address is known.
            Shown += async (s, e) => { if (address.Text.Length > 0) await Connect(); };
        }

        public static Uri ServerOrigin(string value)
        {
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/")
                throw new ArgumentException("Enter your server's HTTPS address without a page, password or query.");
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        }

        /// <summary>
        /// Compares scheme, host and port only, so any path on the server counts as the same
        /// origin.
        /// </summary>
        bool SameOrigin(string value) { Uri uri; return Uri.TryCreate(value, UriKind.Absolute, out uri) && origin != null && uri.Scheme == origin.Scheme && uri.Host == origin.Host && uri.Port == origin.Port; }

        void External(string value)
        {
            Uri uri;
            // Schemes other than http, https and mailto are dropped without a prompt.
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeMailto)) return;
            if (MessageBox.Show(this, "Open this link in your default application?\n\n" + uri.AbsoluteUri, "Open external link", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Mono on Linux does not hand addresses to the desktop's opener itself, so xdg-open is named.
            try { Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", uri.AbsoluteUri) : new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { status.Text = "The external application could not be opened."; }
        }

        async Task Connect()
        {
            // Together with the disabled button, this makes a second call a no-op until the
            // finally block runs.
            if (busy) return;
            busy = true; connect.Enabled = false;
            try
            {
                Uri server = ServerOrigin(address.Text.Trim());
                var hash = SHA256.Create();
                // Gives 64 hex characters, so each origin gets its own profile folder and
                // reconnecting to the same origin reuses its cookies.
                string key = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(server.AbsoluteUri))).Replace("-", "");
                hash.Dispose();
                // Created before the old view is removed, so if creation fails the previous view
                // stays in place.
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(folder, "Profiles", key));
                if (view != null) { Controls.Remove(view); view.Dispose(); }
                // Assigned before the handlers are attached and navigation starts, so SameOrigin
                // checks against the new server.
                origin = server;
                view = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(view); view.BringToFront();
                // CoreWebView2 is null until this completes, so the settings and handlers below
                // must come after it.
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.UserAgent += " LorviVio/1.0";
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                view.CoreWebView2.Settings.IsWebMessageEnabled = false;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                // Every permission request is denied, with no prompt.
                view.CoreWebView2.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
                view.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                    // Cross-origin navigation is cancelled inside the view and passed to External.
                    if (!SameOrigin(e.Uri)) { e.Cancel = true; External(e.Uri); }
                    else status.Text = "Connecting…";
                };
                // A new window for the same origin opens another MailWindow on that address,
                // unless its query is exactly "?connect=accounts". That case, like a new window
                // for any other origin, is passed to External.
                view.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (SameOrigin(e.Uri) && new Uri(e.Uri).Query != "?connect=accounts") new MailWindow(new Uri(e.Uri)).Show(); else External(e.Uri); };
                view.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { status.Text = e.IsSuccess ? "Connected · " + origin.Host : "Unable to load the server. Check your connection, then choose Reload."; };
                view.CoreWebView2.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e) { status.Text = "The mail view stopped. Choose Connect to reopen it."; };
                // Saved only after the view is ready, so an address that fails to connect is not
                // remembered.
                File.WriteAllText(Path.Combine(folder, "server.txt"), origin.AbsoluteUri);
                view.CoreWebView2.Navigate((initial ?? new Uri(origin, "/apps/mail")).AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                status.Text = "Microsoft WebView2 Runtime is required.";
                if (MessageBox.Show(this, "Install Microsoft's automatically updated WebView2 Runtime, then reopen WelraTro Mail. Open Microsoft's download page?", "WebView2 required", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true });
            }
            catch (Exception error) { status.Text = error is ArgumentException ? error.Message : "Could not connect. Check the server address and WebView2 installation."; }
            finally { busy = false; connect.Enabled = true; }
        }
    }
}
