// Stand-in for the DesktopNotifications package's OS notification service: it shows nothing on
// screen, but records and logs every notification it is asked to show. Activate and Dismiss play
// the user's click on a button or dismissal of a shown notification, raising the manager's events.
namespace DesktopNotifications;

public class LoggingNotificationManager : INotificationManager
{
  private readonly Action<string> _log;
  private readonly List<Notification> _shown = new();

  public LoggingNotificationManager(Action<string>? log = null) => _log = log ?? Console.WriteLine;

  public event EventHandler<NotificationActivatedEventArgs>? NotificationActivated;
  public event EventHandler<NotificationDismissedEventArgs>? NotificationDismissed;

  /// <summary>The notifications shown so far, oldest first.</summary>
  public IReadOnlyList<Notification> Shown
  {
    get { lock (_shown) return _shown.ToList(); }
  }

  public Task ShowNotification(Notification notification)
  {
    ArgumentNullException.ThrowIfNull(notification);
    lock (_shown) _shown.Add(notification);
    var buttons = string.Join(", ", notification.Buttons.Select(b => $"[{b.Title}] ({b.ActionId})"));
    _log($"Notification: {notification.Title} - {notification.Body}" + (buttons.Length > 0 ? $" {buttons}" : ""));
    return Task.CompletedTask;
  }

  /// <summary>Plays a click on a shown notification: on its button with this action id, or on the notification itself ("default").</summary>
  public void Activate(Notification notification, string actionId = "default")
  {
    lock (_shown)
      if (!_shown.Contains(notification)) throw new InvalidOperationException("That notification was not shown.");
    if (actionId != "default" && !notification.Buttons.Any(b => b.ActionId == actionId))
      throw new ArgumentException($"The notification has no button with action id '{actionId}'.", nameof(actionId));
    _log($"Notification activated: {notification.Title} ({actionId})");
    NotificationActivated?.Invoke(this, new NotificationActivatedEventArgs(notification, actionId));
  }

  /// <summary>Plays the user dismissing a shown notification.</summary>
  public void Dismiss(Notification notification)
  {
    lock (_shown)
      if (!_shown.Contains(notification)) throw new InvalidOperationException("That notification was not shown.");
    _log($"Notification dismissed: {notification.Title}");
    NotificationDismissed?.Invoke(this, new NotificationDismissedEventArgs(notification));
  }
}
