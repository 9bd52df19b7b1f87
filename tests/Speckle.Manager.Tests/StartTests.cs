/*
 * Starts the app's own App on the shared test desktop lifetime and checks what start-up sets up:
 * the saved tab and theme, a hidden start with tray show and quit, the handover of a second
 * launch's argument through NamedPipeService, the dialog overlay's results, and the config file's
 * round trip. Start sets the arguments before calling OnFrameworkInitializationCompleted, then
 * stops the timer of the MainViewModel that this call created. Each test resets the server files
 * first.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Dialog.Icons;
using Speckle.Core.Credentials;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;
using Speckle.Manager.Views;
using Speckle.Manager.Views.Windows.Dialogs;
using Xunit;

namespace Speckle.Manager.Tests;

public class StartTests
{
  /// <summary>Starts the app's own App on a desktop lifetime with these arguments.</summary>
  internal static TestLifetime Start(params string[] args)
  {
    var desktop = TestApp.Desktop;
    // The arguments must be set before initialisation, because App reads them there.
    desktop.Args = args;
    Application.Current!.OnFrameworkInitializationCompleted();
    // MainViewModel.Instance exists only after initialisation, so the timer is stopped afterwards.
    TestServer.StopRefreshTimer(MainViewModel.Instance);
    return desktop;
  }

  [AvaloniaFact]
  public void StartsOnHomeWithTheSavedTabAndTheme()
  {
    TestServer.Reset();
    ConfigManager.Save(new Config { HomeTab = 1, DarkTheme = true });
    var window = Start().MainWindow!;
    window.Show();
    Dispatcher.UIThread.RunJobs();

    Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
    var home = Assert.IsType<HomeViewModel>(((MainViewModel)window.DataContext!).Router.NavigationStack.Last());
    Assert.Equal(1, home.SelectedTab);
    Assert.Single(window.GetVisualDescendants().OfType<HomeView>());

    ConfigManager.Save(new Config());
    // Starting again with the default config brings back the light theme, so the theme is applied
    // at every start, not only when it is dark.
    Start();
    Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
  }

  [AvaloniaFact]
  public async Task ClosingHidesAndTheTrayCommandsShowAndQuit()
  {
    TestServer.Reset();
    var desktop = Start("--hidden");
    var window = desktop.MainWindow!;
    window.Show();
    // With --hidden, the window hides itself after Show, so the test waits for it to disappear.
    await TestServer.Until(() => !window.IsVisible);

    AppViewModel.Instance.ShowManagerCommand();
    await TestServer.Until(() => window.IsVisible);
    window.Close();
    // Closing hides the window; only CloseCommand shuts the lifetime down.
    Assert.False(window.IsVisible);

    AppViewModel.Instance.CloseCommand();
    Assert.True(desktop.ShutDown);
  }

  [AvaloniaFact]
  public async Task SecondLaunchHandsItsArgumentToTheRunningCopy()
  {
    TestServer.Reset();
    var window = Start().MainWindow!;
    // As in the program: the running copy listens from its start, before the UI thread exists; the
    // second launch is another process.
    await Task.Run(() => new NamedPipeService().StartListeningForMessage());

    // The sender runs on another thread-pool task, as a separate launch would.
    await Task.Run(() => new NamedPipeService().SendMessageAndQuit(new[] { "x?add_server_account=http://127.0.0.1:8765/" }));

    // The link's trailing slash is dropped in the stored account, and handling it shows the window
    // and opens the accounts tab.
    await TestServer.Until(() => AccountManager.GetAccounts().Any(a => a.serverInfo.url == "http://127.0.0.1:8765"));
    Assert.True(window.IsVisible);
    Assert.Equal(2, HomeViewModel.Instance.SelectedTab);
  }

  [AvaloniaFact]
  public async Task DialogShowsInTheOverlayAndReturnsItsButtonsValue()
  {
    TestServer.Reset();
    Start();
    var main = MainViewModel.Instance;

    // ShowDialog returns a task that completes only when a button of the overlay is clicked.
    var ok = Dialogs.ShowDialog("Title", "Message", DialogIconKind.Info, true);
    var dialog = Assert.IsType<Dialog>(main.DialogBody);
    Assert.True(main.DialogVisible);
    dialog.Ok_Click(null, null);
    Assert.Equal(true, await ok);
    // The overlay is hidden once OK is clicked.
    Assert.False(main.DialogVisible);

    var cancel = Dialogs.ShowDialog("Title", "Message", DialogIconKind.Help, true);
    ((Dialog)main.DialogBody).Cancel_Click(null, null);
    // Cancel completes the task with false.
    Assert.Equal(false, await cancel);
  }

  [AvaloniaFact]
  public void ConfigRoundTripsThroughItsFileAndAMissingFileGivesTheDefaults()
  {
    TestServer.Reset();
    Assert.False(File.Exists(ConfigManager.ConfigPath));
    // With no file, Load returns defaults, so HomeTab is 0.
    Assert.Equal(0, ConfigManager.Load().HomeTab);

    var connector = new ConnectorViewModel("Sketcher", "", "", "sketcher", "", "", "", new List<string>(), true, null);
    // Version is set through reflection on the property rather than through the constructor.
    typeof(ConnectorViewModel).GetProperty("Version")!.SetValue(connector, "2.13.0");
    ConfigManager.Save(new Config { HomeTab = 2, UseBeta = true, Position = new PixelPoint(3, 4), CachedConnectors = new() { connector } });

    var loaded = ConfigManager.Load();
    Assert.Equal(2, loaded.HomeTab);
    Assert.True(loaded.UseBeta);
    Assert.Equal(new PixelPoint(3, 4), loaded.Position);
    // The cached connector keeps its Version through the save and load.
    Assert.Equal("2.13.0", Assert.Single(loaded.CachedConnectors).Version);
  }
}
