/*
 * Ties a ReactiveUI user control to its ConnectorViewModel, registers an empty activation block,
 * then loads the control's markup.
 */
using System.Reactive.Disposables;
using Avalonia.ReactiveUI;
using ReactiveUI;
using Speckle.Manager.ViewModels;
namespace Speckle.Manager.Views;

public partial class ConnectorView : ReactiveUserControl<ConnectorViewModel>
{
  public ConnectorView()
  {
    // The block is empty, so nothing is added to the activation's disposables.
    this.WhenActivated(disposables =>
    {
    });
    InitializeComponent();
  }
}
