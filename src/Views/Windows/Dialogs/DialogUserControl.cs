/*
 * The base of the in-window dialogs: ShowDialog puts the control into MainViewModel's overlay and
 * completes with the value that Close is given, which takes the control away again.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Views.Windows.Dialogs;

public class DialogUserControl : UserControl
{
  private TaskCompletionSource<object?>? _result;

  public async Task<T> ShowDialog<T>()
  {
    _result = new TaskCompletionSource<object?>();
    MainViewModel.Instance.DialogBody = this;
    var result = await _result.Task;
    return result is T value ? value : default!;
  }

  public Task ShowDialog() => ShowDialog<object>();

  public void Close(object? result = null)
  {
    if (MainViewModel.Instance.DialogBody == this)
      MainViewModel.Instance.DialogBody = null;
    _result?.TrySetResult(result);
  }
}
