/*
 * The connectors tab and pages through ConnectorsViewModel and ConnectorViewModel as the app joins
 * them, against the stand-in server's sample connectors, and the rules they rest on.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json;
using ReactiveUI;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;
using Speckle.Manager.Views.Dialogs;
using Speckle.Manager.Views.Windows.Dialogs;
using Xunit;

namespace Speckle.Manager.Tests;

/// <summary>
/// Most tests reset the server files and rebuild the app's view models through Start, so the static
/// Instance properties point at this test's objects.
/// </summary>
public class ConnectorTests
{
  /// <summary>The app's window and view models, with no timed refresh (a previous test's included);
  /// load fetches the feed.</summary>
  static async Task<(MainWindow, ConnectorsViewModel)> Start(bool show = true, bool load = true)
  {
    // The previous test's MainViewModel timer is stopped first, so its refresh cannot run against
    // the shared instances while this test builds new ones.
    if (MainViewModel.Instance != null) TestServer.StopRefreshTimer(MainViewModel.Instance);
    var main = new MainViewModel();
    TestServer.StopRefreshTimer(main);
    var window = new MainWindow { DataContext = main };
    // Tab 1 is the connectors tab, chosen before Show so its lists are created when the window
    // first appears.
    HomeViewModel.Instance.SelectedTab = 1;
    if (show) window.Show();
    var vm = HomeViewModel.Instance.Connectors;
    if (load)
    {
      await vm.GetConnectors();
      // The sections are still being filled when GetConnectors returns, so the test waits for the
      // sample feed's counts of 3 available, 1 suggested and 2 unavailable.
      await TestServer.Until(() => vm.AvailableConnectors.Count == 3 && vm.SuggestedConnectors.Count == 1 && vm.UnavailableConnectors.Count == 2);
    }
    return (window, vm);
  }

  /// <summary>
  /// Connectors is keyed by slug, so each fixture connector is reached by its slug.
  /// </summary>
  static ConnectorViewModel Get(ConnectorsViewModel vm, string slug) => vm.Connectors.Lookup(slug).Value;

  static string[] Slugs(IEnumerable<ConnectorViewModel> list) => list.Select(c => c.Slug).ToArray();

  /// <summary>
  /// Waits for a matching button, then returns the first match found by a second, identical search.
  /// </summary>
  static async Task<Button> ListButton(Window w, Func<Button, bool> match)
  {
    await TestServer.Until(() => w.GetVisualDescendants().OfType<Button>().Any(match));
    return w.GetVisualDescendants().OfType<Button>().First(match);
  }

  /// <summary>
  /// Unlike the accounts tests, this matches the notification's Message exactly rather than its
  /// title by substring.
  /// </summary>
  static async Task Notified(Window w, string message) =>
    await TestServer.Until(() => w.GetVisualDescendants().OfType<NotificationCard>()
      .Any(n => (n.Content as NotificationViewModel)?.Message == message));

  /// <summary>
  /// The view model is built from JSON through Newtonsoft with Version and Latest set; Name
  /// capitalises the slug, so "planner" gives "Planner", and the only listed version is Latest on
  /// Windows.
  /// </summary>
  static ConnectorViewModel Cached(string slug, string version, string latest) =>
    JsonConvert.DeserializeObject<ConnectorViewModel>(JsonConvert.SerializeObject(new
    {
      Slug = slug, Name = char.ToUpper(slug[0]) + slug[1..], ImageUrl = $"https://content.example/content/images/{slug}.png",
      Version = version, Latest = latest, ProcessNames = new string[0],
      Versions = new[] { new { VersionData = new { Number = latest, Os = "Windows" } } }
    }));

  [AvaloniaFact]
  public async Task FeedFillsTheSectionsWithCountsImagesAndLatestVersions()
  {
    TestServer.Reset();
    var (window, vm) = await Start();

    Assert.Equal(6, vm.Connectors.Count); // "tutorials" is no connector tag, "blog" has no head script
    Assert.Equal(new[] { "sketcher" }, Slugs(vm.SuggestedConnectors));
    Assert.Equal(new[] { "animator", "modeler", "planner" }, Slugs(vm.AvailableConnectors));
    Assert.Equal(new[] { "drafter", "surveyor" }, Slugs(vm.UnavailableConnectors));
    Assert.Empty(vm.InstalledConnectors);
    Assert.False(vm.ShowConnectorsVersionWarning);
    // The image is fetched in the background, so the test waits for its file.
    await TestServer.Until(() => File.Exists(Get(vm, "sketcher").ImagePath));

    Dictionary<string, int> lists = null;
    // Only visible lists are counted, and exactly three are expected, matching the three non-empty
    // sections.
    await TestServer.Until(() => (lists = window.GetVisualDescendants().OfType<Views.Controls.ConnectorList>().Where(l => l.IsVisible)
      .ToDictionary(l => l.SectionName, l => l.Items.Cast<object>().Count())).Count == 3);
    Assert.Equal(new Dictionary<string, int> { ["SUGGESTED FOR YOU"] = 1, ["AVAILABLE"] = 3, ["OTHERS - not available on Manager"] = 2 }, lists);
    Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Latest: 2.13.2");
  }

  /// <summary>
  /// Rows: animator and drafter have an empty Latest while surveyor's is null, and only surveyor
  /// carries the source link that the test checks.
  /// </summary>
  [AvaloniaTheory]
  [InlineData("sketcher", "2.14.1", "", false, "3F2A9C10-5B7E-4D21-9A44-1C0B7E2D8F01", "sketcher.exe|sketcherviewer")]
  [InlineData("modeler", "2.13.2", ".net", false, "A7D4E2B9-0C3F-4E8A-B1D6-92F5C4A3E702", "modeler")]
  [InlineData("planner", "2.14.0", "Next Gen", true, "5C8B1E47-2D9A-4F60-8E3B-7A1D0C6F9E03", "planner|plannerhost")]
  [InlineData("animator", "", "Next Gen", false, "B9F0A5D3-6E1C-4B2F-8D7A-0C4E9B3F1A05", "animator|animatorrender")]
  [InlineData("drafter", "", "", false, "D1E6F3A2-8B4C-4A7D-9F10-3E2C5B8A6D04", "drafter.exe")]
  [InlineData("surveyor", null, "", false, "", "")]
  public async Task TagParserReadsEachKey(string slug, string latest, string group, bool community, string guid, string processes)
  {
    TestServer.Reset();
    // The window is not shown because only view model values are checked.
    var (_, vm) = await Start(show: false);
    var c = Get(vm, slug);

    Assert.Equal(latest, c.Latest);
    Assert.Equal(group, c.Group);
    Assert.Equal(community, c.Community);
    Assert.Equal(community ? "Jane Roe" : null, c.CommunityAuthor);
    Assert.Equal(guid, c.Guid);
    // Process names are joined with "|" so that a whole list compares as one string; an empty list
    // gives "".
    Assert.Equal(processes, string.Join("|", c.ProcessNames));
    Assert.Equal(slug == "surveyor", c.SourceLink == "https://code.example/connectors");
  }

  [AvaloniaFact]
  public async Task VersionsKeepThisOsAndArchitectureWithoutHiddenOnes()
  {
    TestServer.Reset();
    var (_, vm) = await Start(show: false);
    var sketcher = Get(vm, "sketcher");

    // Windows stands for any OS but macOS; no Arm build, no "hidden" one, newest first.
    Assert.Equal(new[] { "2.15.0-beta.1", "2.14.1", "2.14.0" }, sketcher.Versions.Select(v => v.VersionData.Number));
    // The four-part 2.13.2.12345 is kept and sorts between 2.13.3-rc.1 and 2.13.1.
    Assert.Equal(new[] { "2.13.3-rc.1", "2.13.2.12345", "2.13.1", "2.13.0" }, Get(vm, "modeler").Versions.Select(v => v.VersionData.Number));
  }

  [AvaloniaFact]
  public async Task SearchNarrowsEverySectionAndClearRestoresThem()
  {
    TestServer.Reset();
    var (window, vm) = await Start();
    var search = window.GetVisualDescendants().OfType<TextBox>().First(t => t.Watermark == "Search connectors");

    // "AN" matches animator and planner, though their names are capitalised differently, so the
    // search ignores case; the suggested and unavailable sections drop to empty.
    search.Text = "AN";
    // The text box binding updates SearchQuery synchronously, before the filtered lists change.
    Assert.Equal("AN", vm.SearchQuery);
    await TestServer.Until(() => vm.AvailableConnectors.Count == 2 && vm.SuggestedConnectors.Count + vm.UnavailableConnectors.Count == 0);
    Assert.Equal(new[] { "animator", "planner" }, Slugs(vm.AvailableConnectors));

    var clear = await ListButton(window, b => ToolTip.GetTip(b) as string == "Clear");
    clear.Command.Execute(null);
    await TestServer.Until(() => vm.AvailableConnectors.Count == 3 && vm.UnavailableConnectors.Count == 2 && vm.SuggestedConnectors.Count == 1);
    // Clear also empties the box, so it resets the query that the box is bound to.
    Assert.Equal("", search.Text);
  }

  [AvaloniaFact]
  public async Task ConnectorOpensItsPageAndBackReturnsHome()
  {
    TestServer.Reset();
    var (window, vm) = await Start();
    var planner = Get(vm, "planner");
    // The button is found while the window is still shown.
    var open = await ListButton(window, b => b.CommandParameter == planner);
    window.Hide(); // the page's font is not drawn by the headless platform

    open.Command.Execute(open.CommandParameter);
    // The list button's command navigates the router to the connector's own view model, which
    // opens on its first tab.
    Assert.Same(planner, MainViewModel.RouterInstance.GetCurrentViewModel());
    Assert.Equal("Community connector for Planner schedules and site plans.", planner.Description);
    Assert.Equal("https://docs.example/tag/planner/", planner.TutorialLink);
    Assert.Equal(0, planner.SelectedTab);

    // GoBack is a reactive command, so it runs only once its observable is subscribed to.
    planner.GoBack.Execute().Subscribe();
    Assert.Same(HomeViewModel.Instance, MainViewModel.RouterInstance.GetCurrentViewModel());
  }

  [AvaloniaFact]
  public async Task PrereleaseToggleIsSavedAndAllVersionsOpensTheVersionsTab()
  {
    TestServer.Reset();
    var (_, vm) = await Start(show: false);
    var sketcher = Get(vm, "sketcher");

    Assert.False(sketcher.ShowPrereleases);
    // By default the prerelease 2.15.0-beta.1 is filtered out, leaving two of the three versions.
    Assert.Equal(new[] { "2.14.1", "2.14.0" }, sketcher.FilteredVersions.Select(v => v.VersionData.Number));
    sketcher.ShowPrereleases = true;
    Assert.Equal(3, sketcher.FilteredVersions.Count);
    // Turning the toggle on saves it to the config at once.
    Assert.True(ConfigManager.Load().ShowPrereleases);

    sketcher.AllVersionsCommand();
    Assert.Same(sketcher, MainViewModel.RouterInstance.GetCurrentViewModel());
    // All versions opens the same page, but on tab 1.
    Assert.Equal(1, sketcher.SelectedTab);
  }

  [AvaloniaFact]
  public async Task InstallFromTheListEndsNotInstalledHereAndCancelNotifies()
  {
    TestServer.Reset();
    var (window, vm) = await Start();
    var sketcher = Get(vm, "sketcher");

    (await ListButton(window, b => b.DataContext == sketcher && b.Content as string == "Install")).Command.Execute(null);
    // On this platform the install from the list ends with a "not installed" notification.
    await Notified(window, "Connector for Sketcher was not installed.");

    sketcher.InProgress = true; // as the Windows and macOS installs set it
    // InProgressConnectors follows the InProgress flag asynchronously.
    await TestServer.Until(() => vm.InProgressConnectors.Count == 1);
    (await ListButton(window, b => b.DataContext == sketcher && b.Content as string == "Cancel" && b.IsEffectivelyVisible)).Command.Execute(null);
    await Notified(window, "Connector for Sketcher might have not been installed or uninstalled correctly");
    // After the cancel, sketcher returns to the suggested section and leaves the in-progress one.
    await TestServer.Until(() => vm.SuggestedConnectors.Count == 1 && vm.InProgressConnectors.Count == 0);

    var main = MainViewModel.Instance;
    // Animator's Latest is empty, so installing it shows a dialog instead of installing.
    Get(vm, "animator").InstallCommand();
    await TestServer.Until(() => main.DialogBody is Dialog);
    Assert.Equal("No stable versions available for Animator yet", main.DialogBody.FindControl<TextBlock>("title").Text);
  }

  [Fact]
  public async Task DownloaderReportsProgressAndStopsWhenCancelled()
  {
    // The same path is reused: the first download creates the file, and the cancelled one must
    // leave no file there.
    var path = Path.Combine(TestServer.Home, "installer.exe");
    var url = new Uri("https://releases.example/installers/sketcher/sketcher-2.14.1-x64.exe");
    var progress = new List<int>();
    var downloader = new SpeckleConnectorDownloader(new CancellationTokenSource());
    downloader.DownloadProgressChanged += (_, e) => progress.Add(e.ProgressPercentage);

    await downloader.StartFileDownloadAsync(url, path);
    Assert.Equal(File.ReadAllBytes(Path.Combine(TestServer.Root, "releases.example/installers/sketcher/sketcher-2.14.1-x64.exe")), File.ReadAllBytes(path));
    // The last progress report is 100, and the downloaded bytes must equal the source file under
    // TestServer.Root.
    Assert.Equal(100, progress.Last());

    var cancelled = new CancellationTokenSource();
    cancelled.Cancel();
    await new SpeckleConnectorDownloader(cancelled).StartFileDownloadAsync(url, path);
    Assert.False(File.Exists(path));
    // A URL with nothing behind it throws HttpRequestException instead of ending quietly.
    await Assert.ThrowsAsync<HttpRequestException>(() => downloader.StartFileDownloadAsync(new Uri(url + ".missing"), path));
  }

  [AvaloniaFact]
  public async Task CachedLoadShowsInstalledAndUpdatesUpdateAllInstallsAndRefreshClearsThem()
  {
    TestServer.Reset();
    // Sketcher and modeler are at their latest version; planner has 2.13.0 against 2.14.0, so it
    // needs an update.
    ConfigManager.Save(new Config
    {
      CachedConnectors = new() { Cached("sketcher", "2.14.1", "2.14.1"), Cached("modeler", "2.13.2", "2.13.2"), Cached("planner", "2.13.0", "2.14.0") }
    });
    var (window, vm) = await Start(load: false);

    vm.GetCachedConnectors();
    await TestServer.Until(() => vm.UpdatableConnectors.Count == 1 && vm.InstalledConnectors.Count == 2);
    // Installed connectors are listed by slug, modeler before sketcher, and the updatable planner
    // is not among them.
    Assert.Equal(new[] { "modeler", "sketcher" }, Slugs(vm.InstalledConnectors));
    Assert.Equal("planner", vm.UpdatableConnectors[0].Slug);
    // The installed versions span the 2.13 and 2.14 lines, which raises the warning.
    Assert.True(vm.ShowConnectorsVersionWarning);

    (await ListButton(window, b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Update all"))).Command.Execute(null);
    // Update all reaches planner, the only updatable connector, and the install ends not installed
    // here.
    await Notified(window, "Connector for Planner was not installed.");

    Get(vm, "sketcher").UninstallCommand();
    await Notified(window, "Connector for Sketcher was not removed.");

    await vm.GetConnectors();
    // After a fresh feed load, neither the installed nor the updatable section keeps an entry.
    await TestServer.Until(() => vm.AvailableConnectors.Count == 3 && vm.InstalledConnectors.Count + vm.UpdatableConnectors.Count == 0);
  }

  [AvaloniaTheory]
  [InlineData("2.13.1|2.13.4", false)]
  [InlineData("2.13.1|2.14.0", true)]
  [InlineData("", false)]
  public async Task VersionWarningCountsMajorMinorLines(string versions, bool warning)
  {
    TestServer.Reset();
    // i counts the connectors made; ToList runs the lazy Select inside the Save call, so i equals
    // the count by the time of the wait.
    var i = 0;
    ConfigManager.Save(new Config
    {
      CachedConnectors = versions.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(v => Cached("c" + i++, v, v)).ToList()
    });
    var (_, vm) = await Start(show: false, load: false);
    vm.GetCachedConnectors();
    // Rows: 2.13.1 and 2.13.4 share one major.minor line, so there is no warning; 2.13.1 and
    // 2.14.0 are two lines, so there is a warning; an empty list gives none.
    await TestServer.Until(() => vm.InstalledConnectors.Count == i);
    Assert.Equal(warning, vm.ShowConnectorsVersionWarning);
  }

  [Theory]
  [InlineData("2.13.0", "2.14.0", true)]
  [InlineData("2.14.0", "2.14.0", false)]
  [InlineData("2.14.0-beta.1", "2.14.0", true)]
  [InlineData("2.15.0-beta.1", "2.14.1", false)]
  [InlineData("not a version", "2.14.0", true)]
  [InlineData("2.14.0", "", false)]
  [InlineData("", "2.14.0", false)]
  public void HasUpdateComparesSemVer(string version, string latest, bool hasUpdate)
  {
    // Rows: 2.14.0-beta.1 is below 2.14.0, so it has an update; 2.15.0-beta.1 is above 2.14.1, so
    // it has none; a version that does not parse counts as updatable; an empty version or latest
    // never does.
    var c = Cached("sketcher", version, latest);
    Assert.Equal(hasUpdate, c.HasUpdate);
    // The button text follows HasUpdate.
    Assert.Equal(hasUpdate ? "Update" : "Install", c.InstallText);
  }

  [AvaloniaTheory]
  [InlineData(0, "", "")]
  [InlineData(1, "sketcher", "")]
  [InlineData(2, "sketcher", "planner")]
  public async Task DeleteAsksAndRemovesTheVersionFromTheFeed(int choice, string fromSketcher, string fromPlanner)
  {
    TestServer.Reset();
    var feeds = Path.Combine(TestServer.Root, "releases.example/manager2/feeds");
    // Setting this folder is what enables deleting, so CanDeleteVersions must be true.
    Environment.SetEnvironmentVariable("MANAGER_FEEDS_DIR", feeds);
    try
    {
      var (_, vm) = await Start(show: false);
      var main = MainViewModel.Instance;
      Assert.True(main.CanDeleteVersions);
      var sketcher = Get(vm, "sketcher");

      sketcher.DeleteCommand(sketcher.Versions.Single(v => v.VersionData.Number == "2.14.0"));
      await TestServer.Until(() => main.DialogBody is DeleteVersionDialog);
      var dialog = (DeleteVersionDialog)main.DialogBody;
      // The index picks the handler: 0 cancels, 1 deletes the version from this connector's feed,
      // and 2 deletes it from every feed that lists it.
      new Action<object, Avalonia.Interactivity.RoutedEventArgs>[] { dialog.Cancel_Click, dialog.Delete_Click, dialog.DeleteAll_Click }[choice](null, null);
      // A delete ends in a result dialog; a cancel leaves no dialog.
      if (choice > 0) await TestServer.Until(() => main.DialogBody is Dialog);
      else Assert.Null(main.DialogBody);

      // Each feed file must lose the exact "2.14.0" only when the row names it: choice 1 removes
      // it from sketcher.json alone, and choice 2 from planner.json as well.
      foreach (var slug in new[] { "sketcher", "planner" })
        Assert.Equal(slug == fromSketcher || slug == fromPlanner,
          !File.ReadAllText(Path.Combine(feeds, slug + ".json")).Contains("\"2.14.0\""));
    }
    finally
    {
      // Cleared in finally, so later tests start without a feeds folder.
      Environment.SetEnvironmentVariable("MANAGER_FEEDS_DIR", null);
    }
  }

  [Fact]
  public async Task FeedRemovalsNeedTheFolderAndReportWhetherAnythingWent()
  {
    TestServer.Reset();
    // Without the folder variable the removal returns 1, and 1 is also the result when nothing is
    // removed.
    Assert.False(Feed.Program.HasRequiredEnvVars());
    Assert.Equal(1, await Feed.Program.RemoveAllVersions("2.14.1"));
    Environment.SetEnvironmentVariable("MANAGER_FEEDS_DIR", Path.Combine(TestServer.Root, "releases.example/manager2/feeds"));
    try
    {
      // The first removal returns 0; repeating it returns 1, since the version is already gone.
      Assert.Equal(0, await Feed.Program.RemoveVersion("modeler", "2.13.2.12345"));
      Assert.Equal(1, await Feed.Program.RemoveVersion("modeler", "2.13.2.12345"));
      // An unknown connector gives 1.
      Assert.Equal(1, await Feed.Program.RemoveVersion("nothing", "2.14.1"));
      Assert.Equal(0, await Feed.Program.RemoveAllVersions("2.14.1"));
      Assert.Equal(1, await Feed.Program.RemoveAllVersions("2.14.1"));
      var modeler = System.Text.Json.JsonSerializer.Deserialize<Speckle.Core.Api.Connector>(File.ReadAllText(Path.Combine(TestServer.Root, "releases.example/manager2/feeds/modeler.json")));
      // Here the file order remains after the removal, unlike the newest-first order the view
      // models show.
      Assert.Equal(new[] { "2.13.0", "2.13.3-rc.1", "2.13.1" }, modeler.Versions.Select(v => v.Number));
    }
    finally
    {
      Environment.SetEnvironmentVariable("MANAGER_FEEDS_DIR", null);
    }
  }
}
