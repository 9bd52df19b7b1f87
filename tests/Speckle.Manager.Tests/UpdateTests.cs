// The self-update through HomeViewModel's refresh, against appcasts written into the stand-in
// server's copy, and the rules it rests on: stable or beta, no update, the version comparison, cancel.
using Avalonia.Headless.XUnit;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;
using Xunit;

namespace Speckle.Manager.Tests;

/// <summary>
/// Tests the app's self-update by writing appcasts and installer files into the served copy of
/// stubs/server, starting the app and driving HomeViewModel's refresh. Each test calls
/// TestServer.Reset first, so appcasts, installers and config from earlier tests are gone. A
/// refresh is awaited by pumping the UI thread until IsRefreshing clears.
/// </summary>
public class UpdateTests
{
  // On this OS the app reads the mac appcasts; the tests' running version is the test host's, so
  // "newer" here is 99.x and "older" 1.x.
  static void AppCast(string name, string version)
  {
    var folder = Path.Combine(TestServer.Root, "updates.example", "manager2", "installer");
    // The 300000-character padding makes the download large, which the progress and cancel tests
    // rely on to catch it part-way.
    File.WriteAllText(Path.Combine(folder, "files", $"manager-{version}.sh"), "#!/bin/sh\necho installing\n" + new string('#', 300000));
    // The enclosure points at the same updates.example/manager2/installer/files path the installer
    // was just written to.
    File.WriteAllText(Path.Combine(folder, name), $"""
      <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>
      <item><title>{version}</title><enclosure url="https://updates.example/manager2/installer/files/manager-{version}.sh" sparkle:version="{version}" /></item>
      </channel></rss>
      """);
  }

  static async Task<HomeViewModel> Refresh()
  {
    var home = HomeViewModel.Instance;
    home.RefreshCommand();
    // Fails the test if the refresh is still running after 30 seconds.
    await TestServer.Until(() => !home.IsRefreshing, 30);
    return home;
  }

  [AvaloniaFact]
  public async Task StartDownloadsANewerVersionWithProgressThenClosesTheApp()
  {
    TestServer.Reset();
    AppCast("appcast-mac.xml", "99.0.0");
    var desktop = StartTests.Start();
    var home = HomeViewModel.Instance;
    var progress = new List<double>();
    home.PropertyChanged += (_, e) =>
    {
      // Records each progress value so the test can check that one fell strictly between 0 and
      // 100.
      if (e.PropertyName == nameof(HomeViewModel.ValueFullScreenProgress)) progress.Add(home.ValueFullScreenProgress);
    };

    home.RefreshCommand();
    await TestServer.Until(() => home.FullScreenProgressText == "Closing and launching updater...");
    Assert.True(home.ShowFullScreenProgress);
    Assert.Contains(progress, p => p > 0 && p < 100);
    await TestServer.Until(() => desktop.ShutDown);
  }

  /// <summary>
  /// In the last row, stable 99.1.0 beats beta 99.1.0-beta.1 even with UseBeta on, because a
  /// release outranks its own prerelease.
  /// </summary>
  [AvaloniaTheory]
  [InlineData("1.0.0", "99.1.0-beta.1", false, "No updates available")]
  [InlineData("99.0.0", "1.0.0", false, "Update available, install it now 🎊")]
  [InlineData("1.0.0", "99.1.0-beta.1", true, "Beta update available, install it now 🎊")]
  [InlineData("99.0.0", "99.1.0-beta.1", true, "Beta update available, install it now 🎊")]
  [InlineData("99.1.0", "99.1.0-beta.1", true, "Update available, install it now 🎊")]
  public async Task RefreshButtonShowsTheStableOrBetaUpdate(string stable, string beta, bool useBeta, string text)
  {
    TestServer.Reset();
    StartTests.Start();
    await Refresh(); // the first load: the served appcasts hold no newer version
    AppCast("appcast-mac.xml", stable);
    AppCast("appcast-mac-beta.xml", beta);
    // The config is saved after the first refresh, so the second refresh is the one that reads
    // UseBeta.
    ConfigManager.Save(new Config { UseBeta = useBeta });

    var home = await Refresh();

    Assert.Equal(text, home.UpdateText);
    Assert.Equal(text != "No updates available", home.HasUpdate);
  }

  [AvaloniaFact]
  public async Task CancellingTheDownloadKeepsTheAppRunning()
  {
    TestServer.Reset();
    AppCast("appcast-mac.xml", "99.0.0");
    var desktop = StartTests.Start();
    var home = HomeViewModel.Instance;

    home.RefreshCommand();
    await TestServer.Until(() => home.CanCancelUpdate);
    home.CancelUpdate();

    await TestServer.Until(() => !home.IsRefreshing && !home.ShowFullScreenProgress, 30);
    // Waits a further 3.5 seconds so that a shutdown arriving late would still show up.
    await Task.Delay(3500);
    Assert.False(desktop.ShutDown);
  }
}
