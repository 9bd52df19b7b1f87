/*
 * The view ViewLocator builds for SettingsViewModel; it loads its own markup when constructed.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Views;

public class SettingsView : ReactiveUserControl<SettingsViewModel>
{
  public SettingsView() => AvaloniaXamlLoader.Load(this);
}
