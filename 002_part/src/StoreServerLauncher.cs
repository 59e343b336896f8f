/*
 * Starts the setup program when the marker file or the shortcut file is missing beside the
 * executable. Otherwise it reads the shortcut, takes the first URL= line, and opens that address
 * through the shell. Any exception ends in an error box, except Win32 failures with native code
 * 1223, which end silently.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class StoreServerLauncher
{
    [STAThread]
    private static void Main()
    {
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            // Either file missing sends the user to setup.
            if (!File.Exists(Path.Combine(directory, "server-configured.txt")) || !File.Exists(Path.Combine(directory, "Open OneStop.url")))
            {
                var startInfo = new ProcessStartInfo(Path.Combine(directory, "Configure OneStop Server.exe"));
                startInfo.UseShellExecute = true;
                startInfo.WorkingDirectory = directory;
                Process.Start(startInfo);
                return;
            }

            foreach (var line in File.ReadAllLines(Path.Combine(directory, "Open OneStop.url")))
            {
                // The match ignores case, and only the first matching line is used because the
                // loop always returns or throws on it.
                if (!line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Uri url;
                if (!Uri.TryCreate(line.Substring(4), UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) || url.UserInfo.Length != 0 || url.PathAndQuery != "/" || url.Fragment.Length != 0)
                {
                    throw new InvalidDataException("The saved server address is invalid.");
                }
                // Mono on Linux does not hand addresses to the desktop's opener itself, so xdg-open is named.
                var browserStart = Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", url.AbsoluteUri) : new ProcessStartInfo(url.AbsoluteUri);
                browserStart.UseShellExecute = true;
                Process.Start(browserStart);
                return;
            }
            // This is reached when no line starts with URL=, and also when the file is empty.
            throw new InvalidDataException("The saved server address is missing.");
        }
        catch (Win32Exception ex)
        {
            // Any Win32 failure from either Process.Start call is shown unless its native code is
            // 1223.
            if (ex.NativeErrorCode != 1223)
            {
                ShowError(ex.Message);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private static void ShowError(string message)
    {
        MessageBox.Show(message, "Open OneStop Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
