using ReactiveUI;

namespace Speckle.Manager.ViewModels;

public class SettingsViewModel : ViewModelBase, IRoutableViewModel
{
  public string UrlPathSegment => "settings";
  public IScreen HostScreen { get; }

  public SettingsViewModel(IScreen screen)
  {
    HostScreen = screen;
  }
}
