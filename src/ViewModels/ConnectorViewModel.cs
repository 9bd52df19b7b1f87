/*
 * Backs one connector entry in the manager UI. It holds the connector's catalogue data, fetches
 * the connector's published versions from a JSON feed and detects which version is installed
 * locally. It also drives the install, update, uninstall, delete and cancel actions.
 * GetVersionsAndStatus runs GetVersions before GetInstallStatus, so the version list exists by the
 * time the installed entry is flagged. An install downloads a package to a temp folder with
 * retries: on Windows it runs the installer silently, and on macOS it unzips it and runs an
 * `installer` executable, after which the install status is read again. Each action creates a
 * fresh cancellation source, which the download, the child processes and CancelOperationCommand
 * all share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Metadata;
using Avalonia.Threading;
using DesktopNotifications;
using Material.Dialog;
using Material.Dialog.Icons;
using NetSparkleUpdater.Events;
using NuGet.Versioning;
using Polly;
using ReactiveUI;
using Sentry;
using Serilog;
using Serilog.Context;
using Speckle.Core.Api;
using Speckle.Manager.Models;
using Speckle.Manager.Views.Dialogs;
using Speckle.Manager.Views.Windows.Dialogs;
using Architecture = Speckle.Core.Api.Architecture;
using Connector = Speckle.Core.Api.Connector;
using Version = Speckle.Core.Api.Version;

namespace Speckle.Manager.ViewModels
{
  /// <summary>
  /// Under DataContract serialization only DataMember-marked members take part, so Guid, HostScreen
  /// and AvailableOnManager are left out.
  /// </summary>
  [DataContract]
  public class ConnectorViewModel : ReactiveObject, IRoutableViewModel
  {
    public IScreen HostScreen { get; }

    /// <summary>
    /// The ReactiveUI route segment is the slug, so two view models with the same slug map to the
    /// same segment.
    /// </summary>
    [DataMember]
    public string UrlPathSegment => Slug;

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public string Slug { get; set; }

    [DataMember]
    public string VideoLink { get; set; }

    [DataMember]
    public string DocsLink { get; set; }

    [DataMember]
    public string InstallLink { get; set; }

    [DataMember]
    public string SourceLink { get; set; }

    [DataMember]
    public string UninstallerPath { get; set; }

    /// <summary>
    /// Each entry is compared as a substring against lower-cased running process names, so an entry
    /// only matches if it is written in lower case.
    /// </summary>
    [DataMember]
    public List<string> ProcessNames { get; set; }

    /// <summary>
    /// Registry uninstall key id used on Windows; it is wrapped in braces and suffixed with _is1 to
    /// build the key name.
    /// </summary>
    public string Guid { get; set; }
    [DataMember]
    public bool Community { get; set; }

    [DataMember]
    public string CommunityAuthor { get; set; }

    /// <summary>
    /// Set to true when the install is found under HKEY_LOCAL_MACHINE; nothing in this class sets
    /// it back to false.
    /// </summary>
    [DataMember]
    public bool SystemWide { get; set; }

    [DataMember]
    public string Group { get; set; }

    [DataMember]
    public bool Suggested { get; set; }

    /// <summary>
    /// Built by appending the slug and a trailing slash to a fixed base address.
    /// </summary>
    public string TutorialLink => "https://docs.example/tag/" + Slug + "/";

    public ReactiveCommand<Unit, IRoutableViewModel> GoBack => MainViewModel.RouterInstance.NavigateBack;

    /// <summary>
    /// Replaced at the start of each InstallCommand and UninstallCommand. The download, the
    /// child-process kill registrations and CancelOperationCommand all read whichever instance is
    /// current.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource { get; set; }

    /// <summary>
    /// Available only when no local version was found and the catalogue offers the connector for
    /// this platform.
    /// </summary>
    public bool Available => !Installed && AvailableOnManager;

    /// <summary>
    /// True when an install applies (not installed and available) or when the feed has a newer
    /// version than the one installed.
    /// </summary>
    public bool Installable => Available || HasUpdate;

    /// <summary>
    /// Cleared by GetVersionsAndStatus when no feed version targets the current OS.
    /// </summary>
    public bool AvailableOnManager { get; set; }

    /// <summary>
    /// Derived purely from Version, which the install-status checks set to "" when nothing is
    /// found.
    /// </summary>
    public bool Installed => !string.IsNullOrEmpty(Version);

    /// <summary>
    /// Created lazily on first use, so it captures Slug as it is at that moment and keeps that
    /// value afterwards.
    /// </summary>
    protected ILogger Logger => _logger ??= Log.ForContext("connectorSlug", Slug).ForContext<ConnectorViewModel>();
    private ILogger _logger;

    /// <summary>
    /// Compares the installed Version with Latest as semantic versions. Example: Version "2.9.0"
    /// and Latest "2.10.1" parse to 2.9.0 &lt; 2.10.1, so the result is true; equal versions or an
    /// empty Latest give false.
    /// </summary>
    public bool HasUpdate
    {
      get {
        if (!this.Installed)
          return false;

        SemanticVersion installedVersion;
        try {
          installedVersion = SemanticVersion.Parse(this.Version);
        }
        catch (Exception) {
          // An installed version that cannot be parsed is treated as 0.0.1, so any parsable Latest
          // above it reports an update.
          this.Logger.Warning("Connector {connectorSlug} has an invalid semver {connectorVersion} is installed locally.", this.Slug, this.Version);
          installedVersion = new SemanticVersion(0, 0, 1);
        }

        // Parsing Latest can throw; that case is logged and falls through to false.
        try {
          if (installedVersion != null
            && !string.IsNullOrEmpty(this.Version)
            && !string.IsNullOrEmpty(this.Latest)
            && installedVersion < SemanticVersion.Parse(this.Latest))
            return true;
        }
        catch (Exception e) {
          this.Logger.Error(e, "Wrong version number set on {connectorSlug} version: {connectorVersion} latest: {connectorLatest}", this.Slug, this.Version, this.Latest);
        }

        return false;
      }
    }

    [DependsOn(nameof(Available))]
    [DependsOn(nameof(HasUpdate))]
    public string InstallText => HasUpdate ? "Update" : "Install";

    /// <summary>
    /// Status line shown during download and install; the install steps and the download progress
    /// handler overwrite it.
    /// </summary>
    [DataMember]
    public string InstallProgressText
    {
      get => _installProgressText;
      set => this.RaiseAndSetIfChanged(ref _installProgressText, value);
    }
    private string _installProgressText;

    [DataMember]
    public string ImageUrl
    {
      get => _imageUrl;
      // The download starts only when the temp file named after the URL's last segment is missing,
      // so an image cached by an earlier run is reused.
      set {
        this.RaiseAndSetIfChanged(ref _imageUrl , value);
        if (!File.Exists(ImagePath))
          DownloadImage(value);
      }
    }

    /// <summary>
    /// Persisted in the config file. Reading reloads the config and recomputes FilteredVersions as
    /// a side effect, and writing refilters first and then saves.
    /// </summary>
    public bool ShowPrereleases
    {
      get
      {
        var config = ConfigManager.Load();
        UpdateFilteredVersions(config.ShowPrereleases);
        return config.ShowPrereleases;
      }
      set
      {
        UpdateFilteredVersions(value);
        var config = ConfigManager.Load();
        config.ShowPrereleases = value;
        ConfigManager.Save(config);
      }
    }

    /// <summary>
    /// When prereleases are shown, FilteredVersions is the same list object as Versions; otherwise
    /// it is a new list without prereleases. Either way it reflects Versions only as it is at call
    /// time.
    /// </summary>
    private void UpdateFilteredVersions(bool showPrereleases)
    {
      if (showPrereleases)
      {
        FilteredVersions = Versions;
      }
      else
      {
        FilteredVersions = Versions.Where(x => !x.VersionData.Prerelease).ToList();
      }
    }

    private string _imageUrl = "";

    /// <summary>
    /// Resolves to a file in the temp folder's SpeckleManagerTemp subfolder, named after the last
    /// '/'-separated part of ImageUrl; for example ".../logos/logo.png" gives "logo.png". The
    /// setter ignores its value and only raises a change notification.
    /// </summary>
    public string ImagePath
    {
      get => Path.Combine(Path.GetTempPath(), "SpeckleManagerTemp", ImageUrl?.Split("/").Last());
      set => this.RaisePropertyChanged();
    }

    /// <summary>
    /// Base address of the version feed; GetVersions appends "/&lt;slug&gt;.json" to it.
    /// </summary>
    private string _feedsEndpoint = "https://releases.example/manager2/feeds";

    /// <summary>
    /// The setter also raises HasUpdate, Installed, Available and Installable, because those are
    /// computed from Version and raise no notifications of their own.
    /// </summary>
    [DataMember]
    public string Version
    {
      get => _version;
      private set {
        this.RaiseAndSetIfChanged(ref _version, value);
        this.RaisePropertyChanged("HasUpdate");
        this.RaisePropertyChanged("Installed");
        this.RaisePropertyChanged("Available");
        this.RaisePropertyChanged("Installable");
      }
    }
    private string _version;

    /// <summary>
    /// Raises HasUpdate and Installable, which compare against Latest; Available does not depend on
    /// it.
    /// </summary>
    [DataMember]
    public string Latest
    {
      get => _latest;
      private set {
        this.RaiseAndSetIfChanged(ref _latest, value);
        this.RaisePropertyChanged("HasUpdate");
        this.RaisePropertyChanged("Installable");
      }
    }
    private string _latest;

    /// <summary>
    /// Filled by GetVersions, newest release date first; the install-status checks set the
    /// IsInstalled flags on its entries.
    /// </summary>
    [DataMember]
    public List<VersionViewModel> Versions
    {
      get => _versions;
      private set => this.RaiseAndSetIfChanged(ref _versions, value);
    }
    private List<VersionViewModel> _versions = new List<VersionViewModel>();

    [DataMember]
    public List<VersionViewModel> FilteredVersions
    {
      get => _filteredVersions;
      private set
      {
        this.RaiseAndSetIfChanged(ref _filteredVersions, value);
      }
    }
    private List<VersionViewModel> _filteredVersions = new List<VersionViewModel>();

    /// <summary>
    /// True while an install or uninstall runs. Each helper's finally block clears it, and
    /// CancelOperationCommand clears it immediately.
    /// </summary>
    public bool InProgress
    {
      get => _inProgress;
      set => this.RaiseAndSetIfChanged(ref _inProgress, value);
    }
    private bool _inProgress;

    /// <summary>
    /// Turned on at the start of each download or install phase and turned off by the first
    /// download progress event, after which ValueProgress carries the percentage.
    /// </summary>
    public bool IndeterminateProgress
    {
      get => _indeterminateProgress;
      set => this.RaiseAndSetIfChanged(ref _indeterminateProgress, value);
    }
    private bool _indeterminateProgress;

    public double ValueProgress
    {
      get => _valueProgress;
      set => this.RaiseAndSetIfChanged(ref _valueProgress, value);
    }
    private double _valueProgress;

    /// <summary>
    /// AllVersionsCommand sets this to 1 after navigating to this connector's page.
    /// </summary>
    public int SelectedTab
    {
      get => _selectedTab;
      set => this.RaiseAndSetIfChanged(ref _selectedTab, value);
    }
    private int _selectedTab;

    /// <summary>
    /// Leaves HostScreen and all catalogue fields unset.
    /// </summary>
    public ConnectorViewModel() {}

    public ConnectorViewModel(
      string name,
      string description,
      string imageUrl,
      string slug,
      string sourceLink,
      string guid,
      string group,
      List<string> processNames,
      bool availableOnManager,
      IScreen screen
    )
    {
      this.Name = name;
      this.Description = description;
      // ImageUrl is assigned before Slug; its setter may start the image download, which needs
      // only the URL.
      this.ImageUrl = imageUrl;
      this.Slug = slug;
      this.SourceLink = sourceLink;
      this.Guid = guid;
      this.ProcessNames = processNames;
      this.HostScreen = screen;
      this.AvailableOnManager = availableOnManager;
      this.Group = group;
    }

    /// <summary>
    /// Skips connectors the catalogue does not offer. Versions must be loaded before the install
    /// status is read so the matching entry can be flagged as installed. Afterwards the connector
    /// is hidden when no version targets this OS; for example, a feed with only Windows builds
    /// leaves Versions empty on macOS, so AvailableOnManager becomes false.
    /// </summary>
    internal async Task GetVersionsAndStatus()
    {
      if (!AvailableOnManager) return;
      // these need awaiting apparently
      await GetVersions();
      await GetInstallStatus();

      // Any OS other than macOS is treated as Windows here.
      var targetOs = Os.Windows;
      if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        targetOs = Os.Mac;

      //go through versions avaiable and see which ones actually have the current platform, otherwise hide
      if (!Versions.Any(x => x.VersionData.Os == targetOs))
        AvailableOnManager = false;
    }

    /// <summary>
    /// Downloads "&lt;slug&gt;.json" from the feed, keeps the versions that match this OS and
    /// architecture, then refreshes Latest. Any failure is logged and leaves Versions unchanged.
    /// </summary>
    private async Task GetVersions()
    {
      try
      {
        // Only the download exception thrown below for a null deserialization triggers a retry, up
        // to 3 retries or 4 attempts in all. HTTP and JSON errors go straight to the outer catch.
        var connector = await Policy.Handle<SpeckleConnectorDownloadException>()
          .RetryAsync(3,
            (ex, count) => { Log.Warning(ex, "Failed to get versions {exceptionMessage}. Retrying {retryAttempt}", ex.Message, count); })
          .ExecuteAsync(async () =>
          {
            var response = await Globals.HttpClient.GetStringAsync(_feedsEndpoint + "/" + Slug + ".json");
            var versionData = JsonSerializer.Deserialize<Connector>(response);

            // A body that deserializes to null, such as the literal "null", is the case the retry
            // policy handles.
            if (versionData is null)
              throw new SpeckleConnectorDownloadException(
                "Connector versions response was malformed, could not deserialize it to Connector.");

            return versionData;
          });

        var os = Os.Windows;
        if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
          os = Os.Mac;

        // Architecture defaults to Universal for any OS architecture other than Arm64, X64 or X86;
        // X86 hosts pick X64 builds.
        var arch = Architecture.Universal;
        if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64)
          arch = Architecture.Arm;
        else if (RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X64
                 || RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.X86)
          arch = Architecture.X64;

        // Keeps builds for this OS that are Universal or match the architecture and whose number
        // lacks "hidden". The list is sorted newest date first, so First() in RefreshLatest and
        // InstallCommand yields the newest. Example: on an Arm64 Mac, a Mac/X64 build is dropped
        // and a Mac/Universal build is kept.
        Versions = connector.Versions
          .Where(x => x.Os == os
                      && (x.Architecture == Architecture.Universal || x.Architecture == arch)
                      && !x.Number.Contains("hidden"))
          .OrderByDescending(x => x.Date)
          .Select(x => new VersionViewModel(x)).ToList();

        RefreshLatest();
      }
      catch (TaskCanceledException tex)
      {
        Logger.Warning(tex, "Getting versions for {connectorSlug} was cancelled", Slug);
      }
      catch (Exception e)
      {
        Logger.Error(e, "Could not get versions for {connectorSlug}", Slug);
      }
    }

    /// <summary>
    /// Picks the newest entry allowed by the UsePrereleases setting, which is separate from
    /// ShowPrereleases (that one only filters the displayed list), and normalizes it; for example
    /// "2.14.3.1234" becomes "2.14.3". With nothing eligible, Latest becomes "", so HasUpdate
    /// reports false.
    /// </summary>
    public void RefreshLatest()
    {
      IEnumerable<VersionViewModel> versions = Versions;
      var config = ConfigManager.Load();
      if (!config.UsePrereleases)
      {
        versions = Versions.Where(x => !x.VersionData.Prerelease);
      }

      if (versions.Any())
        Latest = EnsureSemVer(versions.First().VersionData.Number);
      else
        Latest = "";
    }

    /// <summary>
    /// Only Windows and macOS are handled; on other platforms Version keeps its previous value.
    /// </summary>
    public async Task GetInstallStatus()
    {
      Logger.Debug("Checking install status for {connectorSlug}...", Slug);
      if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
        await GetInstallStatusWindows();
      }
      else if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
      {
        GetInstallStatusMac();
      }
    }

    /// <summary>
    /// Looks for the uninstall registry key in four places in order, stopping at the first found:
    /// the user's hive under HKEY_USERS\&lt;SID&gt;, HKEY_CURRENT_USER, the 32-bit WOW6432Node view
    /// under HKEY_LOCAL_MACHINE, then the native HKEY_LOCAL_MACHINE path. The last two mark the
    /// install as system-wide.
    /// </summary>
    private async Task GetInstallStatusWindows()
    {
      // Without a SID the lookup is skipped and the connector reads as not installed.
      if (Globals.Sid is null)
      {        
        Version = "";
        Logger.Error("Error getting SID: it's null");
        return;
      }
      var v = "";
      var uninstallPath = "";

      //Reset the installed version for all versions
      Versions.ForEach(x => x.IsInstalled = false);
      
      // Registry reads run on a thread-pool thread; v and uninstallPath are captured and read
      // after the await. Any exception is logged and leaves both empty, which reports not
      // installed.
      await Task.Run(() =>
      {
        try
        {
          //check if current user installed
          string path = $@"{Globals.Sid}\Software\Microsoft\Windows\CurrentVersion\Uninstall\{{{Guid}}}_is1";
          // The escaped braces in the interpolated string produce "{<Guid>}_is1"; for example, a
          // Guid of ABC gives the key name {ABC}_is1.
          var rk = Microsoft.Win32.Registry.Users.OpenSubKey(path);
       
          if (rk != null)
          {
            v = (string)rk.GetValue("DisplayVersion");
            uninstallPath = (string)rk.GetValue("UninstallString");
            Logger.Debug("Found v{DisplayVersion} under HKEY_USERS\\{path}.", v, path);
          }

          // check if current user
          if (rk == null)
          {
            path = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{Guid}}}_is1";
            rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path);
          
            if (rk != null)
            {
              v = (string)rk.GetValue("DisplayVersion");
              uninstallPath = (string)rk.GetValue("UninstallString");
              Logger.Debug("Found v{DisplayVersion} under HKEY_CURRENT_USER\\{path}.", v, path);
            }
          }

          // check if system 
          if (rk == null)
          {
            path = $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{{{Guid}}}_is1";
            rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
          
            if (rk != null)
            {
              v = (string)rk.GetValue("DisplayVersion");
              uninstallPath = (string)rk.GetValue("UninstallString");
              SystemWide = true;
              Logger.Debug("Found v{DisplayVersion} under HKEY_LOCAL_MACHINE\\{path}.", v, path);
            }
          }

          // another check if system
          if (rk == null)
          {
            path = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{{{Guid}}}_is1";
            rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
          
            if (rk != null)
            {
              v = (string)rk.GetValue("DisplayVersion");
              uninstallPath = (string)rk.GetValue("UninstallString");
              SystemWide = true;
              Logger.Debug("Found v{DisplayVersion} under HKEY_LOCAL_MACHINE\\{path}.", v, path);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Error getting install status on Win");
        }
      });

      if (!string.IsNullOrEmpty(v))
      {
        // Stored in normalized form so the match below compares like with like: a registry value
        // of "2.14.3.1234" and a feed number of "2.14.3" both become "2.14.3".
        Version = EnsureSemVer(v);

        var vvm = Versions.FirstOrDefault(x => EnsureSemVer(x.VersionData.Number) == Version);
        if (vvm != null) vvm.IsInstalled = true;

        // Quotes are stripped so that File.Exists in UninstallConnectorWindows can test the path.
        UninstallerPath = uninstallPath.Replace("\"", "");
        Logger.ForContext("uninstallerPath", UninstallerPath)
          .Information("Found valid {connectorSlug} installed version {connectorVersion}", Slug, v);
        return;
      }

      Version = "";
      Logger.Information("No valid version found.");
    }

    /// <summary>
    /// The installed version is whatever text InstallConnectorMac wrote to version.txt in the
    /// per-connector folder; when that file is missing, the connector reads as not installed.
    /// </summary>
    private void GetInstallStatusMac()
    {
      var path = GetVersionPathMac();
      
      //Reset the installed version for all versions
      Versions.ForEach(x => x.IsInstalled = false);

      if (File.Exists(path))
      {
        Version = EnsureSemVer(File.ReadAllText(path));

        VersionViewModel vvm = Versions.FirstOrDefault(x => EnsureSemVer(x.VersionData.Number) == Version);
        if (vvm != null) vvm.IsInstalled = true;

        Logger.Information("Found version {connectorVersion} in {versionFile}", Version, path);
        return;
      }

      Version = "";
      Logger.Information("No valid version found in {versionFile}.", path);
    }

    /// <summary>
    /// Order of steps: fresh cancellation source, running-process check, community confirmation,
    /// version choice, platform install, then a notification. The notification's outcome depends on
    /// whether the re-read Version equals the requested version.
    /// </summary>
    public async Task InstallCommand(object parameter = null)
    {
      // A parameter that is not a VersionViewModel becomes null, which falls back to the newest
      // version eligible under UsePrereleases.
      var version = parameter as VersionViewModel;
      _cancellationTokenSource = new CancellationTokenSource();

      if (await IsProcessRunning())
        return;

      // The community confirmation is asked only for first installs; updates skip it.
      if (Community && !Installed)
      {
        var installAnyway = await Dialogs.ShowDialog("Do you want to proceed?",
          $"The Connector for {Name} is a Community contribution maintained by {CommunityAuthor}.\n\nDo you want to install it anyways?",
          DialogIconKind.Help) as bool?;

        if (installAnyway != true) return;
      }

      var config = ConfigManager.Load();

      if (version == null)
      {
        if (!config.UsePrereleases)
          version = Versions.FirstOrDefault(x => !x.VersionData.Prerelease);
        else
          version = Versions.FirstOrDefault();
      }

      // Reaching this point with a non-empty list means every version is a prerelease while
      // prereleases are disabled.
      if (version == null && Versions.Any())
      {
        await Dialogs.ShowDialog("No stable versions available for " + Name + " yet",
          "You can install pre-releases from the Versions tab inside the connector page.", DialogIconKind.Info,
          false);
        return;
      }

      if (version == null)
      {
        await Dialogs.ShowDialog("No versions available for " + Name + " yet",
          "Please check again later or contact support.", DialogIconKind.Info, false);
        return;
      }
      
      Logger.Information("Installing v{connectorVersion}...", version.VersionData.Number);
      if (_cancellationTokenSource.Token.IsCancellationRequested)
        return;

      // Captured before installing, because Installed changes once the status is re-read.
      var downloadType = Installed ? "update" : "install";
      if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
        await InstallConnectorWindows(version);
      }
      else if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
      {
        // On macOS the old version's own installer is run with "uninstall" before the new package
        // is extracted.
        if (Installed) await UninstallConnectorMac();
        await InstallConnectorMac(version);
      }

      if (_cancellationTokenSource.Token.IsCancellationRequested)
        return;

      // Success is judged by the version read back from the registry or version.txt, not by the
      // installer's exit code. Example: a requested "2.14.3.1234" normalizes to "2.14.3", which
      // must equal Version.
      if (Version == EnsureSemVer(version.VersionData.Number))
        MainWindow.NotificationManager.Show(new NotificationViewModel()
        {
          Title = "🥳 Installation complete", Message = "Connector for " + Name + " was installed successfully!"
        });
      else
        MainWindow.NotificationManager.Show(new NotificationViewModel()
        {
          Title = "⚠️ Something went wrong", Message = "Connector for " + Name + " was not installed."
        });

      Analytics.TrackEvent("Connector Download",
        new Dictionary<string, object>() { { "type", downloadType }, { "name", Slug } });
    }

    /// <summary>
    /// Runs as a fire-and-forget handler. Success is judged by Installed being false after the
    /// helpers re-read the status.
    /// </summary>
    public async void UninstallCommand()
    {
      _cancellationTokenSource = new CancellationTokenSource();

      if (await IsProcessRunning())
        return;

      Logger.Information("Uninstalling.");

      if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
      {
        await UninstallConnectorWindows();
      }
      else if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
      {
        await UninstallConnectorMac();
      }

      if (_cancellationTokenSource.Token.IsCancellationRequested)
        return;

      if (!Installed)
        MainWindow.NotificationManager.Show(new NotificationViewModel()
        {
          Title = "🥳 Uninstallation complete", Message = "Connector for " + Name + " was removed successfully!"
        });
      else
        MainWindow.NotificationManager.Show(new NotificationViewModel()
        {
          Title = "⚠️ Something went wrong", Message = "Connector for " + Name + " was not removed."
        });

      Analytics.TrackEvent("Connector Remove", new Dictionary<string, object>() { { "name", Slug } });
    }

    /// <summary>
    /// The dialog result selects the action: 1 removes this version for this connector, 2 calls
    /// RemoveAllVersions with the version number, and 0 or any other value does nothing. A result
    /// dialog appears only when an action ran, and it reports success when the returned code is 0.
    /// </summary>
    public async void DeleteCommand(object parameter)
    {
      var version = (VersionViewModel)parameter;
      var result = 0;
      await Dispatcher.UIThread.InvokeAsync(async () =>
      {
        var dialog = new DeleteVersionDialog(version.VersionData.Number);
        result = await dialog.ShowDialog<int>();
      });

      var deleteResult = 0;

      switch(result)
      {
        case 1:
          deleteResult = await Feed.Program.RemoveVersion(Slug, version.VersionData.Number);
          break;
        case 2:
          deleteResult = await Feed.Program.RemoveAllVersions(version.VersionData.Number);
          break;
        case 0:
        default:
          break;
      }

      if (result != 0)
      {

        var operationMessage = deleteResult == 0 ? "Operation completed successfully!\nChanges will take a few minutes to show." : "Operation failed!";
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {

          var dialog = new Dialog("Delete Version", operationMessage, DialogIconKind.Info, false);
          await dialog.ShowDialog();
        });
      }
    }

    /// <summary>
    /// Returns true, after showing an error dialog, when something is running that would block
    /// install or uninstall. For the ".net" group it first opens a named mutex for every installed
    /// or updatable connector. It then scans all processes for any ProcessNames entry.
    /// </summary>
    private async Task<bool> IsProcessRunning()
    {
      // A process whose lower-cased name contains an exclusion is skipped even when it also
      // contains a listed connector process name.
      var exclusions = new List<string>()
      {
        "revitaccelerator" //ignores this watch out for random processes containing these names
      };

      if (Group == ".net")
      {
        var installed = ConnectorsViewModel.Instance.InstalledConnectors.ToList();
        installed.AddRange(ConnectorsViewModel.Instance.UpdatableConnectors.ToList());

        foreach (var connector in installed)
        {
          // The mutex is created unowned; createdNew is false when a mutex with that name already
          // exists, which is taken to mean that connector is loaded. Disposing the mutex releases
          // this handle.
          var createdNew = true;
          using Mutex mutex = new(false, "SpeckleConnector-" + connector.Slug, out createdNew);

          if (!createdNew)
          {
            await Dialogs.ShowDialog($"{connector.Name} is running",
              $"The Speckle Connector for {connector.Name} seems to running, please close it and try again. You might have to restart your machine.",
              DialogIconKind.Error, false);
            return true;
          }
        }
      }

      var processCollection = Process.GetProcesses();
      foreach (var name in ProcessNames)
      {
        foreach (Process p in processCollection)
        {
          var simplename = p.ProcessName.ToLowerInvariant();
          if (simplename.Contains(name) && !exclusions.Any(x => simplename.Contains(x)))
          {
            await Dialogs.ShowDialog($"{p.ProcessName} is running",
              "Please close it and try again. You might have to restart your machine.", DialogIconKind.Error, false);
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Per-connector folder under the user folder's Manager directory; it holds the extracted
    /// installer and version.txt.
    /// </summary>
    private string GetInstallerPathMac()
    {
      return Path.Combine(Core.Helpers.SpecklePathProvider.UserSpeckleFolderPath, "Manager", Slug);
    }

    private string GetVersionPathMac()
    {
      return Path.Combine(GetInstallerPathMac(), "version.txt");
    }

    /// <summary>
    /// Removes any file at filename, ensures the folder exists, then downloads url to filename,
    /// retrying any exception with the jittered backoff delays from Globals. Errors left after the
    /// retries are logged, except cancellation, and swallowed, so callers detect a failed download
    /// by checking that the file exists.
    /// </summary>
    private async Task DownloadInstaller(string filename, string folder, string url)
    {
      try
      {
        SafeDelete(filename);

        if (!Directory.Exists(folder))
          Directory.CreateDirectory(folder);

        ValueProgress = 0;
        IndeterminateProgress = true;
        InstallProgressText = $"Downloading Connector for {Name}...";

        Logger.Information("Downloading installer from {url}.", url);

        // The downloader shares the current cancellation source, so CancelOperationCommand aborts
        // the transfer.
        var connectorDownloader = new SpeckleConnectorDownloader(_cancellationTokenSource);
        connectorDownloader.DownloadProgressChanged += UpdateDownloader_DownloadProgressChanged;
        await Policy.Handle<Exception>()
          .WaitAndRetryAsync(Globals.DecorrelatedJitterBackoffDelay3s, (exception, timeSpan, retryAttempt, context) =>
          {
            Logger.Debug("Retrying installer download #{retryAttempt}...", retryAttempt);
          }).ExecuteAsync(async () => await Task.Run(
            () => connectorDownloader.StartFileDownloadAsync(new Uri(url), filename)).ConfigureAwait(false));

        if (_cancellationTokenSource.Token.IsCancellationRequested)
          Logger.Information("Download cancelled.");
        else
          Logger.Information("Installer downloaded to {fileName}.", filename);
      }
      catch (Exception ex)
      {
        if (ex is not TaskCanceledException)
          Logger.Error(ex, "Error Downloading Installer");
      }
    }

    /// <summary>
    /// Downloads the installer under a unique name, runs it silently with a log file, maps known
    /// failure exit codes to dialogs and re-reads the install status. A new GUID is inserted before
    /// ".exe", so setup.exe becomes setup&lt;guid&gt;.exe and a leftover file cannot collide. The
    /// finally block clears progress and deletes both the installer and the log.
    /// </summary>
    private async Task InstallConnectorWindows(VersionViewModel version)
    {
      using (LogContext.PushProperty("connectorVersion", version))
      {
        InProgress = true;

        var folder = Path.Combine(Path.GetTempPath(), "SpeckleManagerTemp");
        var filename = Path.Combine(folder, version.VersionData.Url.Split("/").Last()).Replace(".exe",
          System.Guid.NewGuid().ToString() + ".exe");
        // The log file is named after the URL's last segment with "_log.txt" appended.
        var log = Path.Combine(folder, version.VersionData.Url.Split("/").Last() + "_log.txt");

        try
        {
          await DownloadInstaller(filename, folder, version.VersionData.Url);

          if (_cancellationTokenSource.Token.IsCancellationRequested)
            return;

          if (!File.Exists(filename))
          {
            Log.Warning("Installer download is not complete. User has to re-download.");
            await Dialogs.ShowDialog("Download failed", "Could not download installer, please try again.",
              DialogIconKind.Error, false);
            InProgress = false;
            return;
          }

          ValueProgress = 0;
          IndeterminateProgress = true;
          InstallProgressText = $"Installing Connector for {Name}...";
          // Keeps the main window from hiding while the installer has focus; it is set back to
          // true after the installer exits normally.
          Globals.ShouldHideWindowIfDeactivated = false;

          Logger.Information("Executing installer subprocess.");
          using (Process process = new Process())
          {
            process.StartInfo.FileName = filename;
            // These Inno Setup switches run the installer without a startup prompt, wizard or
            // message boxes and write its log to the temp file.
            process.StartInfo.Arguments = $"/SP- /VERYSILENT /SUPPRESSMSGBOXES /LOG=\"{log}\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Cancelling kills the installer, and WaitForExitAsync with the same token then
            // throws, which lands in the catch below.
            using var killRegistration = _cancellationTokenSource.Token.Register(() => process.Kill());

            await process.WaitForExitAsync(_cancellationTokenSource.Token);

            // On failure the installer's log text is attached to the error entry before the
            // finally block deletes the file.
            if (process.ExitCode != 0)
              Logger.ForContext("installerOutput", File.Exists(log) ? File.ReadAllText(log) : "missing log file")
                .Error("Installer subprocess failed with error code {errorCode}", process.ExitCode);

            // Exit codes without a case here show no dialog; the outcome is still judged later
            // from the re-read version.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
              switch (process.ExitCode)
              {
                case (int)Speckle.Manager.Models.InnoSetupError.SetupFailedInitializeError:
                  await Dialogs.ShowDialog("Install failed", "Install failed, setup failed to initialize.",
                    DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.OperationCancelled:
                  await Dialogs.ShowDialog("Install failed", "Operation cancelled.", DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.UnknownFatalError1:
                  await Dialogs.ShowDialog("Install failed",
                    "A fatal error occurred while preparing to move to the next installation phase.",
                    DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.UnknownFatalError2:
                  await Dialogs.ShowDialog("Install failed",
                    "A fatal error occurred during the actual installation process.", DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.NoPermissionError:
                  await Dialogs.ShowDialog("Install failed", "Please try again by starting Manager with Admin rights.",
                    DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.CannotInstallError:
                  await Dialogs.ShowDialog("Install failed", "Setup cannot proceed with installation.",
                    DialogIconKind.Error, false);
                  break;
                case (int)Speckle.Manager.Models.InnoSetupError.StartupRestartNeededError:
                  await Dialogs.ShowDialog("Install failed", "System restart needed to continue.",
                    DialogIconKind.Error, false);
                  break;
              }
            });
          }

          Globals.ShouldHideWindowIfDeactivated = true;
          Logger.Information("Installer finished executing.");

          await GetInstallStatus();
        }
        catch (Exception ex)
        {
          // On the exception path, the installer log is sent to Sentry as an attachment on a
          // debug-level message.
          if (File.Exists(log))
          {
            SentrySdk.CaptureMessage("Innosetup Finished",
              scope => { scope.AddAttachment(log); }, SentryLevel.Debug);
          }

          if (ex is not TaskCanceledException)
          {
            Logger.Error(ex, "Error Installing Connector: {exceptionMessage}", ex.Message);
          }
        }
        finally
        {
          InProgress = false;
          SafeDelete(filename);
          SafeDelete(log);
        }
      }
    }

    /// <summary>
    /// Clears the per-connector folder, downloads the zip under a GUID-suffixed name, extracts it
    /// there and runs its `installer install`. Only a zero exit code writes version.txt with the
    /// raw version number, which GetInstallStatusMac reads back. The zip is deleted in the finally
    /// block.
    /// </summary>
    private async Task InstallConnectorMac(VersionViewModel version)
    {
      using (LogContext.PushProperty("connectorVersion", version))
      {
        InProgress = true;

        var folder = Path.Combine(Path.GetTempPath(), "SpeckleManagerTemp");
        var filename = Path.Combine(folder, version.VersionData.Url.Split("/").Last()).Replace(".zip",
          System.Guid.NewGuid().ToString() + ".zip");
        var installationFolder = GetInstallerPathMac();
        var versionFile = GetVersionPathMac();

        // The folder is cleared first because ZipFile.ExtractToDirectory throws when a target file
        // already exists.
        SafeDelete(installationFolder);

        try
        {
          await DownloadInstaller(filename, folder, version.VersionData.Url);

          if (_cancellationTokenSource.Token.IsCancellationRequested)
            return;

          if (!File.Exists(filename))
          {
            Log.Warning("Installer download is not complete. User has to re-download.");
            await Dialogs.ShowDialog("Download failed", "Could not download installer, please try again.",
              DialogIconKind.Error, false);
            InProgress = false;
            return;
          }

          ValueProgress = 0;
          IndeterminateProgress = true;
          InstallProgressText = $"Installing Connector for {Name}...";
          Globals.ShouldHideWindowIfDeactivated = false;

          ZipFile.ExtractToDirectory(filename, installationFolder);

          var stdout = "";
          var stderr = "";

          Logger.Information("Executing installer subprocess.");
          using (Process process = new Process())
          {
            process.StartInfo.FileName = Path.Combine(installationFolder, "installer");
            process.StartInfo.Arguments = $"install";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // Output and error lines are accumulated with newline joins so they can be attached to
            // the log entry for the exit code.
            process.OutputDataReceived += (s, e) => { stdout = string.Join("\n", stdout, e.Data); };
            process.ErrorDataReceived += (s, e) => { stderr = string.Join("\n", stderr, e.Data); };
            var start = process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            using var killRegistration = _cancellationTokenSource.Token.Register(() => process.Kill());

            await process.WaitForExitAsync(_cancellationTokenSource.Token);

            if (process.ExitCode != 0)
            {
              Logger.ForContext("installerOutput", stderr).Error("Installer subprocess failed with error code {errorCode}", process.ExitCode);
              await Dispatcher.UIThread.InvokeAsync(async () =>
              {
                await Dialogs.ShowDialog("Install failed", "Install failed, more details in the log.",
                  DialogIconKind.Error, false);
              });
            }
            else
            {
              Logger.ForContext("installerOutput", stdout).Information("Installer subprocess succeeded.");
              // Recreated in case the installer removed the folder, so that version.txt can still
              // be written.
              if (!Directory.Exists(installationFolder))
                Directory.CreateDirectory(installationFolder);

              File.WriteAllText(versionFile, version.VersionData.Number);
            }


          }

          Globals.ShouldHideWindowIfDeactivated = true;
          Logger.Information("Installer finished executing.");

          await GetInstallStatus();
        }
        catch (Exception ex)
        {
          if (ex is not TaskCanceledException)
          {
            InProgress = false;
            Logger.Error(ex, "Error Installing Connector: {exceptionMessage}", ex.Message);
          }
        }
        finally
        {
          InProgress = false;
          SafeDelete(filename);
        }
      }
    }

    /// <summary>
    /// Runs the registry-provided uninstaller silently; if that file is missing, nothing runs and
    /// only the status is re-read. A non-zero exit shows a dialog, and the re-read status then sets
    /// Version to reflect what remains.
    /// </summary>
    private async Task UninstallConnectorWindows()
    {
      try
      {
        InProgress = true;
        ValueProgress = 0;
        Globals.ShouldHideWindowIfDeactivated = false;

        if (File.Exists(UninstallerPath))
        {
          using (Process process = new Process())
          {
            process.StartInfo.FileName = UninstallerPath;
            process.StartInfo.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            using var killRegistration = _cancellationTokenSource.Token.Register(() => process.Kill());

            await process.WaitForExitAsync(_cancellationTokenSource.Token);

            if (process.ExitCode != 0)
            {
              await Dispatcher.UIThread.InvokeAsync(async () =>
              {
                await Dialogs.ShowDialog("Uninstall failed",
                  "Please close all applications and try again or uninstall from 'Programs and Features'.",
                  DialogIconKind.Error, false);
              });
            }
          }
        }

        Globals.ShouldHideWindowIfDeactivated = true;
        Logger.Information("Uninstaller finished executing.");

        await GetInstallStatus();
      }
      catch (Exception ex)
      {
        if (ex is not TaskCanceledException)
        {
          Logger.Error(ex, "Error Uninstalling Connector Win");
        }
      }
      finally
      {
        InProgress = false;
      }
    }

    /// <summary>
    /// Runs the extracted `installer uninstall`. The folder and its version.txt are removed only on
    /// a zero exit, so after a failed uninstall the connector still reads as installed.
    /// </summary>
    private async Task UninstallConnectorMac()
    {
      var installationFolder = GetInstallerPathMac();
      var versionFile = GetVersionPathMac();

      try
      {
        InProgress = true;
        ValueProgress = 0;
        Globals.ShouldHideWindowIfDeactivated = false;
        
        using (Process process = new Process())
        {
          process.StartInfo.FileName = Path.Combine(installationFolder, "installer");
          process.StartInfo.Arguments = $"uninstall";
          process.StartInfo.UseShellExecute = false;
          process.StartInfo.RedirectStandardOutput = true;
          process.StartInfo.RedirectStandardError = true;
          process.Start();
          process.BeginErrorReadLine();
          process.BeginOutputReadLine();
          using var killRegistration = _cancellationTokenSource.Token.Register(() => process.Kill());

          await process.WaitForExitAsync(_cancellationTokenSource.Token);
          if (process.ExitCode != 0)
          {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
              await Dialogs.ShowDialog("Uninstall failed",
                "Please close all applications and try again or uninstall from 'Programs and Features'.",
                DialogIconKind.Error, false);
            });
          }
          else
          {
            SafeDelete(installationFolder);
          }
              
        }

        Globals.ShouldHideWindowIfDeactivated = true;
        Logger.Information("Uninstaller finished executing.");

        await GetInstallStatus();
      }
      catch (Exception ex)
      {
        if (ex is not TaskCanceledException)
        {
          Logger.Error(ex, "Error Uninstalling Connector Mac: {exceptionMessage}", ex.Message);
        }
      }
      finally
      {
        InProgress = false;
      }
    }

    /// <summary>
    /// Signals the current source, which aborts the download and kills any running installer
    /// through the token registrations; progress is cleared at once rather than after those unwind.
    /// </summary>
    public void CancelOperationCommand()
    {
      _cancellationTokenSource.Cancel();
      InProgress = false;

      MainWindow.NotificationManager.Show(new NotificationViewModel()
      {
        Title = "❌ Operation cancelled",
        Message = "Connector for " + Name + " might have not been installed or uninstalled correctly"
      });

      Analytics.TrackEvent("Manager Cancel Ops", new Dictionary<string, object> { { "name", Slug } });
    }

    /// <summary>
    /// cleanup: we want to parse "3.5.2.29944" into a semver-compatible "3.5.2", but cannot assume that the user-provided `version` is in that format
    /// </summary>
    private string EnsureSemVer(string version)
    {
      // Only exactly four dot-separated parts are trimmed; "2.14" or "1.2.3.4.5" is returned
      // unchanged, and a null version throws on Split.
      if (version.Split(".").Length == 4)
        return string.Join('.', version.Split(".").Take(3));
      return version;
    }

    /// <summary>
    /// Raised from the download task and posted to the UI thread at Send priority so the bound
    /// values update promptly; for example, 42 gives "42% downloaded of Connector for
    /// &lt;Name&gt;".
    /// </summary>
    private void UpdateDownloader_DownloadProgressChanged(object sender, ItemDownloadProgressEventArgs args)
    {
      Dispatcher.UIThread.Post(() =>
      {
        IndeterminateProgress = false;
        ValueProgress = args.ProgressPercentage;
        InstallProgressText = $"{args.ProgressPercentage}% downloaded of Connector for {Name}";
      }, DispatcherPriority.Send);
    }

    /// <summary>
    /// UseShellExecute hands the URL to the OS shell, so a web address opens in the default browser
    /// instead of being started as an executable.
    /// </summary>
    public void OpenLinkCommand(object url)
    {
      Process.Start(new ProcessStartInfo
      {
        FileName = url.ToString(),
        UseShellExecute = true
      });
    }

    /// <summary>
    /// Navigates to this connector's page first, then selects the tab at index 1.
    /// </summary>
    public void AllVersionsCommand()
    {
      MainViewModel.RouterInstance.Navigate.Execute(this);
      SelectedTab = 1;
    }

    /// <summary>
    /// Fire-and-forget; ImagePath change is raised only after the file is written, so the view
    /// reloads the image.
    /// </summary>
    private async void DownloadImage(string url)
    {
      await Utils.DownloadImage(url, ImagePath);
      
      this.RaisePropertyChanged("ImagePath");
    }

    /// <summary>
    /// Deletes a directory tree or a single file, logging instead of throwing on failure; a path
    /// that is neither does nothing. Top-level files go first, then subdirectories recursively,
    /// then the emptied directory itself.
    /// </summary>
    private void SafeDelete(string path)
    {
      try
      {
        if (Directory.Exists(path))
        {
          DirectoryInfo directory = new DirectoryInfo(path);
          foreach (FileInfo file in directory.GetFiles()) file.Delete();
          foreach (DirectoryInfo subDirectory in directory.GetDirectories()) subDirectory.Delete(true);
          Directory.Delete(path);
        }
        else if (File.Exists(path))
        {
          File.Delete(path);
        }
      }
      catch (Exception e)
      {
        Logger.Warning(e, "Safe delete failed {exceptionMessage}", e.Message);
      }
    }
  }
}
