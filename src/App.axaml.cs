/*
 * Configures the application at startup. The constructor gives the application its own
 * AppViewModel, which the tray and native menus bind to. Initialize loads the markup. After
 * framework initialization, the saved config chooses a dark or light Material theme built from
 * Primary and Accent. On a desktop lifetime, a main window with its own MainViewModel is created,
 * exit events are logged, and the dock state and position are restored.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Styles.Themes;
using Serilog;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager
{
  public class App : Application
  {
    public static readonly Color Primary = Color.FromRgb(59, 130, 246);
    public static readonly Color Secondary = Color.FromRgb(131, 180, 255);
    public static readonly Color Accent = Color.FromRgb(255, 191, 0);

    public App()
    {
      Log.Debug( "App creating" );

      // The tray icon and menus bind ShowManagerCommand, CloseCommand and TaskBarTitle by
      // reflection, so this view model must expose those names.
      DataContext = new AppViewModel();

      Log.Debug( "App created" );
    }

    private void Tray_Clicked( object sender, EventArgs e )
    {
    }

    public override void Initialize()
    {
      AvaloniaXamlLoader.Load( this );
      Log.Information( "App initialized" );
    }

    public override void OnFrameworkInitializationCompleted()
    {
      Log.Debug( "Framework initialization completed" );
      try
      {
        var config = ConfigManager.Load();

        var materialTheme = Theme.Create(
          config.DarkTheme ? Theme.Dark : Theme.Light,
          Primary,
          Accent );

        // This lookup finds the MaterialThemeBase declared in the application styles, so it needs
        // Initialize to have loaded the markup first.
        var materialThemeBase = this.LocateMaterialTheme<MaterialThemeBase>();
        materialThemeBase.CurrentTheme = materialTheme;

        Log.Debug( "Theme set to {themeVariant}", config.DarkTheme ? "dark" : "light" );

        if ( ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop )
        {
          desktop.MainWindow = new MainWindow
          {
            DataContext = new MainViewModel()
          };

          desktop.Exit += Desktop_Exit;
          desktop.ShutdownRequested += Desktop_ShutdownRequested;

          if ( config.IsDocked )
          {
            Log.Debug( "Updating Dock position: {dockPosition}", config.IsDocked );
            Utils.UpdateDocked( config.IsDocked );
            // The stored position is applied only when docked; an undocked start leaves it unused
            // here.
            Utils.UpdateWindowPosition( config.Position );
          }
        }
      }
      catch ( Exception ex )
      {
        // Catching here lets base.OnFrameworkInitializationCompleted still run, so a config or
        // theme failure is logged rather than crashing startup, possibly leaving no main window.
        Log.Fatal( ex, "Error during OnFrameworkInitializationCompleted" );
      }

      base.OnFrameworkInitializationCompleted();
    }

    private void Desktop_ShutdownRequested( object sender, ShutdownRequestedEventArgs e )
    {
      Log.Information( "Shutdown Requested by {sender}", sender.ToString() );
    }

    private void Desktop_Exit( object sender, ControlledApplicationLifetimeExitEventArgs e )
    {
      Log.Information( "Exit Requested by {sender}, exit code: {code}", sender.ToString(), e.ApplicationExitCode );
    }
  }
}
