/*
 * The main window hides instead of closing, so the app keeps running in the tray. On activation it
 * hides itself if the first command-line argument contains "hidden". On Windows it also hides when
 * it loses focus, if Globals allows it and it isn't shown in the taskbar. The constructor
 * publishes a shared notification manager that shows at most three toasts.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Speckle.Manager.Views;

namespace Speckle.Manager
{
  public partial class MainWindow : ReactiveWindow<ViewModels.MainViewModel>
  {
    /// <summary>
    /// Each new MainWindow overwrites this, so it always points at the most recently constructed
    /// window.
    /// </summary>
    internal static WindowNotificationManager NotificationManager;

    public MainWindow()
    {
      this.WhenActivated( disposables =>
      {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

        if ( desktop != null )
        {
          if ( desktop.Args.Any() )
            if ( desktop.Args[0].Contains( "hidden" ) )
              Hide();
        }
      } );

      InitializeComponent();
      Deactivated += MainWindow_Deactivated;

      NotificationManager = new WindowNotificationManager( this )
      {
        CornerRadius = new CornerRadius( 20 ),
        MaxItems = 3,
        Classes = { "BottomStretch" }
      };
    }

    protected override void OnApplyTemplate( TemplateAppliedEventArgs e )
    {
      base.OnApplyTemplate( e );
    }

#region event handlers

    private void MainWindow_Deactivated( object? sender, EventArgs e )
    {
      // NOTE: The show in taskbar test forces macOS users to click the dock to get the main UI up.
      //       Those which choose to have the window show in Windows are expecting it to hide
      if ( System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform( System.Runtime.InteropServices.OSPlatform.Windows ) && Globals.ShouldHideWindowIfDeactivated
          && !ShowInTaskbar )
        Hide();
    }

    protected override void OnClosing( WindowClosingEventArgs e )
    {
      Hide();
      // Cancelling turns every close request into a hide, so the same window instance can be shown
      // again.
      e.Cancel = true;
      base.OnClosing( e );
    }

#endregion
  }
}
