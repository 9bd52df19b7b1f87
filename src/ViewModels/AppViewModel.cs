/*
 * The application's own view model, which the tray icon and the native menu bind to: Show brings
 * the main window forward, Close quits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Speckle.Manager.ViewModels;

public class AppViewModel : ViewModelBase
{
  public static AppViewModel Instance { get; private set; }

  public string TaskBarTitle => "Manager for Speckle";

  public AppViewModel()
  {
    Instance = this;
  }

  public void ShowManagerCommand()
  {
    Dispatcher.UIThread.Post(() =>
    {
      if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
        return;
      window.Show();
      if (window.WindowState == WindowState.Minimized)
        window.WindowState = WindowState.Normal;
      window.Activate();
    });
  }

  public void CloseCommand()
  {
    if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
      desktop.Shutdown();
  }
}
