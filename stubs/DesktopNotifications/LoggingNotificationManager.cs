// Stand-in for the DesktopNotifications package's OS notification service: it shows nothing on
// screen, but logs every notification it is asked to show.
namespace DesktopNotifications;

public class LoggingNotificationManager : INotificationManager
{
  private readonly Action<string> _log;

  public LoggingNotificationManager(Action<string>? log = null) => _log = log ?? Console.WriteLine;

  public event EventHandler<NotificationActivatedEventArgs>? NotificationActivated;
  public event EventHandler<NotificationDismissedEventArgs>? NotificationDismissed;

  public Task ShowNotification(Notification notification)
  {
    ArgumentNullException.ThrowIfNull(notification);
    var buttons = string.Join(", ", notification.Buttons.Select(b => $"[{b.Title}] ({b.ActionId})"));
    _log($"Notification: {notification.Title} - {notification.Body}" + (buttons.Length > 0 ? $" {buttons}" : ""));
    return Task.CompletedTask;
  }
}
