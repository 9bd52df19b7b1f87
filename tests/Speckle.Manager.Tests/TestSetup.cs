/*
 * Test set-up shared by every test: a headless Avalonia session running the app's own App, the
 * user folders moved to a temporary folder, and the stand-in server's content served from a
 * temporary copy of stubs/server on a loopback port that STANDIN_SERVER points at.
 */
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Speckle.Manager.Tests;
using Speckle.Manager.ViewModels;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Speckle.Manager.Tests;

public static class TestApp
{
  /// <summary>Each test's app gets a new desktop lifetime, as Program gives the app one.</summary>
  public static AppBuilder BuildAvaloniaApp()
  {
    AppBuilder builder = null!;
    var lifetime = typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
    builder = AppBuilder.Configure(() =>
    {
      lifetime.SetValue(builder, new TestLifetime());
      return new App();
    }).UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
    return builder;
  }

  /// <summary>The desktop lifetime that each test's app runs on, as Program gives it one.</summary>
  public static TestLifetime Desktop => (TestLifetime)Application.Current!.ApplicationLifetime!;
}

/// <summary>The desktop lifetime, but Shutdown is recorded: the real one also stops the dispatcher
/// that every test runs on.</summary>
public class TestLifetime : ClassicDesktopStyleApplicationLifetime, IClassicDesktopStyleApplicationLifetime, IControlledApplicationLifetime
{
  public bool ShutDown { get; private set; }

  public TestLifetime() => Args = Array.Empty<string>();

  public new void Shutdown(int exitCode = 0) => ShutDown = true;
}

public static class TestServer
{
  public static string Home { get; private set; }
  public static string Root { get; private set; }
  public static string Url { get; private set; }

  [ModuleInitializer]
  internal static void Start()
  {
    Home = Directory.CreateTempSubdirectory("manager-tests").FullName;
    Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
    Root = Path.Combine(Home, "server");
    Reset();
    var listener = new HttpListener();
    for (var port = 18765; ; port++)
    {
      Url = $"http://127.0.0.1:{port}";
      listener.Prefixes.Clear();
      listener.Prefixes.Add(Url + "/");
      try { listener.Start(); break; }
      catch (HttpListenerException) { listener = new HttpListener(); }
    }
    Environment.SetEnvironmentVariable("STANDIN_SERVER", Url);
    Task.Run(() => Serve(listener));
  }

  /// <summary>Runs the UI thread's jobs until the condition holds, failing after the given seconds.</summary>
  public static async Task Until(Func<bool> condition, int seconds = 30)
  {
    var end = DateTime.Now.AddSeconds(seconds);
    while (!condition())
    {
      Xunit.Assert.True(DateTime.Now < end, "timed out");
      Dispatcher.UIThread.RunJobs();
      await Task.Delay(50);
    }
  }

  /// <summary>Stops the hourly refresh that a MainViewModel starts 3 s after it is made, so that it
  /// does not run into a later test.</summary>
  public static void StopRefreshTimer(MainViewModel main) =>
    ((Timer)typeof(MainViewModel).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(main)!).Dispose();

  /// <summary>Puts back a fresh copy of stubs/server and an empty user folder, and stops the refresh
  /// of the window that the test's app started with.</summary>
  public static void Reset()
  {
    if (MainViewModel.Instance != null) StopRefreshTimer(MainViewModel.Instance);
    if (Directory.Exists(Root)) Directory.Delete(Root, true);
    var source = Path.Combine(RepoRoot(), "stubs", "server");
    foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
    {
      var target = Path.Combine(Root, Path.GetRelativePath(source, file));
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      File.Copy(file, target);
    }
    var config = Path.Combine(Home, "config");
    if (Directory.Exists(config)) Directory.Delete(config, true);
  }

  public static string RepoRoot([CallerFilePath] string path = "") =>
    Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path)!, "..", ".."));

  private static async Task Serve(HttpListener listener)
  {
    while (true)
    {
      var context = await listener.GetContextAsync();
      var path = Path.Combine(Root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/'));
      if (Directory.Exists(path)) path = Path.Combine(path, "index.html");
      try
      {
        var bytes = await File.ReadAllBytesAsync(path);
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
      }
      catch (IOException)
      {
        context.Response.StatusCode = 404;
      }
      context.Response.Close();
    }
  }
}
