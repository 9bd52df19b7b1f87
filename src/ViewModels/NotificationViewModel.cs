/*
 * Title and message for an in-app notice shown through the main window's notification manager.
 */
namespace Speckle.Manager.ViewModels;

public class NotificationViewModel
{
  public string Title { get; set; }
  public string Message { get; set; }
}
