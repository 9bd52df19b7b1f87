/*
 * The view for HomeViewModel, typed through ReactiveUI; it loads its own markup when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Views;

public class HomeView : ReactiveUserControl<HomeViewModel>
{
  public HomeView() => AvaloniaXamlLoader.Load(this);
}
