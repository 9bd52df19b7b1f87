/*
 * Passes a second launch's first argument to the running copy. The new launch hosts the pipe and
 * writes one SYNC line. The running copy connects as a client and reads lines, bringing its window
 * forward and handing account links to the home view model.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Serilog;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Models;

internal class NamedPipeService
{
  public NamedPipeService() { }

  public async Task SendMessageAndQuit(string[] args)
  {
    var cts = new CancellationTokenSource();
    SendMessage(args, cts.Token);
    // SendMessage runs alongside this delay, and after five seconds the token cancels any wait for
    // a connection that has not happened yet.
    await Task.Delay(5000);
    cts.Cancel();
  }

  private async Task SendMessage(string[] args, CancellationToken token)
  {
    using var pipeServer = new NamedPipeServerStream("specklemanagerpipe", PipeDirection.Out, 100);
    await pipeServer.WaitForConnectionAsync(token);
    try
    {
      using (StreamWriter sw = new(pipeServer))
      {
        sw.AutoFlush = true;
        // Only the first argument is sent, and with no arguments the message is just the SYNC:
        // prefix.
        var line = args.Any() ? args[0] : "";
        sw.WriteLine($"SYNC:{line}");
      }
    }
    catch (IOException e)
    {
      Log.Error(e, "Send message: {args} failed, pipe is broken.", args);
    }
  }

  public async void StartListeningForMessage()
  {
    using (var pipeClient = new NamedPipeClientStream(".", "specklemanagerpipe", PipeDirection.In))
    {
      await pipeClient.ConnectAsync();
      using (StreamReader sr = new StreamReader(pipeClient))
      {
        string? line;
        while ((line = ReadLine(sr)) != null)
        {
          if (line.StartsWith("SYNC:") && AppViewModel.Instance != null)
          {
            AppViewModel.Instance.ShowManagerCommand();
            if (line.Contains("?add_server_account="))
            {
              await Dispatcher.UIThread.InvokeAsync(
                () => HomeViewModel.Instance.AddAccountFromServer(line),
                DispatcherPriority.Background);
            }
          }
        }
      }
    }
    // Once the writer closes its end, ReadLine returns null, and calling this again reconnects so
    // the next launch's message is read too.
    StartListeningForMessage();
  }

  /// <summary>
  /// Reads a line, or null once the writer has gone: on Unix a reconnection made while the last
  /// launch is closing its end is reset rather than refused.
  /// </summary>
  private static string? ReadLine(StreamReader reader)
  {
    try
    {
      return reader.ReadLine();
    }
    catch (IOException e)
    {
      Log.Debug(e, "Pipe reset while reading a message");
      return null;
    }
  }
}
