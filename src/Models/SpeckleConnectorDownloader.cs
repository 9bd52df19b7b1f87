/*
 * Downloads a connector's installer to a file through the shared HttpClient, raising progress as
 * the bytes arrive; cancelling the caller's token stops it and leaves no partial file behind.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NetSparkleUpdater.Events;

namespace Speckle.Manager.Models;

public class SpeckleConnectorDownloader
{
  public event EventHandler<ItemDownloadProgressEventArgs> DownloadProgressChanged;

  private readonly CancellationTokenSource _cancellationTokenSource;

  public SpeckleConnectorDownloader(CancellationTokenSource cancellationTokenSource)
  {
    _cancellationTokenSource = cancellationTokenSource;
  }

  public async Task StartFileDownloadAsync(Uri uri, string path)
  {
    var token = _cancellationTokenSource.Token;
    try
    {
      using var response = await Globals.HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
      response.EnsureSuccessStatusCode();
      var total = response.Content.Headers.ContentLength ?? -1;
      await using var source = await response.Content.ReadAsStreamAsync(token);
      await using var file = File.Create(path);
      var buffer = new byte[81920];
      long received = 0;
      int read;
      while ((read = await source.ReadAsync(buffer, token)) > 0)
      {
        await file.WriteAsync(buffer.AsMemory(0, read), token);
        received += read;
        var percent = total > 0 ? (int)(received * 100 / total) : 0;
        DownloadProgressChanged?.Invoke(this, new ItemDownloadProgressEventArgs(percent, received, total));
      }
    }
    catch (Exception)
    {
      // The file is closed by now; a cancelled download ends quietly, a failed one is rethrown.
      if (File.Exists(path)) File.Delete(path);
      if (!token.IsCancellationRequested) throw;
    }
  }
}
