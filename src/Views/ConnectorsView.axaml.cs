/*
 * Builds the connector list screen by loading its XAML layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Speckle.Manager.Views;

public class ConnectorsView : UserControl
{
  public ConnectorsView() => InitializeComponent();

  private void InitializeComponent()
  {
    AvaloniaXamlLoader.Load(this);
  }
}
