/*
 * The notification view, which loads its own markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Speckle.Manager.Views;

public class NotificationView : UserControl
{
  public NotificationView() => AvaloniaXamlLoader.Load(this);
}
