/*
 * Fills the restart confirmation panel: the undo flag picks rollback or install wording for the
 * heading, explanation and button, and the two fonts style the heading and the remaining text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Midnight;

internal partial class RestartPanel : UserControl
{
    public RestartPanel(bool undo, string version, FontFamily title, FontFamily tall)
    {
        // Must run first, because the named elements are only assigned once the markup is loaded.
        InitializeComponent();
        Heading.FontFamily = title;
        Section.FontFamily = Cancel.FontFamily = Restart.FontFamily = tall;
        Heading.Text = undo ? "Return to the previous version?" : "Install Midnight " + version + "?";
        Explanation.Text = undo
            ? "Seltabex will restore the last backup and skip version " + version + " on future checks. Your preferences stay in place."
            : "Seltabex will save the current version for rollback and keep your preferences.";
        Restart.Content = undo ? "Roll back and restart" : "Install and restart";
    }
}
