/*
 * Window and file helpers: docking the main window beside the tray, placing it, and downloading
 * the connectors' images.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Serilog;

namespace Speckle.Manager.Models;

public static class Utils
{
  public static void UpdateDocked(bool isDocked) { }

  public static void UpdateWindowPosition(PixelPoint? position) { }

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
