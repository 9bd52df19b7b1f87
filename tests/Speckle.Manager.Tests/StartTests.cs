using Avalonia.Headless.XUnit;
using Material.Dialog.Icons;
using Speckle.Manager.ViewModels;
using Speckle.Manager.Views.Windows.Dialogs;
using Xunit;

namespace Speckle.Manager.Tests;

public class StartTests
{
  [AvaloniaFact]
  public async Task DialogShowsInTheOverlayAndReturnsItsButtonsValue()
  {
    TestServer.Reset();
    var window = new MainWindow { DataContext = new MainViewModel() };
    window.Show();
    var main = MainViewModel.Instance;

    var ok = Dialogs.ShowDialog("Title", "Message", DialogIconKind.Info, true);
    var dialog = Assert.IsType<Dialog>(main.DialogBody);
    Assert.True(main.DialogVisible);
    dialog.Ok_Click(null, null);
    Assert.Equal(true, await ok);
    Assert.False(main.DialogVisible);

    var cancel = Dialogs.ShowDialog("Title", "Message", DialogIconKind.Help, true);
    ((Dialog)main.DialogBody).Cancel_Click(null, null);
    Assert.Equal(false, await cancel);
  }
}
