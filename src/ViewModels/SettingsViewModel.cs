/*
 * The settings page: the options that the config holds and no other screen sets. Each is saved as
 * soon as it changes; the theme and docking also take effect at once. GoBack returns to Home.
 */
using System.Reactive;
using Avalonia;
using Material.Styles.Themes;
using ReactiveUI;
using Speckle.Manager.Models;

namespace Speckle.Manager.ViewModels;

public class SettingsViewModel : ViewModelBase, IRoutableViewModel
{
  public string UrlPathSegment => "settings";
  public IScreen HostScreen { get; }
  public ReactiveCommand<Unit, IRoutableViewModel> GoBack => HostScreen.Router.NavigateBack;

  public SettingsViewModel(IScreen screen)
  {
    HostScreen = screen;
  }

  public bool DarkTheme
  {
    get => ConfigManager.Load().DarkTheme;
    set
    {
      Save(c => c.DarkTheme = value);
      var theme = Theme.Create(value ? Theme.Dark : Theme.Light, App.Primary, App.Accent);
      Application.Current!.LocateMaterialTheme<MaterialThemeBase>().CurrentTheme = theme;
    }
  }

  public bool IsDocked
  {
    get => ConfigManager.Load().IsDocked;
    set
    {
      Save(c => c.IsDocked = value);
      Utils.UpdateDocked(value);
      if (value) Utils.UpdateWindowPosition(ConfigManager.Load().Position);
    }
  }

  public bool UseBeta
  {
    get => ConfigManager.Load().UseBeta;
    set => Save(c => c.UseBeta = value);
  }

  public bool UsePrereleases
  {
    get => ConfigManager.Load().UsePrereleases;
    set => Save(c => c.UsePrereleases = value);
  }

  public bool MuteAlerts
  {
    get => ConfigManager.Load().MuteAlerts;
    set => Save(c => c.MuteAlerts = value);
  }

  private static void Save(Action<Config> change)
  {
    var config = ConfigManager.Load();
    change(config);
    ConfigManager.Save(config);
  }
}
