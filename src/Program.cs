/*
 * The start: sets up console logging, keeps one running copy and starts the Avalonia app. A second
 * launch hands its arguments to the running copy over the named pipe and exits; the first copy
 * listens on that pipe. On Windows it registers the desktop-notification manager that
 * HomeViewModel looks up.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.ReactiveUI;
using DesktopNotifications;
using Serilog;
using Speckle.Manager.Models;
using Splat;

namespace Speckle.Manager;

internal static class Program
{
  [STAThread]
  public static void Main(string[] args)
  {
    Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();

    using var mutex = new Mutex(true, "SpeckleManagerSingleInstance", out var createdNew);
    if (!createdNew)
    {
      Log.Information("Manager is already running, handing over {args}", args);
      new NamedPipeService().SendMessageAndQuit(args).Wait();
      return;
    }

    new NamedPipeService().StartListeningForMessage();

    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
      Locator.CurrentMutable.RegisterConstant<INotificationManager>(new LoggingNotificationManager());

    try
    {
      BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
    catch (Exception ex)
    {
      Log.Fatal(ex, "Manager crashed");
    }
    finally
    {
      Log.CloseAndFlush();
    }
  }

  public static AppBuilder BuildAvaloniaApp() =>
    AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace().UseReactiveUI();
}
