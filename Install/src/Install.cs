/*
 * Looks for the setup executable in a fixed folder beside this launcher's own directory. If it is
 * there, the launcher starts it with the launcher's own arguments re-quoted. If it is missing, the
 * user sees one of two extraction hints and the launcher exits with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// The download is: [Install Seltabex Bell.exe] + ["Seltabex Bell setup files"/ZalsaVex.exe].
// This tiny program just starts the real setup sitting beside it, handing
// your answers along.
static class Install
{
    const string Folder = "Seltabex Bell setup files";

    [STAThread]
    static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string setup = Path.Combine(here, Folder, "ZalsaVex.exe");

        if (!File.Exists(setup))
        {
            // A base path containing "\Temp\" in any case selects the message telling the user to
            // extract the ZIP first.
            bool zipped = here.IndexOf("\\Temp\\", StringComparison.OrdinalIgnoreCase) >= 0;
            MessageBox.Show(
                zipped
                    ? "Seltabex Bell has to be extracted first.\n\n" +
                      "Close this, right-click the ZIP you downloaded, choose " +
                      "\"Extract All\", then open \"Install Seltabex Bell\" in the " +
                      "folder that appears."
                    : "The \"" + Folder + "\" folder is missing next to this file.\n\n" +
                      "Extract the whole ZIP again, then open \"Install Seltabex Bell\".",
                "Seltabex Bell",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return 1;
        }

        ProcessStartInfo psi = new ProcessStartInfo(setup);
        psi.UseShellExecute = false;
        // Relative paths used by setup resolve against its own folder.
        psi.WorkingDirectory = Path.GetDirectoryName(setup);
        // Each argument is wrapped in quotes with inner quotes escaped and the backslashes before a
        // quote doubled, so say "hi becomes "say \"hi", C:\dir\ becomes "C:\dir\\", and an empty
        // argument survives as "".
        psi.Arguments = string.Join(" ", Array.ConvertAll(args,
            a => "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""));

        try
        {
            Process.Start(psi);
            // Returns 0 once setup starts, without waiting for it or passing on its exit code.
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Setup couldn't start: " + ex.Message, "Seltabex Bell");
            return 1;
        }
    }
}
