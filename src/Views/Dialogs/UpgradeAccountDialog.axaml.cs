/*
 * Closes the dialog with true for upgrade or false for cancel, while the info link records a
 * tracking event and opens a help page without closing it.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Speckle.Manager.Models;
using Speckle.Manager.Views.Windows.Dialogs;
using Serilog;

namespace Speckle.Manager.Views.Dialogs
{
  public class UpgradeAccountDialog : DialogUserControl
  {
    public UpgradeAccountDialog()
    {
      InitializeComponent();
    }

    private void InitializeComponent()
    {
      AvaloniaXamlLoader.Load(this);
    }

    public void Add_Click(object sender, RoutedEventArgs e)
    {
      Close(true);
    }
    
    public void Close_Click(object sender, RoutedEventArgs e)
    {
      Close(false);
    }
    
    public void Close_Info(object sender, RoutedEventArgs e)
    {
      AccountUpgradeUtils.LearnMoreAboutUpgradeCommand();
    }
  }
}
