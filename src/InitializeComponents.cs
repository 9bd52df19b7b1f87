/*
 * The markup loaders of the two partial code-behinds that call InitializeComponent without
 * defining it; the other code-behinds load their markup themselves.
 */
using Avalonia.Markup.Xaml;

namespace Speckle.Manager
{
  public partial class MainWindow
  {
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
  }
}

namespace Speckle.Manager.Views
{
  public partial class ConnectorView
  {
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
  }
}
