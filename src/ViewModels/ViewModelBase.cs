/*
 * Base class of every view model here; ViewLocator matches on it to build views.
 */
using ReactiveUI;

namespace Speckle.Manager.ViewModels;

public class ViewModelBase : ReactiveObject
{
}
