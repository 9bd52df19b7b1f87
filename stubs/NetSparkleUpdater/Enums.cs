// Stand-in for the NetSparkleUpdater package: the enums the app names.
namespace NetSparkleUpdater.Enums;

/// <summary>What the updater does after a download: only DownloadAndInstall starts the installer.</summary>
public enum UserInteractionMode
{
  NotSilent,
  DownloadNoInstall,
  DownloadAndInstall
}

/// <summary>How strictly signatures are checked; UseIfPossible checks only when a key is known.</summary>
public enum SecurityMode
{
  UseIfPossible
}

/// <summary>The outcome of reading an appcast.</summary>
public enum UpdateStatus
{
  UpdateAvailable,
  UpdateNotAvailable,
  CouldNotDetermine
}
