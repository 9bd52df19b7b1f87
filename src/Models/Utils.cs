using System.Threading.Tasks;
using Avalonia;

namespace Speckle.Manager.Models;

public static class Utils
{
  public static void UpdateDocked(bool isDocked) { }

  public static void UpdateWindowPosition(PixelPoint? position) { }

  public static Task DownloadImage(string url, string path) => Task.CompletedTask;
}
