/*
 * Asks for the URL of the server to add an account for, filled with the given URL; closes with
 * the URL for Add and with null for Cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Speckle.Manager.Views.Windows.Dialogs;

public class AddAccountDialog : DialogUserControl
{
  public AddAccountDialog()
  {
    AvaloniaXamlLoader.Load(this);
  }

  public AddAccountDialog(string serverUrl) : this()
  {
    Url.Text = serverUrl;
  }

  private TextBox Url => this.FindControl<TextBox>("url")!;

  public void Add_Click(object sender, RoutedEventArgs e) => Close(Url.Text);

  public void Cancel_Click(object sender, RoutedEventArgs e) => Close(null);
}
