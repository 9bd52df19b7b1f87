/*
 * Runs the main screen of a desktop manager app: it refreshes accounts, connectors and blog posts,
 * checks for and installs app updates with NetSparkle, and raises desktop and in-app
 * notifications. MainViewModel's timer calls RefreshCommand, which is the hub. The first
 * successful run installs any pending update, then loads cached data and live accounts and
 * connectors. Later runs only check for updates. Progress flags and texts are bound by the view.
 * The selected tab is saved to the config on every change. Notification clicks and alert buttons
 * switch tabs and report analytics events.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using DesktopNotifications;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.SignatureVerifiers;
using Polly;
using ReactiveUI;
using Serilog;
using Speckle.Core.Helpers;
using Speckle.Manager.Models;
using Splat;
using ILogger = Serilog.ILogger;

namespace Speckle.Manager.ViewModels;

public class HomeViewModel : ViewModelBase, IRoutableViewModel
{
  public string UrlPathSegment { get; } = "home";
  
  /// <summary>
  /// Set either from the config cache or from the live feed fetched by GetBlogPosts.
  /// </summary>
  private List<Post> _posts;
  public List<Post> Posts
  {
    get => _posts;
    private set => this.RaiseAndSetIfChanged(ref _posts, value);
  }
  
  private int _selectedTab;
  private string _updateText;
  private bool _showFullScreenProgress;
  private double _valueFullScreenProgress;
  private bool _showSubtleProgress;
  private bool _isRefreshing;
  private bool _canCancelUpdate;
  /// <summary>
  /// Stays true until a refresh gets past the internet check, so an offline start repeats the
  /// first-load work on the next refresh.
  /// </summary>
  private bool _firstLoad = true;
  private bool _hasUpdate = false;
  private string _fullScreenProgressText = "Checking for updates...";
  private bool _isOffline = false;
  /// <summary>
  /// Set by CancelUpdate and polled by InstallUpdate and _sparkle_CloseApplication to stop the
  /// update path between steps.
  /// </summary>
  private bool _cancelUpdate = false;
  private bool _showAlert = false;
  private string _alertImage;
  private string _alertTitle;
  private string _alertText;
  /// <summary>
  /// Records whether the main window was inactive when a desktop notification was clicked, so
  /// SkipUpdateCommand can hide it again.
  /// </summary>
  private bool _isMinimized = false;

  #region logging

  internal ILogger _logger;
  /// <summary>
  /// The contextual logger is created on first use and reused after that.
  /// </summary>
  protected ILogger Logger
  {
    get
    {
      _logger ??= Log.ForContext<HomeViewModel>();
      return _logger;
    }
  }
  #endregion
  
  #region sparkle

  private NetSparkleUpdater.SparkleUpdater _sparkle;
  private readonly INotificationManager _notificationManager;

  /// <summary>
  /// The beta feed is read only from CheckHasUpdate when the config opts into beta. Windows and all
  /// other platforms use separate feeds.
  /// </summary>
  private string _betaAppCastUrl =>
    RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
      ? "https://updates.example/manager2/installer/appcast-beta.xml"
      : "https://updates.example/manager2/installer/appcast-mac-beta.xml";

  private string _appCastUrl =>
    RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
      ? "https://updates.example/manager2/installer/appcast.xml"
      : "https://updates.example/manager2/installer/appcast-mac.xml";

  #endregion

  #region public properties and commands

  /// <summary>
  /// Set by the screen constructor, so MainViewModel and the notification handlers can reach the
  /// live instance. A later instance replaces it.
  /// </summary>
  public static HomeViewModel Instance { get; private set; }
  public IScreen HostScreen { get; }
  public bool IsDebug => false;

  public ConnectorsViewModel Connectors { get; private set; }

  public AccountsViewModel Accounts { get; private set; }

  /// <summary>
  /// Write-only. Assigning a post opens its URL in the default browser through the shell, with a
  /// tracking query appended. A null post opens nothing.
  /// </summary>
  public Post SelectedPost
  {
    set
    {
      if (value == null)
        return;
      var psi = new ProcessStartInfo {UseShellExecute = true, FileName = value.url + "?utm_source=manager"};
      Process.Start(psi);
    }
  }
  
  /// <summary>
  /// Each assignment reloads the config and saves the new tab, including the assignment made in the
  /// constructor.
  /// </summary>
  public int SelectedTab
  {
    get => _selectedTab;
    set
    {
      this.RaiseAndSetIfChanged(ref _selectedTab, value);
      Config c = ConfigManager.Load();
      c.HomeTab = _selectedTab;
      ConfigManager.Save(c);

      // Tab 2 is the tab that account flows open. It fires a page-view event only when at least
      // one loaded account can be upgraded.
      if (value == 2 && Accounts?.Accounts != null && Accounts.Accounts.Any(a => a.IsUpgradable))
      {
        AccountUpgradeUtils.TrackUpgradeEvent("page-viewed");
      }
    }
  }

  public bool HasUpdate
  {
    get => _hasUpdate;
    private set => this.RaiseAndSetIfChanged(ref _hasUpdate, value);
  }

  public string UpdateText
  {
    get => _updateText;
    private set => this.RaiseAndSetIfChanged(ref _updateText, value);
  }

  public string FullScreenProgressText
  {
    get => _fullScreenProgressText;
    set => this.RaiseAndSetIfChanged(ref _fullScreenProgressText, value);
  }

  public bool ShowFullScreenProgress
  {
    get => _showFullScreenProgress;
    private set => this.RaiseAndSetIfChanged(ref _showFullScreenProgress, value);
  }

  /// <summary>
  /// Only values in between show a bar. For example, 0 and 100 give a spinning indicator, while
  /// 42.5 gives a determinate bar.
  /// </summary>
  public bool IndeterminateFullScreenProgress => ValueFullScreenProgress == 0 || ValueFullScreenProgress > 99;

  public double ValueFullScreenProgress
  {
    get => _valueFullScreenProgress;
    set
    {
      this.RaiseAndSetIfChanged(ref _valueFullScreenProgress, value);
      // Raised by hand because the computed property has no setter that could notify on its own.
      this.RaisePropertyChanged(nameof(IndeterminateFullScreenProgress));
    }
  }

  public bool ShowSubtleProgress
  {
    get => _showSubtleProgress;
    private set => this.RaiseAndSetIfChanged(ref _showSubtleProgress, value);
  }

  public bool IsRefreshing
  {
    get => _isRefreshing;
    private set => this.RaiseAndSetIfChanged(ref _isRefreshing, value);
  }

  public bool IsOffline
  {
    get => _isOffline;
    private set => this.RaiseAndSetIfChanged(ref _isOffline, value);
  }

  public bool CanCancelUpdate
  {
    get => _canCancelUpdate;
    private set => this.RaiseAndSetIfChanged(ref _canCancelUpdate, value);
  }
  
  public string AlertImage
  {
    get => _alertImage;
    set => this.RaiseAndSetIfChanged(ref _alertImage, value);
  }

  public string AlertTitle
  {
    get => _alertTitle;
    set => this.RaiseAndSetIfChanged(ref _alertTitle, value);
  }

  public string AlertText
  {
    get => _alertText;
    set => this.RaiseAndSetIfChanged(ref _alertText, value);
  }

  public bool ShowAlert
  {
    get => _showAlert;
    set => this.RaiseAndSetIfChanged(ref _showAlert, value);
  }

  #endregion

  #region constructor

  /// <summary>
  /// Parameterless constructor with no setup, so none of the child view models or the updater
  /// exist.
  /// </summary>
  public HomeViewModel()
  {
  }

  /// <summary>
  /// The try covers every step, so a failure is logged and the object stays only partly set up. For
  /// example, _sparkle may still be null.
  /// </summary>
  public HomeViewModel(IScreen screen)
  {
    try
    {
      Logger.Debug("Home initializing");
      // The full-screen progress stays up until RefreshCommand finds connectors or finishes.
      if (!Design.IsDesignMode) ShowFullScreenProgress = true;

      Instance = this;
      HostScreen = screen;
      Connectors = new ConnectorsViewModel();
      Accounts = new AccountsViewModel();
      Config c = ConfigManager.Load();
      SelectedTab = c.HomeTab;
      if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime appLife)
      {
        // A first argument such as "abc?add_server_account=xyz" starts the account flow with
        // "xyz".
        if (appLife.Args.Any() && appLife.Args[0].Contains("?add_server_account="))
        {
          AddAccountFromServer(appLife.Args[0]);
        }
      }

      // The updater must exist before the timer's first RefreshCommand, which calls
      // CheckHasUpdate.
      Sparkle();

      // Desktop toasts are wired on Windows only. Elsewhere _notificationManager stays null, and
      // both Show methods return early.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      {
        _notificationManager = Locator.Current.GetService<INotificationManager>();
        if (_notificationManager != null)
        {
          _notificationManager.NotificationActivated += OnNotificationActivated;
          _notificationManager.NotificationDismissed += OnNotificationDismissed;
        }
        else
        {          
          Logger.Warning("Missing notification manager");
        }
      }
        

      Analytics.TrackEvent("Manager Start");
      Logger.Debug("Home initialized");
    }
    catch (Exception ex)
    {
      Logger.Error(ex, "Home initialization failed {exceptionMessage}", ex.Message);
    }
  }

    #endregion

  #region commands

  internal void AddAccountFromServer(string arg)
  {
    Logger.Information("Adding server account: {arg}", arg);
    Analytics.TrackEvent("Manager Server Flow");
    SelectedTab = 2;
    // Takes the text after the first marker. An argument without the marker throws at the index.
    Accounts.LaunchAccountFlow(arg.Split("?add_server_account=")[1]);
  }

  public void TestCommand()
  {
    ShowDesktopNotificationForAccountUpgrades();
  }

  /// <summary>
  /// async void, so callers such as the timer do not wait for it. Overlap is blocked by the
  /// IsRefreshing flag checked first.
  /// </summary>
  internal async void RefreshCommand()
  {
    //skip if already refreshing
    if (IsRefreshing) return;

    Logger.Information("Starting refreshing sequence.");
    IsRefreshing = true;

    try
    {
      if (await Http.UserHasInternet())
      {
        IsOffline = false;
        // The first load installs a pending update before anything else. InstallUpdate may end
        // with the app shutting down through _sparkle_CloseApplication.
        if (_firstLoad) // do stuff only on first load, to save time
        {
          Logger.Information("First load refresh");
          await InstallUpdate();
          Connectors.GetCachedConnectors();
          GetCachedBlogPosts();
          // Cached connectors are enough to drop the full-screen overlay early, while live data
          // keeps loading under the subtle progress bar.
          if (Connectors.Connectors.Count > 0) ShowFullScreenProgress = false;
        }
        else
        {
          ShowSubtleProgress = true;
          await CheckHasUpdate();
        }

        ShowSubtleProgress = true;
        FullScreenProgressText = "Refreshing accounts...";
        Logger.Debug(FullScreenProgressText);
        await Accounts.GetAccounts(true);
        Logger.Information("Refresh found {count} Speckle accounts.", Accounts.Accounts.Count);

        FullScreenProgressText = "Refreshing connectors...";
        Logger.Debug(FullScreenProgressText);
        await Connectors.GetConnectors();
        Logger.Information("Refresh found {count} connectors.", Connectors.Connectors.Count);

        // With no accounts, the account tab is opened so the user can add one.
        if (!Accounts.HasAccounts) SelectedTab = 2;

        ShowSubtleProgress = false;
        ShowFullScreenProgress = false;
  
        // Toasts are raised once per app run, on the first load that gets online.
        if (_firstLoad && Connectors.UpdatableConnectors.Any()) 
          ShowToastNotification();

        if (_firstLoad)
        {
          ShowDesktopNotificationForAccountUpgrades();
        }
      } //no internet case
      else
      {
        Dispatcher.UIThread.Post(() =>
        {
          MainWindow.NotificationManager.Show(new NotificationViewModel
          {
            Title = "⚠️ Oh no!", Message = "Could not reach the internet, are you connected?"
          });
        }, DispatcherPriority.Background);
        ShowFullScreenProgress = false;
        IsOffline = true;
        // Reset here because the early return skips the shared reset at the end. _firstLoad stays
        // true.
        IsRefreshing = false;
        Logger.Warning("Could not reach the interweb");
        return;
      }

      // finish getting blog posts
      GetBlogPosts();
    }
    catch (Exception e)
    {
      Logger.Error(e, "Could not refresh: {exceptionMessage}", e.Message);
    }

    // Reached after success or a logged exception, so a failed refresh still counts as the first
    // load and releases the guard.
    _firstLoad = false;
    IsRefreshing = false;
    Logger.Information("Refreshing sequence complete.");
  }
  
  public void OpenSettingsCommand()
  {
    MainViewModel.RouterInstance.Navigate.Execute(new SettingsViewModel(HostScreen));
  }

  #endregion

  #region notifications
  public void ShowToastNotification()
  {    
    Config config = ConfigManager.Load();
    // The MuteAlerts config flag suppresses both toast kinds.
    if (!config.MuteAlerts)
    {
      if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || _notificationManager == null)
        return;
      
      int connectorUpdateCount = Connectors.UpdatableConnectors.Count;
      // A count of 1 gives "1 Connector". Any other count, including 0, gets an "s".
      string plural = connectorUpdateCount == 1 ? "" : "s";
  
      var notification = new Notification
      {
        Title = "🙌 Speckle Updates available",
        Body = $"You have {Connectors.UpdatableConnectors.Count} Connector{plural} ready to be updated!",
        Buttons =
        {
          ("Update Now", "update")
        }
      };

      _notificationManager.ShowNotification(notification);
    }
  }
  
  public void ShowDesktopNotificationForAccountUpgrades()
  {
    Config config = ConfigManager.Load();
    // NumActionItems of 0 means there is nothing to upgrade, so no toast is shown.
    if (config.MuteAlerts || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||_notificationManager == null || Accounts.NumActionItems == 0)
      return;

    var notification = new Notification
    {
      Title = "🙌 Upgrade to the new Speckle Web App",
      Body = "You have a Speckle account that can be upgraded to the new Web App for an improved experience.",
      Buttons =
      {
        ("Upgrade Now", "upgradeAccount")
      }
    };

    _notificationManager.ShowNotification(notification);
  }


  void OnNotificationDismissed(object sender, NotificationDismissedEventArgs e)
  {
    Analytics.TrackEvent("Manager Toast", new Dictionary<string, object>() { { "name", "dismiss" } });
  }

  void OnNotificationActivated(object sender, NotificationActivatedEventArgs e)
  {
    // The action ids match the button ids set in the two Show methods. Each maps to the tab it
    // opens, 1 for updates and 2 for accounts.
    switch (e.ActionId)
    {
      case "update":
        DesktopNotificationClicked("update", 1);
        break;

      case "upgradeAccount":
        DesktopNotificationClicked("upgradeAccount", 2);
        break;

      default:
        Log.Error("Unknown desktop notification id, {actionId}", e.ActionId);
        break;
    }
  }

  void DesktopNotificationClicked(string eventName, int managerTabIndexToOpen)
  {
    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime appLife)
    {
      // Read before ShowManagerCommand brings the window forward; after that it would always look
      // active.
      _isMinimized = !appLife.MainWindow.IsActive;
      AppViewModel.Instance.ShowManagerCommand();
    }

    SelectedTab = managerTabIndexToOpen;

    Analytics.TrackEvent("Manager Toast", 
      new Dictionary<string, object>() { { "name", "click" }, { "toast", eventName } });
  }
  #endregion
  
  private void GetCachedBlogPosts()
  {
    var config = ConfigManager.Load();
    // A missing or empty cache leaves Posts as it was.
    if (config.CachedPosts == null || !config.CachedPosts.Any())
      return;
    Posts = config.CachedPosts;
  }

  #region public triggers
  
  public void UpdateNowCommand()
  {
    // Both alert buttons set the global window-hiding flag to true.
    Globals.ShouldHideWindowIfDeactivated = true;
    SelectedTab = 1;
    ShowAlert = false;
    Analytics.TrackEvent("Manager Alert", new Dictionary<string, object>() { { "name", "update" } });
  }

  public void SkipUpdateCommand()
  {
    Globals.ShouldHideWindowIfDeactivated = true;
    ShowAlert = false;
    
    // if the app was minimized by the auto or manual refresh, hide it again
    if (_isMinimized && Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime appLife && !appLife.MainWindow.ShowInTaskbar)
    {
      appLife.MainWindow.Hide();
    }

    Analytics.TrackEvent("Manager Alert", new Dictionary<string, object>() { { "name", "skip" } });
  }
  
  #endregion
  
  #region get blog posts
  
  private async Task GetBlogPosts()
  {
    try
    {
      Logger.Information("Getting blog posts");
      // Retries up to 3 times, so at most 4 attempts, and only for the malformed-response
      // exception thrown below. HTTP and JSON errors go straight to the catch.
      var retryPolicy = Policy
        .Handle<SpeckleConnectorDownloadException>()
        .RetryAsync(
          retryCount: 3,
          onRetry: (ex, count) =>
          {
            Log.Warning(ex, "Failed to get blog posts {exceptionMessage}. Retrying {retryAttempt}", ex.Message, count);
          }
        );

      Posts = await retryPolicy.ExecuteAsync(async () =>
      {
        var response =
          await Globals.HttpClient.GetStringAsync(
            "https://blog.example/ghost/api/v3/content/posts/?key=YOUR_CONTENT_API_KEY&limit=12&include=tags,authors&order=published_at%20DESC&filter=tag:[blog,tutorials]");
        var blogPostsData = JsonSerializer.Deserialize<BlogPosts>(response).posts;
        if (blogPostsData is null)
          throw new SpeckleConnectorDownloadException(
            "Response containing blog posts was malformed, could not deserialize it to BlogPosts");

        return blogPostsData;
      });
      // A successful fetch replaces the cached copy that GetCachedBlogPosts shows on the next
      // start.
      Config config = ConfigManager.Load();
      config.CachedPosts = Posts;
      ConfigManager.Save(config);
      Logger.Information("Got {count} blog posts", Posts.Count);
    }
    catch (Exception ex)
    {
      Logger.Error(ex, "Error getting blog posts {exceptionMessage}", ex.Message);
      Dispatcher.UIThread.Post(() =>
      {
        MainWindow.NotificationManager.Show(new NotificationViewModel
        {
          Title = "⚠️ Internet issue!",
          Message = "Could not get the blog posts"
        });
      }, DispatcherPriority.Normal);
    }
  }
  #endregion

  #region updates

  private async void Sparkle()
  {
    Logger.Information("Sparkle initializing");
    // Ed25519Checker in UseIfPossible mode checks signatures when the feed supplies them.
    // DownloadAndInstall lets the library install a finished download itself.
    _sparkle = new SparkleUpdater(_appCastUrl, new Ed25519Checker(SecurityMode.UseIfPossible))
    {
      LogWriter = new LogWriter(true), UserInteractionMode = UserInteractionMode.DownloadAndInstall
    };
    _sparkle.DownloadFinished += _sparkle_FinishedDownloading;
    _sparkle.CloseApplication += _sparkle_CloseApplication;
    _sparkle.DownloadMadeProgress += _sparkle_DownloadMadeProgress;

    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      _sparkle.CustomInstallerArguments = "/SP- /VERYSILENT"; //runs installer silently

    // With false, no check runs at start. Checks here come from CheckHasUpdate calls.
    _sparkle.StartLoop(false);
    Logger.Information("Sparkle initialized");
  }

  private async Task<UpdateInfo> CheckHasUpdate()
  {
    Logger.Debug("Checking for updates...");
    var config = ConfigManager.Load();
    Logger.Debug($"UseBeta={config.UseBeta}");

    var beta = "";

    // Reset first because the beta check leaves the shared updater pointed at the beta feed.
    _sparkle.AppCastUrl = _appCastUrl;
    var info = await _sparkle.CheckForUpdatesQuietly(false);

    // beta channel happens only if user opted in to it
    if (config.UseBeta)
    {
      _sparkle.AppCastUrl = _betaAppCastUrl;
      var infoBeta = await _sparkle.CheckForUpdatesQuietly(false);

      // use beta if no release or beta is newer
      if (infoBeta.Status == UpdateStatus.UpdateAvailable &&
          ((info.Status != UpdateStatus.UpdateAvailable
            || infoBeta.Updates.First() > info.Updates.First()) || info.Status != UpdateStatus.UpdateAvailable))
      {
        beta = "-beta";
        info = infoBeta;
      }
    }

    // While the full-screen progress is up, as InstallUpdate sets it, no banner or in-app notice
    // appears and HasUpdate stays false, because that path installs the update directly.
    if (info.Status == UpdateStatus.UpdateAvailable && !ShowFullScreenProgress)
    {
      HasUpdate = true;
      UpdateText = beta == "" ? "Update" : "Beta update";
      UpdateText += " available, install it now 🎊";

      Dispatcher.UIThread.Post(() =>
      {
        MainWindow.NotificationManager.Show(new NotificationViewModel
        {
          Title = "🎁 Update available!",
          Message = "A new version of Manager is ready to be downloaded"
        });
      }, DispatcherPriority.Background);

      Logger.Information(UpdateText);
    }
    else
    {
      HasUpdate = false;
      UpdateText = "No updates available";
    }

    Logger.Information("Update status: {status}", info.Status);
    return info;
  }

  /// <summary>
  /// Shows the full-screen overlay, downloads the first update item, and waits for it to finish. It
  /// gives the user 3 seconds before the library's close event shuts the app.
  /// </summary>
  private async Task InstallUpdate()
  {
    ShowFullScreenProgress = true;
    FullScreenProgressText = "Checking for updates...";
    Logger.Information(FullScreenProgressText);

    try
    {
      var updates = await CheckHasUpdate();

      if (updates.Status == UpdateStatus.UpdateAvailable)
      {
        CanCancelUpdate = true;
        _cancelUpdate = false;
        FullScreenProgressText = "Downloading update...";
        Logger.Information(FullScreenProgressText);
        await _sparkle.InitAndBeginDownload(updates.Updates.First());
        // Cancellation is checked after the download starts, during the wait and after it, so
        // CancelUpdate stops the flow at whichever step is running.
        if (_cancelUpdate) return;

        await Task.Run(() =>
        {
          // Spins on a worker thread until the updater reports the item is no longer downloading,
          // so the UI thread stays free.
          while (_sparkle.IsDownloadingItem(updates.Updates.First()))
          {
            if (_cancelUpdate) return;
          }
        });

        if (_cancelUpdate) return;

        FullScreenProgressText = "Closing and launching updater...";
        Logger.Information(FullScreenProgressText);
        Analytics.TrackEvent("Manager Update");

        await Task.Delay(3000);
      }
    }
    catch (Exception ex)
    {
      Logger.Fatal(ex, "Error installing update {exceptionMessage}", ex.Message);
    }
  }

  private void _sparkle_DownloadMadeProgress(object sender, AppCastItem item, ItemDownloadProgressEventArgs args)
  {
    // Drives the determinate bar. The finished-download handler resets it to 0, which switches the
    // bar back to indeterminate.
    ValueFullScreenProgress = args.ProgressPercentage;
  }

  private async void _sparkle_CloseApplication()
  {
    if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // The same 3-second window lets a late CancelUpdate stop the shutdown.
      await Task.Delay(3000);
      if (_cancelUpdate) return;
      Logger.Information("Application closing");
      desktop.Shutdown();
    }
  }

  private void _sparkle_FinishedDownloading(AppCastItem item, string downloadPath)
  {
    Logger.Information("Update downloaded");
    ValueFullScreenProgress = 0;
  }

  public void CancelUpdate()
  {
    Logger.Information("Update cancelled");
    _sparkle.CancelFileDownload();
    _cancelUpdate = true;
    // On the first load the overlay stays up. RefreshCommand hides it once accounts and connectors
    // are loaded.
    if (!_firstLoad)
      ShowFullScreenProgress = false;
  }

  #endregion
}
