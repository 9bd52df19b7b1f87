// Stand-in for the NetSparkleUpdater package: the download progress arguments and the delegate
// types of the updater's events.
namespace NetSparkleUpdater.Events;

/// <summary>Progress of a download: percentage (0-100, 0 while the size is unknown) and byte counts.</summary>
public class ItemDownloadProgressEventArgs : EventArgs
{
  public ItemDownloadProgressEventArgs(int progressPercentage, long bytesReceived, long totalBytesToReceive)
  {
    ProgressPercentage = progressPercentage;
    BytesReceived = bytesReceived;
    TotalBytesToReceive = totalBytesToReceive;
  }

  public int ProgressPercentage { get; }
  public long BytesReceived { get; }
  /// <summary>-1 when the server gives no length.</summary>
  public long TotalBytesToReceive { get; }
}

public delegate void DownloadProgressEvent(object sender, ItemDownloadProgressEventArgs args);
public delegate void ItemDownloadProgressEvent(object sender, AppCastItem item, ItemDownloadProgressEventArgs args);
public delegate void DownloadEvent(AppCastItem item, string path);
public delegate void CloseApplication();
