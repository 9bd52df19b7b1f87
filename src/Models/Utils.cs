/*
 * Window and file helpers: docking the main window beside the tray, placing it, and downloading
 * the connectors' images.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Serilog;

namespace Speckle.Manager.Models;

public static class Utils
{
  private static Window? MainWindow =>
    (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

  /// <summary>A docked window has no border and stays out of the taskbar.</summary>
  public static void UpdateDocked(bool isDocked)
  {
    if (MainWindow is not { } window) return;
    window.SystemDecorations = isDocked ? SystemDecorations.None : SystemDecorations.Full;
    window.ShowInTaskbar = !isDocked;
  }

  /// <summary>
  /// Puts the window at the position, or with none saved at the tray-side corner of the screen's
  /// working area, which is then saved.
  /// </summary>
  public static void UpdateWindowPosition(PixelPoint? position)
  {
    if (MainWindow is not { } window) return;
    if (position == null)
    {
      var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
      if (screen == null) return;
      var area = screen.WorkingArea;
      var size = PixelSize.FromSize(new Size(window.Width, window.Height), screen.Scaling);
      position = new PixelPoint(area.Right - size.Width, area.Bottom - size.Height);
      var config = ConfigManager.Load();
      config.Position = position;
      ConfigManager.Save(config);
    }
    window.WindowStartupLocation = WindowStartupLocation.Manual;
    window.Position = position.Value;
  }

  public static async Task DownloadImage(string url, string path)
  {
    try
    {
      var bytes = await Globals.HttpClient.GetByteArrayAsync(url);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      await File.WriteAllBytesAsync(path, bytes);
    }
    catch (Exception ex)
    {
      Log.Warning(ex, "Could not download the image {url}", url);
    }
  }
}
