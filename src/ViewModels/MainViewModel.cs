/*
 * Holds the navigation router and the modal dialog state for the main window. The constructor maps
 * view models to views, navigates to the home screen, and starts a timer that posts RefreshCommand
 * to the UI thread 3 seconds after start and then every hour. The static Instance and
 * RouterInstance let other view models reach this state.
 */
using System;
using System.Reactive;
using System.Threading;
using Avalonia.Threading;
using ReactiveUI;
using Serilog;
using Splat;
using Speckle.Manager.Feed;
using Speckle.Manager.Views;
using Speckle.Manager.Views.Windows.Dialogs;

namespace Speckle.Manager.ViewModels;

public class MainViewModel : ViewModelBase, IScreen
{
  private bool _installed = false;
  /// <summary>
  /// The field keeps the timer referenced, so it keeps firing for the life of this view model.
  /// </summary>
  private Timer _timer;

  internal static MainViewModel Instance { get; private set; }
  public RoutingState Router { get; private set; }
  public static RoutingState RouterInstance { get; private set; }
  public ReactiveCommand<Unit, IRoutableViewModel> GoBack => Router.NavigateBack;

  public string Filename { get; set; }

  private bool _progress;
  public bool Progress
  {
    get => _progress;
    set => this.RaiseAndSetIfChanged(ref _progress, value);
  }
  
  public bool Installed
  {
    get => _installed;
    set => this.RaiseAndSetIfChanged(ref _installed, value);
  }

  public MainViewModel()
  {
    Log.Debug("Main initializing");
    Instance = this;
    Router = new RoutingState();

    Router.ThrownExceptions.Subscribe(exception =>
    {
      Log.Fatal(exception, "Router exception");
    });

    Locator.CurrentMutable.Register(() => new HomeView(), typeof(ReactiveUI.IViewFor<HomeViewModel>));
    Locator.CurrentMutable.Register(() => new ConnectorView(), typeof(ReactiveUI.IViewFor<ConnectorViewModel>));
    Locator.CurrentMutable.Register(() => new SettingsView(), typeof(ReactiveUI.IViewFor<SettingsViewModel>));
    RouterInstance = Router;
    // The home view model must be created before the timer starts, because its first tick uses
    // HomeViewModel.Instance.
    Router.Navigate.Execute(new HomeViewModel(this));

    _timer = new Timer(e => Dispatcher.UIThread.Post(
      () => HomeViewModel.Instance.RefreshCommand(), DispatcherPriority.Normal),
      null, TimeSpan.FromSeconds(3), TimeSpan.FromHours(1));
    Log.Debug("Main initialized");
  }

  #region dialog popup

  private DialogUserControl _dialogBody;

  /// <summary>
  /// Both values come from whether a dialog body is set, and the DialogBody setter raises both by
  /// hand.
  /// </summary>
  public bool DialogVisible => _dialogBody != null;
  public double DialogOpacity => _dialogBody == null ? 0 : 1;

  public DialogUserControl DialogBody
  {
    get => _dialogBody;
    set
    {
      this.RaiseAndSetIfChanged(ref _dialogBody, value);
      this.RaisePropertyChanged(nameof(DialogVisible));
      this.RaisePropertyChanged(nameof(DialogOpacity));
    }
  }

  public static void GoHome()
  {
    // Does nothing until both the router and the home instance exist.
    if (RouterInstance != null && HomeViewModel.Instance != null) RouterInstance.Navigate.Execute(HomeViewModel.Instance);
  }

  #endregion

  private bool? _canDeleteVersions;

  public bool CanDeleteVersions
  {
    get
    {
      // The environment check runs on first read only, and its result is cached for later reads.
      if (_canDeleteVersions == null)
      {
        _canDeleteVersions = Speckle.Manager.Feed.Program.HasRequiredEnvVars();
      }
      return (bool)_canDeleteVersions;
    }
  }
}
