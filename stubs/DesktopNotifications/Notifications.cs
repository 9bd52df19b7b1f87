// Stand-in for the DesktopNotifications package: a notification, its event arguments and the
// manager interface the app calls.
namespace DesktopNotifications;

public class Notification
{
  public string? Title { get; set; }
  public string? Body { get; set; }
  /// <summary>The buttons shown, as (title, action id); the id comes back in NotificationActivated.</summary>
  public List<(string Title, string ActionId)> Buttons { get; } = new();
}

public class NotificationActivatedEventArgs : EventArgs
{
  public NotificationActivatedEventArgs(Notification notification, string actionId)
  {
    Notification = notification;
    ActionId = actionId;
  }

  public Notification Notification { get; }
  /// <summary>The ActionId of the clicked button, or "default" for a click on the notification itself.</summary>
  public string ActionId { get; }
}

public class NotificationDismissedEventArgs : EventArgs
{
  public NotificationDismissedEventArgs(Notification notification) => Notification = notification;

  public Notification Notification { get; }
}

public interface INotificationManager
{
  event EventHandler<NotificationActivatedEventArgs> NotificationActivated;
  event EventHandler<NotificationDismissedEventArgs> NotificationDismissed;
  Task ShowNotification(Notification notification);
}
