/*
 * Wraps Material.Dialog for the app. ShowDialog opens the app's own Dialog window and awaits
 * whatever result it closes with. SendReceiveDialog only builds a borderless progress dialog,
 * driven by bindings on the caller's data context, and returns it to be shown.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Data;
using Material.Dialog;
using Material.Dialog.Icons;
using Material.Dialog.Interfaces;
using Serilog;
using Speckle.Manager.Views.Windows.Dialogs;

namespace Speckle.Manager
{
  internal static class Dialogs
  {
    internal static async Task<dynamic?> ShowDialog( string title, string message, DialogIconKind icon,
      bool canCancel = false )
    {
      try
      {
        Dialog d = new Dialog( title, message, icon, canCancel );

        // A failure is logged and becomes null, the same value a dialog closed without a result
        // gives.
        return await d.ShowDialog<dynamic>();
      }
      catch ( Exception e )
      {
        Log.Error( e, "Error Showing Dialog" );
      }

      return null;
    }

    internal static IDialogWindow<DialogResult> SendReceiveDialog( string header, object dataContext )
    {
      var builder = new CustomDialogBuilderParams
      {
        ContentHeader = header,
        WindowTitle = header,
        DialogHeaderIcon = DialogIconKind.Send,
        StartupLocation = WindowStartupLocation.CenterOwner,
        NegativeResult = new DialogResult( "cancel" ),
        
        Borderless = true,
        DialogButtons = new[]
        {
          new DialogButton(){Content = "CANCEL", Result = "cancel"}
        }
      };

      // The data context must expose Progress with Value, Max and IsIndeterminate. Minimum is
      // fixed at 0, so Value 25 of Max 100 fills a quarter of the bar.
      builder.Content = new ProgressBar
      {
        Minimum = 0,
        DataContext = dataContext,
        [!ProgressBar.ValueProperty] = new Binding( "Progress.Value" ),
        [!ProgressBar.MaximumProperty] = new Binding( "Progress.Max" ),
        [!ProgressBar.IsIndeterminateProperty] = new Binding( "Progress.IsIndeterminate" )
      };

      return DialogHelper.CreateCustomDialog( builder );
    }
  }
}
