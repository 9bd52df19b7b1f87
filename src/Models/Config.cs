/*
 * The user's settings and the caches of the last connectors and blog posts, kept by ConfigManager
 * as one file.
 */
using System.Collections.Generic;
using Avalonia;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Models;

public class Config
{
  public int HomeTab { get; set; }
  public bool DarkTheme { get; set; }
  public bool IsDocked { get; set; }
  public PixelPoint? Position { get; set; }
  public bool UseBeta { get; set; }
  public bool UsePrereleases { get; set; }
  public bool ShowPrereleases { get; set; }
  public bool MuteAlerts { get; set; }
  public List<Post> CachedPosts { get; set; }
  public List<ConnectorViewModel> CachedConnectors { get; set; }
}
