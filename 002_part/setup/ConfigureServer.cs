/*
 * The launcher's setup program. It asks for the server address, then writes beside itself the
 * shortcut "Open OneStop.url" with that address on its URL= line and the marker file
 * "server-configured.txt", the two files whose presence the launcher checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class ConfigureServer
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var form = new Form { Text = "Configure OneStop Server", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, StartPosition = FormStartPosition.CenterScreen };
        var bar = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(8) };
        var address = new TextBox { Width = 310, Text = "https://" };
        var save = new Button { Text = "Save", AutoSize = true };
        save.Click += (s, e) =>
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(directory, "Open OneStop.url"), "[InternetShortcut]\r\nURL=" + address.Text.Trim() + "\r\n");
            File.WriteAllText(Path.Combine(directory, "server-configured.txt"), "");
            form.Close();
        };
        bar.Controls.Add(new Label { Text = "OneStop server address", AutoSize = true, Margin = new Padding(3, 6, 3, 3) });
        bar.Controls.Add(address);
        bar.Controls.Add(save);
        form.Controls.Add(bar);
        form.AcceptButton = save;
        Application.Run(form);
    }
}
