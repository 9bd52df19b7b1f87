/*
 * Code-behind for the removal confirmation: the constructor loads the markup, whose two buttons
 * call the handlers below to close the dialog with a result.
 */
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Speckle.Manager.Views.Windows.Dialogs;
namespace Speckle.Manager.Views.Dialogs;
public class RemoveAccountDialog : DialogUserControl
{
    public string Email { get; set; }
    public string ServerUrl { get; set; }

    public RemoveAccountDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Close passes true when removal is confirmed, and false for Cancel.
    /// </summary>
    public void Remove_Click(object sender, RoutedEventArgs e) => Close(true);
    public void Close_Click(object sender, RoutedEventArgs e) => Close(false);
}
