// Stand-in for the NetSparkleUpdater package: the updater itself. It reads an RSS appcast over HTTP
// (through Speckle.Core's SpeckleHttpClientHandler, so STANDIN_SERVER applies), keeps the releases
// newer than the running app, downloads one with progress events and, in DownloadAndInstall mode,
// starts the installer and raises CloseApplication. No update windows, no timer loop. Events are
// posted to the SynchronizationContext of the thread that made the updater (the UI thread in the app).
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NuGet.Versioning;
using Speckle.Core.Helpers;

namespace NetSparkleUpdater;

public class SparkleUpdater : IDisposable
{
  private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";

  private readonly HttpClient _http = new HttpClient(new SpeckleHttpClientHandler());
  private readonly string? _referenceAssembly;
  private readonly SynchronizationContext? _context = SynchronizationContext.Current;
  private volatile Download? _download;

  private sealed record Download(AppCastItem Item, CancellationTokenSource Cancel);

  public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    : this(appcastUrl, signatureVerifier, null, null) { }

  public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier, string? referenceAssembly)
    : this(appcastUrl, signatureVerifier, referenceAssembly, null) { }

  public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier, string? referenceAssembly, IUIFactory? factory)
  {
    AppCastUrl = appcastUrl;
    SignatureVerifier = signatureVerifier;
    UIFactory = factory;
    _referenceAssembly = string.IsNullOrWhiteSpace(referenceAssembly) ? null : referenceAssembly;
  }

  public string AppCastUrl { get; set; }
  /// <summary>
  /// The verifier is only stored and read back; nothing here checks an appcast or a download
  /// against it, whereas the package uses it to check signatures once a key is known.
  /// </summary>
  public ISignatureVerifier SignatureVerifier { get; }
  public IUIFactory? UIFactory { get; }
  public LogWriter LogWriter { get; set; } = new LogWriter();
  public UserInteractionMode UserInteractionMode { get; set; } = UserInteractionMode.NotSilent;
  /// <summary>Arguments given to the installer when it is started.</summary>
  public string CustomInstallerArguments { get; set; } = "";

  public event ItemDownloadProgressEvent? DownloadMadeProgress;
  public event DownloadEvent? DownloadFinished;
  public event CloseApplication? CloseApplication;

  /// <summary>Checks once now when asked; there is no periodic loop.</summary>
  public void StartLoop(bool doInitialCheck)
  {
    if (!doInitialCheck) return;
    _ = Task.Run(async () =>
    {
      var info = await CheckForUpdatesQuietly(false).ConfigureAwait(false);
      LogWriter.PrintMessage("Initial check of {0}: {1}", AppCastUrl, info.Status);
    });
  }

  /// <summary>The running app's version: the reference assembly's when given, else the entry assembly's.</summary>
  public NuGetVersion? CurrentVersion()
  {
    try
    {
      if (_referenceAssembly != null && File.Exists(_referenceAssembly))
      {
        var info = FileVersionInfo.GetVersionInfo(_referenceAssembly).ProductVersion;
        return AppCastItem.ParseVersion(info) ?? AppCastItem.ParseVersion(AssemblyName.GetAssemblyName(_referenceAssembly).Version?.ToString());
      }
      var assembly = _referenceAssembly != null
        ? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == _referenceAssembly)
          ?? Assembly.Load(new AssemblyName(_referenceAssembly))
        : Assembly.GetEntryAssembly();
      if (assembly == null) return null;
      var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
      return AppCastItem.ParseVersion(informational) ?? AppCastItem.ParseVersion(assembly.GetName().Version?.ToString());
    }
    catch (Exception e)
    {
      LogWriter.PrintMessage("Could not read the version of {0}: {1}", _referenceAssembly ?? "the entry assembly", e.Message);
      return null;
    }
  }

  /// <summary>Reads the appcast at AppCastUrl and returns the releases newer than the running app, newest first.</summary>
  public async Task<UpdateInfo> CheckForUpdatesQuietly(bool ignoreSkippedVersions = false)
  {
    // ignoreSkippedVersions is never read, and no version is ever skipped here; the package leaves
    // out versions the user chose to skip unless the argument is true.
    var url = AppCastUrl;
    try
    {
      var current = CurrentVersion();
      if (current == null)
        return new UpdateInfo(UpdateStatus.CouldNotDetermine);
      var xml = await _http.GetStringAsync(url).ConfigureAwait(false);
      var newer = ParseAppCast(xml)
        .Select(item => (item, version: AppCastItem.ParseVersion(item.Version)))
        .Where(x => x.version != null && x.version > current)
        .OrderByDescending(x => x.version)
        .Select(x => x.item)
        .ToList();
      LogWriter.PrintMessage("Appcast {0}: running {1}, {2} newer release(s)", url, current, newer.Count);
      return new UpdateInfo(newer.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, newer);
    }
    catch (Exception e)
    {
      LogWriter.PrintMessage("Could not check {0} for updates: {1}", url, e.Message);
      return new UpdateInfo(UpdateStatus.CouldNotDetermine);
    }
  }

  private List<AppCastItem> ParseAppCast(string xml)
  {
    var items = new List<AppCastItem>();
    foreach (var node in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "item"))
    {
      var enclosure = node.Element("enclosure");
      var version = (string?)enclosure?.Attribute(SparkleNs + "version") ?? (string?)node.Element(SparkleNs + "version");
      var link = (string?)enclosure?.Attribute("url");
      if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(link))
      {
        LogWriter.PrintMessage("Skipping an appcast item without version or enclosure url: {0}", (string?)node.Element("title") ?? "");
        continue;
      }
      DateTimeOffset.TryParse((string?)node.Element("pubDate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date);
      long.TryParse((string?)enclosure?.Attribute("length"), out var length);
      items.Add(new AppCastItem
      {
        Title = ((string?)node.Element("title") ?? "").Trim(),
        Version = version.Trim(),
        DownloadLink = link.Trim(),
        PublicationDate = date.UtcDateTime,
        UpdateSize = length
      });
    }
    return items;
  }

  /// <summary>True while the download of this item (same download link) runs.</summary>
  public bool IsDownloadingItem(AppCastItem item) =>
    _download is { } d && item != null && (ReferenceEquals(d.Item, item) || d.Item.DownloadLink == item.DownloadLink);

  /// <summary>Starts downloading the item into a temporary folder and returns without waiting for it.</summary>
  public Task InitAndBeginDownload(AppCastItem item)
  {
    if (IsDownloadingItem(item)) return Task.CompletedTask;
    CancelFileDownload();
    var download = new Download(item, new CancellationTokenSource());
    _download = download;
    _ = Task.Run(() => RunDownload(download));
    return Task.CompletedTask;
  }

  /// <summary>Stops the running download; DownloadFinished is then not raised.</summary>
  public void CancelFileDownload()
  {
    var d = Interlocked.Exchange(ref _download, null);
    if (d == null) return;
    LogWriter.PrintMessage("Cancelling the download of {0}", d.Item.DownloadLink);
    d.Cancel.Cancel();
  }

  private async Task RunDownload(Download download)
  {
    var (item, cancel) = download;
    var token = cancel.Token;
    string? path = null;
    try
    {
      var name = Path.GetFileName(new Uri(item.DownloadLink).LocalPath);
      var folder = Path.Combine(Path.GetTempPath(), "SparkleUpdater", Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      path = Path.Combine(folder, string.IsNullOrEmpty(name) ? "update" : name);
      LogWriter.PrintMessage("Downloading {0} to {1}", item.DownloadLink, path);

      using var response = await _http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      var total = response.Content.Headers.ContentLength ?? (item.UpdateSize > 0 ? item.UpdateSize : -1);
      await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
      await using (var target = File.Create(path))
      {
        var buffer = new byte[81920];
        long received = 0;
        var lastPercent = -1;
        int read;
        while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
          await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
          received += read;
          var percent = total > 0 ? (int)Math.Min(100, received * 100 / total) : 0;
          if (percent != lastPercent || total <= 0)
          {
            lastPercent = percent;
            var args = new ItemDownloadProgressEventArgs(percent, received, total);
            Raise(() => DownloadMadeProgress?.Invoke(this, item, args));
          }
        }
      }
      token.ThrowIfCancellationRequested();
    }
    catch (Exception e)
    {
      // A failed download is only logged and its file deleted; no error event is raised, while the
      // package reports the failure through its DownloadHadError event.
      LogWriter.PrintMessage(token.IsCancellationRequested ? "Download of {0} cancelled" : "Download of {0} failed: {1}", item.DownloadLink, e.Message);
      Interlocked.CompareExchange(ref _download, null, download);
      TryDelete(path);
      return;
    }

    if (Interlocked.CompareExchange(ref _download, null, download) != download)
    {
      TryDelete(path); // cancelled just as it ended
      return;
    }
    LogWriter.PrintMessage("Downloaded {0}", path);
    Raise(() => DownloadFinished?.Invoke(item, path));
    if (UserInteractionMode == UserInteractionMode.DownloadAndInstall)
    {
      StartInstaller(path);
      Raise(() => CloseApplication?.Invoke());
    }
  }

  private void Raise(Action raise)
  {
    if (_context != null)
      _context.Post(_ => raise(), null);
    else
      raise();
  }

  private void StartInstaller(string path)
  {
    try
    {
      if (!OperatingSystem.IsWindows())
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
      // The downloaded file is started directly as the process, after being marked executable off
      // Windows. The package instead builds an install command that fits the file type, such as
      // msi, dmg or pkg.
      var start = new ProcessStartInfo(path, CustomInstallerArguments ?? "")
      {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(path)!
      };
      using var process = Process.Start(start);
      LogWriter.PrintMessage("Started the installer {0} {1}", path, start.Arguments);
    }
    catch (Exception e)
    {
      LogWriter.PrintMessage("Could not start the installer {0}: {1}", path, e.Message);
    }
  }

  private static void TryDelete(string? path)
  {
    try
    {
      if (path != null && File.Exists(path)) File.Delete(path);
    }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  public void Dispose()
  {
    CancelFileDownload();
    _http.Dispose();
  }
}
