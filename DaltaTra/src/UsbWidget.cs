/*
 * Fills a bar panel with removable drives and an Eject chip for each one. Open builds the status
 * line and the list, then scans off the UI thread. Each click ejects through UsbDrives, and the
 * ejecting flag, shared by every opening of the panel, allows only one eject at a time.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DaltaTra;

sealed class UsbWidget : IBarWidget {
  /// <summary>
  /// Stays true from a click until that eject finishes, even if the panel is closed and reopened in
  /// the meantime.
  /// </summary>
  bool ejecting;

  public string Id => "usb";
  public string Name => "Eject USB";
  public string Hint => "Safely remove a drive when it’s idle";
  public string Glyph => "\uE88E";

  public async void Open(Panel body, App app, Action close) {
    var status = WidgetUI.LabelText("Checking removable drives…", 14, "Dim");
    body.Children.Add(status);
    var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
    body.Children.Add(new ScrollViewer { Content = list, MaxHeight = 288, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    // Reopening the panel during an eject shows only the waiting text and builds no list.
    if (ejecting) {
      status.Text = "Waiting for Windows…";
      return;
    }
    try {
      var drives = Paths.Preview
        ? new UsbDrives.Drive[] { new("E:", "Night Shift", "example", 0), new("G:", "Archive", "example2", 1) }
        : await Task.Run(() => UsbDrives.Scan());
      status.Text = drives.Length == 0 ? "No removable drives found." : "Ejecting removes all volumes on that device.";
      foreach (var drive in drives) {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var eject = WidgetUI.Chip("Eject", "Safely eject " + drive.Letters);
        // The chip is added first and docked right, so the label added after it fills the
        // remaining width.
        DockPanel.SetDock(eject, Dock.Right);
        row.Children.Add(eject);
        row.Children.Add(WidgetUI.LabelText(drive.Label + "   " + drive.Letters, 16, "Blush"));
        list.Children.Add(row);
        eject.Click += async (_, _) => {
          if (Paths.Preview || ejecting) return;
          ejecting = true;
          // Disabling the list blocks clicks on other rows until the finally block below
          // re-enables it.
          list.IsEnabled = false;
          status.Text = "Waiting for Windows…";
          try {
            var ejected = await Task.Run(() => UsbDrives.Eject(drive));
            // The row is removed only on success, so a vetoed or vanished drive stays listed.
            if (ejected) list.Children.Remove(row);
            status.Text = ejected ? drive.Letters + " is safe to remove." : "Drive busy, changed or unavailable. Keep it connected.";
          } catch (Exception) {
            status.Text = "Couldn’t eject. Keep the drive connected.";
          } finally {
            ejecting = false;
            list.IsEnabled = true;
          }
        };
      }
    } catch (Exception) {
      status.Text = "Couldn’t read removable drives.";
    }
  }
}
