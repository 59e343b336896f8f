/*
 * Launcher tests copy the launcher, and for one test the setup program, into a fresh temp folder,
 * optionally with the shortcut and its marker file. Each program runs in its own application
 * domain while Desktop presses OK on every message box. The tests then check the boxes it showed
 * and the address the system opener received.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;
using static Desktop;

public sealed class LauncherTests
{
    const string Launcher = "StoreServerLauncher.exe", Setup = "Configure OneStop Server.exe";

    [Fact]
    public void Launcher_hands_the_saved_address_to_the_system_opener()
    {
        Assert.Equal("", Run(Folder("[InternetShortcut]\r\nURL=https://localhost:8443/\r\n"), Launcher));
        Assert.Equal("https://localhost:8443/", Opened());
    }

    [Fact]
    public void Launcher_starts_setup_until_an_address_is_saved()
    {
        var dir = Folder(null, Setup);
        Run(dir, Launcher);
        string started = null;
        // The launcher starts setup as a separate process, which the in-process answering timer
        // cannot reach. The test finds that process by scanning /proc for a command line
        // containing the folder path and kills it, skipping entries it cannot read.
        Until(() => (started = Directory.GetDirectories("/proc").FirstOrDefault(p => { try { return File.ReadAllText(p + "/cmdline").Contains(dir); } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; } })) != null);
        Process.GetProcessById(int.Parse(Path.GetFileName(started))).Kill();

        // Running setup in-process with the typed address makes it write the shortcut and marker,
        // so the next launcher run opens the address instead of starting setup.
        Assert.Equal("", Run(dir, Setup, "https://localhost:8443"));
        Assert.Equal("", Run(dir, Launcher));
        Assert.Equal("https://localhost:8443/", Opened());
    }

    [Fact]
    public void Launcher_shows_why_it_cannot_open_the_server()
    {
        Assert.Equal("Open OneStop Server: The saved server address is invalid.", Run(Folder("URL=https://localhost:8443/apps"), Launcher));
        Assert.Equal("Open OneStop Server: The saved server address is missing.", Run(Folder("[InternetShortcut]"), Launcher));
        // With no shortcut at all, the box carries the system message for error code 2, file not
        // found.
        Assert.Equal("Open OneStop Server: " + new Win32Exception(2).Message, Run(Folder(null), Launcher));
    }

    /// <summary>A folder holding the launcher, the given programs beside it, and the shortcut with its marker file.</summary>
    static string Folder(string shortcut, params string[] programs)
    {
        var dir = Temp();
        foreach (var program in programs.Concat(new[] { Launcher }))
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), Path.Combine(dir, program));
        if (shortcut != null)
        {
            File.WriteAllText(Path.Combine(dir, "Open OneStop.url"), shortcut);
            File.WriteAllText(Path.Combine(dir, "server-configured.txt"), "");
        }
        return dir;
    }

    /// <summary>Runs a program from that folder in its own application domain, returning the message boxes it showed.</summary>
    static string Run(string dir, string program, string input = null)
    {
        var domain = AppDomain.CreateDomain(dir, null, new AppDomainSetup { ApplicationBase = dir });
        try { return ((User)domain.CreateInstanceFromAndUnwrap(typeof(User).Assembly.Location, typeof(User).FullName)).Run(Path.Combine(dir, program), input); }
        finally { AppDomain.Unload(domain); }
    }

    public sealed class User : MarshalByRefObject
    {
        public string Run(string program, string input)
        {
            var boxes = Answer(DialogResult.OK, input);
            AppDomain.CurrentDomain.ExecuteAssembly(program);
            return string.Join("\n", boxes);
        }
    }
}
