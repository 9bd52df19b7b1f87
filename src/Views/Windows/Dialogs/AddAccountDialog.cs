namespace Speckle.Manager.Views.Windows.Dialogs;

public class AddAccountDialog : DialogUserControl
{
  public AddAccountDialog(string serverUrl) { }
}
