/*
 * Keeps one keyed cache of connector view models and projects it into sorted, search-filtered
 * read-only collections that the UI binds to. The list is filled either from the config cache
 * (GetCachedConnectors) or from the content feed (GetConnectors). GetConnectors checks that two
 * servers answer, then downloads tags with retries and parses the key/value script text in each
 * tag into a connector. It probes local folders for host applications, saves the result back to
 * config, and the pipelines sort the connectors into groups. The installed pipeline raises the
 * mixed-version warning, and UpdateAllCommand starts an install on every updatable connector.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Serilog;
using System.Text.Json;
using System.Text.RegularExpressions;

using ReactiveUI;
using DynamicData;
using DynamicData.Binding;
using Avalonia.Metadata;
using Avalonia.Threading;
using Avalonia.ReactiveUI;
using Polly;

using Speckle.Core.Api;
using Speckle.Core.Logging;
using Speckle.Core.Helpers;
using Speckle.Manager.Models;
using System.Reactive.Concurrency;
namespace Speckle.Manager.ViewModels
{
  /// <summary>
  /// Holds the shared connector cache and the grouped, filtered views of it; the constructor wires
  /// every pipeline, so all views stay live for the object's lifetime.
  /// </summary>
  public class ConnectorsViewModel : ViewModelBase
  {
    /// <summary>
    /// Set by the constructor, so the most recently constructed instance wins.
    /// </summary>
    public static ConnectorsViewModel Instance { get; private set; }

    private string _searchQuery = "";
    private string _oldSearchQuery = "";
    public string SearchQuery
    {
      get => _searchQuery;
      set
      {
        if (_searchQuery == value)
          return;
        _oldSearchQuery = _searchQuery;
        this.RaiseAndSetIfChanged(ref _searchQuery, value);
      }
    }

    /// <summary>
    /// Keyed by Slug, so a second AddOrUpdate with the same slug replaces the earlier entry instead
    /// of adding a duplicate.
    /// </summary>
    private SourceCache<ConnectorViewModel, string> _connectors = new SourceCache<ConnectorViewModel, string>(x => x.Slug);
    public SourceCache<ConnectorViewModel, string> Connectors
    {
      get => _connectors;
      private set => this.RaiseAndSetIfChanged(ref _connectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _inProgressConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> InProgressConnectors
    {
      get => _inProgressConnectors;
      private set => this.RaiseAndSetIfChanged(ref _inProgressConnectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _updatableConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> UpdatableConnectors
    {
      get => _updatableConnectors;
      private set => this.RaiseAndSetIfChanged(ref _updatableConnectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _installedConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> InstalledConnectors
    {
      get => _installedConnectors;
      private set => this.RaiseAndSetIfChanged(ref _installedConnectors, value);
    }

    /// <summary>
    /// Unlike InstalledConnectors, this keeps items that have an update, so it overlaps
    /// UpdatableConnectors.
    /// </summary>
    private ReadOnlyObservableCollection<ConnectorViewModel> _installedOrUpdatableConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> InstalledOrUpdatableConnectors
    {
      get => _installedOrUpdatableConnectors;
      private set => this.RaiseAndSetIfChanged(ref _installedOrUpdatableConnectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _availableConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> AvailableConnectors
    {
      get => _availableConnectors;
      private set => this.RaiseAndSetIfChanged(ref _availableConnectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _suggestedConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> SuggestedConnectors
    {
      get => _suggestedConnectors;
      private set => this.RaiseAndSetIfChanged(ref _suggestedConnectors, value);
    }

    private ReadOnlyObservableCollection<ConnectorViewModel> _unavailableConnectors;
    public ReadOnlyObservableCollection<ConnectorViewModel> UnavailableConnectors
    {
      get => _unavailableConnectors;
      private set => this.RaiseAndSetIfChanged(ref _unavailableConnectors, value);
    }

    /// <summary>
    /// Not derived from a reactive source, so callers raise its change notification by hand after
    /// filling the cache.
    /// </summary>
    public bool HasConnectors => Connectors.Count > 0;
    
    /// <summary>
    /// Counts distinct major.minor prefixes among installed, up-to-date connectors: "2.13.1" and
    /// "2.13.4" both give "2.13", so the result is false; adding "2.14.0" makes two groups and
    /// true. An empty list gives 0 and false.
    /// </summary>
    [DependsOn(nameof(InstalledConnectors))]
    public bool ShowConnectorsVersionWarning
    {
      get
      {
        int versions = InstalledConnectors.GroupBy(x => string.Join(".", x.Version.Split(".").Take(2))).Count();

        return versions > 1;
      }
    }

    public ConnectorsViewModel() : base()
    {
      Instance = this;

      SetUpCollections();
    }

    private void SetUpCollections()
    {
      // Throttle emits only after 100 ms without a new query, and each emitted predicate makes
      // every pipeline below re-filter all items.
      var debouncedQuery = this.WhenAnyValue(vm => vm.SearchQuery)
        .Throttle(TimeSpan.FromMilliseconds(100))
        .Select(BuildFilter);

      // Only InProgress is auto-refreshed here, because it is the only property this filter reads.
      Connectors.Connect()
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => t.InProgress)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _inProgressConnectors)
               .Subscribe();

      // AutoRefresh on Version, Latest and InProgress re-runs the filters when those properties
      // change, moving an item between groups without re-adding it. The OnItem hooks sit after
      // Bind, so the warning is recomputed once this collection has changed.
      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && t.Installed && !t.HasUpdate)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _installedConnectors)
               .OnItemAdded((c) => OnConnectorAddedOrRemoved(c))
               .OnItemRemoved((c) => OnConnectorAddedOrRemoved(c))
               .OnItemUpdated((o, n) => OnConnectorUpdated(o, n))
               .Subscribe();

      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && t.Installed)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _installedOrUpdatableConnectors)
               .OnItemAdded((c) => OnConnectorAddedOrRemoved(c))
               .OnItemRemoved((c) => OnConnectorAddedOrRemoved(c))
               .OnItemUpdated((o, n) => OnConnectorUpdated(o, n))
               .Subscribe();

      // The filter reads HasUpdate, which the Version and Latest refreshes are expected to keep
      // current.
      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && t.HasUpdate)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _updatableConnectors)
               .Subscribe();

      // Available connectors are split by Suggested between this view and the next, so one item
      // never appears in both.
      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && t.Available && !t.Suggested)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _availableConnectors)
               .Subscribe();

      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && t.Available && t.Suggested)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _suggestedConnectors)
               .Subscribe();

      // Items here may also appear in other groups, because this filter checks neither Installed
      // nor Available.
      Connectors.Connect()
               .AutoRefresh(t => t.Version)
               .AutoRefresh(t => t.Latest)
               .AutoRefresh(t => t.InProgress)
               .Filter(debouncedQuery)
               .Filter(t => !t.InProgress && !t.AvailableOnManager)
               .Sort(SortExpressionComparer<ConnectorViewModel>.Ascending(t => t.Slug))
               .ObserveOn(AvaloniaScheduler.Instance)
               .Bind(out _unavailableConnectors)
               .Subscribe();
    }

    /// <summary>
    /// The added and removed hooks both recompute the version warning, since either can change how
    /// many version groups exist.
    /// </summary>
    private void OnConnectorAddedOrRemoved(ConnectorViewModel cvm)
    {
      this.RaisePropertyChanged(nameof(ShowConnectorsVersionWarning));
    }
    
    private void OnConnectorUpdated(ConnectorViewModel old, ConnectorViewModel newc)
    {
      this.RaisePropertyChanged(nameof(ShowConnectorsVersionWarning));
    }

    /// <summary>
    /// An empty or null query matches everything; otherwise a case-insensitive substring test on
    /// Name is used.
    /// </summary>
    private Func<ConnectorViewModel, bool> BuildFilter(string searchText)
    {
      if (string.IsNullOrEmpty(searchText))
      {
        return t => true;
      }
      return t => t.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase);
    }

    public void ClearSearchCommand()
    {
      SearchQuery = "";
    }

    /// <summary>
    /// Any argument that is not a ConnectorViewModel is ignored.
    /// </summary>
    public void OpenConnectorCommand(object connector)
    {
      if (connector is ConnectorViewModel connectorViewModel)
      {
        MainViewModel.RouterInstance.Navigate.Execute(connectorViewModel);
      }
    }

    /// <summary>
    /// Loads the list saved by a previous GetConnectors, so the UI shows something before the
    /// network call completes; a missing or empty cache leaves the collection untouched.
    /// </summary>
    internal void GetCachedConnectors()
    {
      var config = ConfigManager.Load();
      if (config.CachedConnectors != null && config.CachedConnectors.Any())
      {
        Connectors.PopulateFrom(config.CachedConnectors.ToObservable());
        this.RaisePropertyChanged(nameof(HasConnectors));
      }
    }

    /// <summary>
    /// Any exception not handled by the inner blocks reaches the outer catch, which logs it and
    /// shows a notification instead of rethrowing.
    /// </summary>
    internal async Task GetConnectors()
    {
      try
      {
        var serverUri = "https://content.example/ghost/api/v3/content/tags/?key=YOUR_CONTENT_API_KEY&limit=1";
        // Both servers must answer before anything is downloaded; each failure posts its own
        // notification and returns without touching the cache.
        if (!await HttpPing(serverUri))
        {
          Dispatcher.UIThread.Post(() =>
          {
            MainWindow.NotificationManager.Show(new NotificationViewModel()
            {
              Title = "⚠️ Oh no!",
              Message = $"Could not reach the Speckle servers, are you connected? Please unblock {serverUri}",
            });
          }, DispatcherPriority.Background);
          Log.Warning("Could not reach the Speckle servers {serverUri}", serverUri);
          return;
        }
        if (!await HttpPing("https://releases.example/ping.html"))
        {
          Dispatcher.UIThread.Post(() =>
          {
            MainWindow.NotificationManager.Show(new NotificationViewModel()
            {
              Title = "⚠️ Oh no!",
              Message = $"Could not reach the Speckle servers, are you connected? Please unblock https://releases.example",
            });
          }, DispatcherPriority.Background);
          Log.Warning("Could not reach the Speckle servers {serverUri}", "https://releases.example");
          return;
        }

        // Clears the search so the refreshed list is not hidden by a leftover query.
        SearchQuery = "";

        Tags tags;
        try
        {
          // Only SpeckleConnectorDownloadException is retried, up to three times after the first
          // attempt (four tries in all); other errors, such as HTTP failures, go straight to the
          // catch below.
          tags = await Policy
            .Handle<SpeckleConnectorDownloadException>()
            .RetryAsync(3, (ex, count) => Log.Warning(ex, "Failed to get tags {exceptionMessage}. Retrying {retryAttempt}", ex.Message, count))
            .ExecuteAsync(async () =>
            {
              var response = await Globals.HttpClient.GetStringAsync("https://content.example/ghost/api/v3/content/tags?key=YOUR_CONTENT_API_KEY&limit=all");
              var tagData = JsonSerializer.Deserialize<Tags>(response);
              if (tagData == null)
                throw new SpeckleConnectorDownloadException("Connector tags response was malformed, could not deserialize it to Tags");
              return tagData;
            });
        }
        catch (Exception ex)
        {
          Log.Error(ex, "Could not get connector tags: {exceptionMessage}", ex.Message);
          Dispatcher.UIThread.Post(() =>
          {
            MainWindow.NotificationManager.Show(new NotificationViewModel()
            {
              Title = "❌ Could not get Connectors",
              Message = "There was a problem getting the list from the server.",
            });
          }, DispatcherPriority.Normal);
          return;
        }

        foreach (var tag in tags.tags)
        {
          // Tags without head script text are skipped. The next step strips whitespace only where
          // an even number of quotes follows, so `window.group = "My Group"` becomes
          // `window.group="My Group"`.
          if (tag.codeinjection_head is null) continue;
          //remove whitespace not inside double quotes
          var codeinjection = Regex.Replace(tag.codeinjection_head, @"\s+(?=([^""]*""[^""]*"")*[^""]*$)", "");

          //check the entry is a manager tag
          var m = Regex.Match(codeinjection, @"(window.connectorTag=true)");
          if (!m.Success)
          {
            continue;
          }

          // guid
          var guidMatch = Regex.Match(codeinjection, @"(?<=window.connectorGuid="")(.*?)(?="")");
          // process names
          var processNamesMatch = Regex.Match(codeinjection, @"(?<=window.processNames="")(.*?)(?="")");
          // Stays empty when the key is absent; "A.exe, B" becomes ["a.exe", "b"].
          var processNames = new List<string>();
          if (processNamesMatch.Success)
            processNames = processNamesMatch.Value.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToList();
          // install link
          var installLinkMatch = Regex.Match(codeinjection, @"(?<=window.installLink="")(.*?)(?="")");
          // source link
          var sourceLinkMatch = Regex.Match(codeinjection, @"(?<=window.sourceLink="")(.*?)(?="")");
          // community author
          var communityMatch = Regex.Match(codeinjection, @"(?<=window.community="")(.*?)(?="")");
          // suggested
          var hostAppPathsMatch = Regex.Match(codeinjection, @"(?<=window.hostAppPaths="")(.*?)(?="")");
          // group
          var groupMatch = Regex.Match(codeinjection, @"(?<=window.group="")(.*?)(?="")");

          // Missing keys fall back to defaults: a fixed source link, empty guid and group. The
          // boolean argument is true only when the install link contains "manager", ignoring case.
          ConnectorViewModel connector = new ConnectorViewModel(
              tag.name,
              tag.description,
              tag.feature_image,
              tag.slug,
              sourceLinkMatch.Success ? sourceLinkMatch.Value : "https://code.example/connectors",
              guidMatch.Success ? guidMatch.Value : "",
              groupMatch.Success ? groupMatch.Value : "",
              processNames,
              installLinkMatch.Success ? installLinkMatch.Value.ToLowerInvariant().Contains("manager") : false,
              HomeViewModel.Instance.HostScreen
            );

          if (communityMatch.Success)
          {
            connector.Community = true;
            connector.CommunityAuthor = communityMatch.Value;
          }

          // Suggested is set only when host paths are listed, so tags without them keep the
          // constructor's default.
          if (hostAppPathsMatch.Success)
          {
            connector.Suggested = IsHostAppInstalled(hostAppPathsMatch.Value);
          }

          // Awaited one connector at a time, so tags are processed strictly in order and a slow
          // status lookup delays all later ones.
          await connector.GetVersionsAndStatus();

          // Added only after versions are known, so the pipelines place the item into its correct
          // group on first insert.
          Connectors.AddOrUpdate(connector);
          Log.Debug("Added connector {connectorSlug}, version: {connectorVersion}, latest: {connectorLatest}",
            connector.Slug, connector.Version, connector.Latest);
        }
        this.RaisePropertyChanged("HasConnectors");
        // Saves the full cache, including entries loaded earlier from the cache that the feed no
        // longer returned, for the next GetCachedConnectors.
        Config config = ConfigManager.Load();
        config.CachedConnectors = Connectors.Items.ToList();
        ConfigManager.Save(config);
        Log.Debug("Done getting connectors");
      }
      catch (Exception e)
      {
        Log.Error(e, "Could not get connectors: {exceptionMessage}", e.Message);
        var msg = e.Message;
        // Replaces a failed host-name lookup in the inner exception with a friendlier message;
        // other errors show their own text.
        if (e?.InnerException?.Message.Contains("No such host is known.") == true)
          msg = "Are you connected to the internet?";
        Dispatcher.UIThread.Post(() => MainWindow.NotificationManager.Show(new NotificationViewModel()
        {
          Title = "❌ Could not get Connectors",
          Message = msg,
        }), DispatcherPriority.Normal);
      }
    }

    /// <summary>
    /// Returns true as soon as any semicolon-separated location exists; entries that throw are
    /// ignored and the next one is tried.
    /// </summary>
    private bool IsHostAppInstalled(string hostAppPaths)
    {
      string[] locations = hostAppPaths.Split(';');
      foreach (string location in locations)
      {
        try
        {
          string l = location;
          // The two tokens are expanded case-insensitively; no other environment variables are
          // expanded.
          l = l.Replace("%localappdata%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.InvariantCultureIgnoreCase);
          l = l.Replace("%appdata%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringComparison.InvariantCultureIgnoreCase);
          // A trailing '*' makes the last backslash-separated segment a folder pattern:
          // "%appdata%\Vendor\App*" searches the expanded "...\Vendor" for directories matching
          // "App*".
          if (l.EndsWith("*"))
          {
            string[] parts = l.Split('\\');
            string folderName = parts.Last();
            string path = string.Join('\\', parts.Take(parts.Length - 1));
            if (!Directory.Exists(path)) continue;
            string[] dirs = Directory.GetDirectories(path, folderName, SearchOption.TopDirectoryOnly);
            if (dirs.Any()) return true;
          }
          else
          {
            if (Directory.Exists(l)) return true;
          }
        }
        catch { }
      }
      return false;
    }

    public void UpdateAllCommand()
    {
      Analytics.TrackEvent("Manager Update All");
      // Counts down, so if an install makes its item leave the collection, the indices still to be
      // visited are unchanged.
      for (int i = UpdatableConnectors.Count - 1; i >= 0; i--)
      {
        UpdatableConnectors[i].InstallCommand(null);
      }
    }

    /// <summary>
    /// Any non-success status or exception yields false rather than throwing, so callers only
    /// branch on the result.
    /// </summary>
    static async Task<bool> HttpPing(string address)
    {
      SpeckleLog.Logger.Information("HttpPinging {address}", address);
      try
      {
        // A new proxy-aware client is created and disposed for each ping.
        using (var httpClient = Http.GetHttpProxyClient())
        {
          var response = await httpClient.GetAsync(address).ConfigureAwait(false);
          return response.IsSuccessStatusCode;
        }
      }
      catch (Exception ex)
      {
        SpeckleLog.Logger.Warning(ex, "Exception while pinging: {message}", ex.Message);
        return false;
      }
    }
  }
}
