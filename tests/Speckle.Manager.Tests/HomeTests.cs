// Home and settings: the refresh, the blog posts, the settings page, the update alert, and the
// rules they rest on: offline, cached posts, the saved tab, the saved settings.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ReactiveUI;
using Speckle.Core.Helpers;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;
using Xunit;

namespace Speckle.Manager.Tests;

public class HomeTests
{
  // Starts the window as App does and waits for the refresh that MainViewModel's timer starts.
  static async Task<(MainWindow, HomeViewModel)> Start(MainWindow window = null)
  {
    // A new window gets a fresh MainViewModel whose timer is left running; the wait covers both
    // the first full-screen load and any refresh still in progress.
    window ??= new MainWindow { DataContext = new MainViewModel() };
    window.Show();
    var home = HomeViewModel.Instance;
    await TestServer.Until(() => !home.ShowFullScreenProgress && !home.IsRefreshing);
    return (window, home);
  }

  /// <summary>
  /// Returns null when nothing matches, so callers can wait on a control appearing.
  /// </summary>
  static T Find<T>(Visual root, Func<T, bool> match = null) where T : Visual =>
    root.GetVisualDescendants().OfType<T>().FirstOrDefault(x => match == null || match(x));

  /// <summary>
  /// The text may be part of a longer one, but the block must be effectively visible.
  /// </summary>
  static bool Shows(Visual root, string text) =>
    Find<TextBlock>(root, t => t.Text?.Contains(text) == true && t.IsEffectivelyVisible) != null;

  /// <summary>
  /// Writes one default account; with an account present, home starts on the blog tab instead of
  /// the accounts tab.
  /// </summary>
  static void AddAccount() => File.WriteAllText(Directory.CreateDirectory(SpecklePathProvider.UserSpeckleFolderPath).FullName + "/Accounts.json",
    "[{\"id\":\"1\",\"isDefault\":true,\"userInfo\":{\"email\":\"a@b.example\"},\"serverInfo\":{\"url\":\"https://s.example\"}}]");

  [AvaloniaFact]
  public async Task RefreshLoadsEverythingFirstThenRefreshesQuietlyFromTheButton()
  {
    TestServer.Reset();
    var (window, home) = await Start();
    // The blog posts arrive after the refresh flags clear, hence this second wait.
    await TestServer.Until(() => home.Posts?.Count == 5);

    Assert.False(home.IsOffline);
    Assert.True(home.Connectors.Connectors.Count > 0);
    Assert.NotNull(home.Accounts.Accounts);
    Assert.Equal(2, home.SelectedTab); // no accounts: the accounts tab
    // The posts fetched are also cached in the config.
    Assert.Equal(5, ConfigManager.Load().CachedPosts.Count);

    var refresh = Find<Button>(window, b => ToolTip.GetTip(b) as string == "Refresh");
    refresh.Command.Execute(null);
    // The button's refresh marks IsRefreshing at once, disables the button while it runs, and
    // shows no full-screen progress.
    Assert.True(home.IsRefreshing);
    Dispatcher.UIThread.RunJobs();
    Assert.False(refresh.IsEnabled);
    Assert.False(home.ShowFullScreenProgress);
    await TestServer.Until(() => !home.IsRefreshing);
    Assert.True(refresh.IsEnabled);
  }

