/*
 * Builds the view named after a view model: Speckle.Manager.ViewModels.XViewModel gets
 * Speckle.Manager.Views.XView, so view models placed in content controls get their views.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager;

public class ViewLocator : IDataTemplate
{
  public Control? Build(object? data)
  {
    var name = data!.GetType().FullName!.Replace("ViewModel", "View");
    var type = Type.GetType(name);
    return type != null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = "Not Found: " + name };
  }

  public bool Match(object? data) => data is ViewModelBase or NotificationViewModel;
}
