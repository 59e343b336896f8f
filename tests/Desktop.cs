using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Stands in for the user: answers message boxes, fills dialogs and reads what the system opener was given.</summary>
static class Desktop
{
    // Named by the process, so the test's application domains share them.
    static readonly string opened = Path.Combine(Path.GetTempPath(), "opened-" + Process.GetCurrentProcess().Id);
    static System.Windows.Forms.Timer answering;

    static Desktop()
    {
        // xdg-open hands web addresses to the program named by BROWSER.
        var browser = opened + ".sh";
        File.WriteAllText(browser, "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        Process.Start("chmod", "+x '" + browser + "'").WaitForExit();
        Environment.SetEnvironmentVariable("BROWSER", browser);
    }

    public static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Until the next call, records each message box as "caption: text" and closes it with the answer; a dialog with a text box gets the input and its button pressed.</summary>
    public static List<string> Answer(DialogResult answer, string input = null)
    {
        var seen = new List<string>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text != null) { seen.Add(form.Text + ": " + text.GetValue(form)); form.DialogResult = answer; }
                else if (input != null && All(form).OfType<TextBox>().Any()) { All(form).OfType<TextBox>().First().Text = input; All(form).OfType<Button>().First().PerformClick(); }
            }
        };
        answering?.Dispose();
        (answering = timer).Start();
        return seen;
    }

    public static string Opened()
    {
        Until(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
        var address = File.ReadAllText(opened).Trim();
        File.Delete(opened);
        return address;
    }

    public static IEnumerable<Control> All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

    public static void Until(Func<bool> done)
    {
        var end = DateTime.Now.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
