/*
 * Tests MailWindow against a loopback HTTPS server that answers every request with the same
 * four-link page and records each request's path and user agent. Each test gets a fresh XDG data
 * folder for the saved server and profiles. Windows open under a WinForms synchronization context,
 * and the tests drive them through the address box, the buttons and link clicks, waiting on the
 * status label docked at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LorviVio;
using Xunit;
using static Desktop;

public sealed class MailWindowTests : IDisposable
{
    /// <summary>
    /// The links cover each case: another origin in place, a same-origin page in a new window, a
    /// same-origin connect=accounts page in a new window, which is expected to be asked about like
    /// Away, and another origin in a new window.
    /// </summary>
    const string Page = "<title>Inbox</title><a href='https://elsewhere.test/x'>Elsewhere</a> <a href='/apps/mail?m=1' target='_blank'>Message</a> <a href='/apps/mail?connect=accounts' target='_blank'>Accounts</a> <a href='https://elsewhere.test/' target='_blank'>Away</a>";
    const string Rejected = "Enter your server's HTTPS address without a page, password or query.", Connected = "Connected · localhost";
    static readonly X509Certificate2 certificate = Certificate();
    /// <summary>
    /// Port 0 lets the system pick a free port; origin is built from the chosen one after Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly List<string> requests = new List<string>();
    readonly string origin, folder;

    public MailWindowTests()
    {
        var data = Temp();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        folder = Path.Combine(data, "WelraTro", "Mail");
        // The test server's certificate is made here and trusted by these tests alone.
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        listener.Start();
        origin = "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Stop();
        // Forms left open would be picked up by the next test's OpenForms lookups and answering
        // timer.
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
    }

    [Fact]
    public void ServerOrigin_keeps_only_an_https_origin()
    {
        Assert.Equal("https://mail.example.test:8443/", MailWindow.ServerOrigin("https://Mail.Example.test:8443").AbsoluteUri);
        // Each rejected form lacks the scheme, uses plain http, or carries user info, a query, a
        // fragment or a path, and all must give the same message.
        foreach (var bad in new[] { "mail.example.test", "http://mail.example.test/", "https://me:pw@mail.example.test/", "https://mail.example.test/?a=1", "https://mail.example.test/#a", "https://mail.example.test/apps" })
            Assert.Equal(Rejected, Assert.Throws<ArgumentException>(() => MailWindow.ServerOrigin(bad)).Message);
    }

    [Fact]
    public void Saved_address_connects_on_show_and_an_empty_one_does_not()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "server.txt"), "");
        var empty = Open();
        // An empty address gives no status change to wait for, so the test allows half a second
        // and then checks that no request reached the server.
        Thread.Sleep(500); Application.DoEvents();
        Assert.Equal("Connect to your WelraTro server. Your mail stays on that server.", Status(empty));
        Assert.Empty(requests);

        File.WriteAllText(Path.Combine(folder, "server.txt"), origin + "\n");
        var window = Open();
        Until(() => Status(window) == Connected);
        Assert.Equal("/apps/mail", requests.Single().Split(' ')[0]);
    }

    [Fact]
    public void Connect_gives_the_origin_its_own_profile_and_reports_failures()
    {
        var window = Open();
        var closed = new TcpListener(IPAddress.Loopback, 0);
        // Starting and stopping a listener yields a port that nothing listens on, so the
        // connection is refused.
        closed.Start(); closed.Stop();
        Assert.Equal("Unable to load the server. Check your connection, then choose Reload.", Connect(window, "https://localhost:" + ((IPEndPoint)closed.LocalEndpoint).Port));
        Assert.Equal(Rejected, Connect(window, "http://localhost/"));
        Assert.Equal(Connected, Connect(window, " " + origin));

        // The profile folder is named by the uppercase hex SHA-256 of the origin's UTF-8 bytes,
        // trailing slash included.
        var key = BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(origin))).Replace("-", "");
        Assert.True(Directory.Exists(Path.Combine(folder, "Profiles", key)));
        Assert.Equal(origin, File.ReadAllText(Path.Combine(folder, "server.txt")));
        Assert.EndsWith("/apps/mail Mozilla/5.0 LorviVio/1.0", requests.Single());
    }

    [Fact]
    public void Mail_Calendar_and_Reload_navigate()
    {
        var window = Open();
        Connect(window, origin);
        foreach (var step in new[] { "Calendar /apps/calendar", "Mail /apps/mail", "Reload /apps/mail" })
        {
            Find<Button>(window, step.Split(' ')[0]).PerformClick();
            Until(() => Status(window) == Connected);
            Assert.StartsWith(step.Split(' ')[1] + " ", requests.Last());
        }
        Assert.Equal(4, requests.Count);
    }

    [Fact]
    public void Link_to_another_origin_is_asked_about_and_opened_by_the_system()
    {
        var window = Open();
        Connect(window, origin);
        var boxes = Answer(DialogResult.Yes);
        Click(Find<LinkLabel>(window, "Elsewhere"));
        Assert.Equal("Open external link: Open this link in your default application?\n\nhttps://elsewhere.test/x", boxes.Single());
        Assert.Equal("https://elsewhere.test/x", Opened());
        Assert.Equal(Connected, Status(window));
        // Only Connect's request is recorded, because the link to another origin is not fetched
        // inside the window.
        Assert.Single(requests);
    }

    [Fact]
    public void New_window_opens_a_toolbarless_MailWindow_only_for_the_same_origin()
    {
        var window = Open();
        Connect(window, origin);
        var boxes = Answer(DialogResult.No);
        Click(Find<LinkLabel>(window, "Accounts"));
        Click(Find<LinkLabel>(window, "Away"));
        // Both prompts are answered No, and the last line of each box is the address that was
        // asked about.
        Assert.Equal(new[] { origin + "apps/mail?connect=accounts", "https://elsewhere.test/" }, boxes.Select(box => box.Split('\n').Last()));

        Click(Find<LinkLabel>(window, "Message"));
        var popup = Application.OpenForms.OfType<MailWindow>().Single(form => form != window);
        Until(() => requests.Count == 2);
        Assert.StartsWith("/apps/mail?m=1 ", requests.Last());
        // The popup's toolbar is the FlowLayoutPanel docked at the top.
        Assert.False(popup.Controls.OfType<FlowLayoutPanel>().Single(bar => bar.Dock == DockStyle.Top).Visible);
    }

    static MailWindow Open()
    {
        // Without this context, the stub's awaits in Navigate would resume off the UI thread
        // before touching controls.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new MailWindow();
        window.Show();
        return window;
    }

    static string Connect(MailWindow window, string address)
    {
        Find<TextBox>(window, null).Text = address;
        Find<Button>(window, "Connect").PerformClick();
        // The wait ends once the status leaves Connecting…, which covers success, load failure and
        // a rejected address alike.
        Until(() => Status(window) != "Connecting…");
        return Status(window);
    }

    static T Find<T>(Control root, string text) where T : Control { return All(root).OfType<T>().First(c => text == null || c.Text == text); }

    static string Status(Form window) { return window.Controls.OfType<Label>().Single(label => label.Dock == DockStyle.Bottom).Text; }

    static void Click(LinkLabel link)
    {
        // Raises LinkClicked through the non-public OnLinkClicked with the label's first link, as
        // a mouse click would. DoEvents then lets the resulting prompts and navigation run.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        Application.DoEvents();
    }

    /// <summary>Answers each request with Page, recording its path and user agent.</summary>
    void Serve()
    {
        while (true)
        {
            TcpClient client;
            // Stop in Dispose makes AcceptTcpClient throw, which ends this thread.
            try { client = listener.AcceptTcpClient(); } catch (Exception) { return; }
            using (client)
            using (var stream = new SslStream(client.GetStream()))
            {
                stream.AuthenticateAsServer(certificate);
                var reader = new StreamReader(stream);
                // Only the request line's path and the User-Agent header are kept. The empty line
                // ends the headers, and no request body is read.
                var path = reader.ReadLine().Split(' ')[1];
                string header, agent = "";
                while ((header = reader.ReadLine()) != "")
                    if (header.StartsWith("User-Agent:", StringComparison.OrdinalIgnoreCase)) agent = header.Substring(11).Trim();
                lock (requests) requests.Add(path + " " + agent);
                var body = Encoding.UTF8.GetBytes(Page);
                // The exact Content-Length and Connection: close let the client read the whole
                // page, and the stream is closed after each reply.
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }

    static X509Certificate2 Certificate()
    {
        var dir = Temp();
        // openssl makes a self-signed localhost key and certificate, then packs them into a
        // PKCS#12 file with password test and the PBE-SHA1-3DES and sha1 MAC settings. Reading
        // stderr to its end waits for each run to finish.
        foreach (var arguments in new[] { "req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 -keyout key.pem -out cert.pem", "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1" })
            Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }).StandardError.ReadToEnd();
        return new X509Certificate2(Path.Combine(dir, "cert.pfx"), "test");
    }
}