  [AvaloniaFact]
  public async Task ChoosingABlogPostAsksTheOsToOpenIt()
  {
    TestServer.Reset();
    AddAccount();
    var bin = Directory.CreateTempSubdirectory().FullName;
    var opened = Path.Combine(bin, "opened");
    File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}\n");
    // Owner read, write and execute; group and others read and execute, so the script can run.
    File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
    var path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    try
    {
      var (window, home) = await Start();
      home.SelectedTab = 0;
      await TestServer.Until(() => Find<ListBox>(window)?.ItemCount == 5);

      var list = Find<ListBox>(window);
      Assert.True(Shows(list, "Sketcher 2.14 is out"));
      // Selecting the second post opens its URL, which carries a utm_source query.
      list.SelectedIndex = 1;
      await TestServer.Until(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0);
      Assert.Equal("https://blog.example/getting-started-with-modeler/?utm_source=manager", File.ReadAllText(opened).Trim());
    }
    finally
    {
      Environment.SetEnvironmentVariable("PATH", path);
    }
  }

  [AvaloniaFact]
  public async Task WithoutTheInternetHomeShowsTheOfflineNoticeAndState()
  {
    TestServer.Reset();
    // The test expects this address not to answer, so home ends offline with no posts.
    Environment.SetEnvironmentVariable("STANDIN_SERVER", "http://127.0.0.1:9");
    try
    {
      var (window, home) = await Start();
      Assert.True(home.IsOffline);
      Assert.Null(home.Posts);
      await TestServer.Until(() => Shows(window, "Could not reach the internet"));
      Assert.True(Shows(window, "You are offline"));
    }
    finally
    {
      // Restored to the server URL rather than cleared, because other tests read this variable.
      Environment.SetEnvironmentVariable("STANDIN_SERVER", TestServer.Url);
    }
  }

  [AvaloniaTheory]
  [InlineData(null)]      // the posts API fails
  [InlineData("{}")]      // or answers without posts (retried, then given up)
  public async Task WhenThePostsApiFailsTheCachedPostsStay(string? answer)
  {
    TestServer.Reset();
    ConfigManager.Save(new Config { CachedPosts = new() { new Post { title = "Cached", url = "https://blog.example/c/" } } });
    // Deleting this answer file makes the posts API fail, and writing "{}" makes it answer without
    // posts.
    var posts = Path.Combine(TestServer.Root, "blog.example", "ghost", "api", "v3", "content", "posts", "index.html");
    if (answer == null) File.Delete(posts);
    else File.WriteAllText(posts, answer);

    var (window, home) = await Start();
    await TestServer.Until(() => Shows(window, "Could not get the blog posts"));
    // The cached post stays in memory and in the config file; the failure does not overwrite it.
    Assert.Equal("Cached", Assert.Single(home.Posts).title);
    Assert.Equal("Cached", Assert.Single(ConfigManager.Load().CachedPosts).title);
  }

  [AvaloniaFact]
  public async Task TheTabLastChosenIsShownAtTheNextStart()
  {
    TestServer.Reset();
    // An account is needed here, since without one home would open on the accounts tab regardless
    // of the saved tab.
    AddAccount();
    ConfigManager.Save(new Config { HomeTab = 2 });
    var (window, first) = await Start();
    Assert.Equal(2, Find<TabControl>(window).SelectedIndex);
    Find<TabControl>(window).SelectedIndex = 0;
    // Changing the tab saves it at once, before the window closes.
    Assert.Equal(0, ConfigManager.Load().HomeTab);
    window.Close();

    var (next, home) = await Start();
    Assert.Equal(0, home.SelectedTab);
    Assert.Equal(0, Find<TabControl>(next).SelectedIndex);
  }

  [AvaloniaFact]
  public async Task SettingsPageAppliesAndSavesAtOnceAndGoesBack()
  {
    TestServer.Reset();
    var (window, home) = await Start();
    home.OpenSettingsCommand();
    Dispatcher.UIThread.RunJobs();
    var settings = Assert.IsType<SettingsViewModel>(MainViewModel.RouterInstance.GetCurrentViewModel());
    try
    {
      // Finds a switch by the start of its label; the cast assumes that the switch's content is a
      // string.
      ToggleSwitch Switch(string text) => Find<ToggleSwitch>(window, t => ((string)t.Content).StartsWith(text));
      Switch("Dark theme").IsChecked = true;
      // The theme changes as soon as the switch is set.
      Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
      Switch("Docked").IsChecked = true;
      Switch("Beta").IsChecked = true;
      var config = ConfigManager.Load();
      Assert.True(config.DarkTheme && config.IsDocked && config.UseBeta);
      Assert.False(config.UsePrereleases || config.MuteAlerts);
      // A new SettingsViewModel reads back the saved dark theme.
      Assert.True(new SettingsViewModel(MainViewModel.Instance).DarkTheme);

      settings.GoBack.Execute().Subscribe();
      Dispatcher.UIThread.RunJobs();
      Assert.Same(home, MainViewModel.RouterInstance.GetCurrentViewModel());
    }
    finally
    {
      // Dark theme is turned off in finally so that later tests do not start dark.
      settings.DarkTheme = false;
    }
  }

  [AvaloniaFact]
  public async Task UpdateAlertUpdatesNowOrSkips()
  {
    TestServer.Reset();
    AddAccount();
    var (window, home) = await Start();
    Button AlertButton(string text) => Find<Button>(window, b => b.Content as string == text && b.IsEffectivelyVisible);

    home.ShowAlert = true;
    Dispatcher.UIThread.RunJobs();
    AlertButton("Skip").Command.Execute(null);
    Assert.False(home.ShowAlert);
    // Skip only hides the alert; the tab stays on 0.
    Assert.Equal(0, home.SelectedTab);

    home.ShowAlert = true;
    Dispatcher.UIThread.RunJobs();
    // The button is taken before the window closes, and its command still runs afterwards.
    var update = AlertButton("Update now");
    window.Close();
    update.Command.Execute(null);
    Assert.False(home.ShowAlert);
    // Update now hides the alert and switches to the connectors tab.
    Assert.Equal(1, home.SelectedTab);
  }
}
