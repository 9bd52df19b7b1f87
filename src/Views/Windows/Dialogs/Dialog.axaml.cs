/*
 * A message dialog with an OK button, and a Cancel button when it can be cancelled; it closes with
 * true for OK and false for Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Material.Dialog.Icons;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Speckle.Manager.Views.Windows.Dialogs;

public class Dialog : DialogUserControl
{
  public Dialog()
  {
    AvaloniaXamlLoader.Load(this);
  }

  public Dialog(string title, string message, DialogIconKind icon, bool canCancel) : this()
  {
    this.FindControl<TextBlock>("title")!.Text = title;
    this.FindControl<TextBlock>("message")!.Text = message;
    this.FindControl<Button>("cancel")!.IsVisible = canCancel;
    this.FindControl<MaterialIcon>("icon")!.Kind = icon switch
    {
      DialogIconKind.Error => MaterialIconKind.AlertCircle,
      DialogIconKind.Help => MaterialIconKind.HelpCircle,
      DialogIconKind.Send => MaterialIconKind.Send,
      _ => MaterialIconKind.Information
    };
  }

  public void Ok_Click(object sender, RoutedEventArgs e) => Close(true);

  public void Cancel_Click(object sender, RoutedEventArgs e) => Close(false);
}
