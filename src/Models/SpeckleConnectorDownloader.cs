using System;
using System.Threading;
using System.Threading.Tasks;
using NetSparkleUpdater.Events;

namespace Speckle.Manager.Models;

public class SpeckleConnectorDownloader
{
  public event EventHandler<ItemDownloadProgressEventArgs> DownloadProgressChanged;

  public SpeckleConnectorDownloader(CancellationTokenSource cancellationTokenSource) { }

  public Task StartFileDownloadAsync(Uri uri, string path) => Task.CompletedTask;
}
