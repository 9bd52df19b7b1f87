/*
 * Tracks the app's events. The analytics service is not had here, so each event is logged.
 */
using System.Collections.Generic;
using Serilog;

namespace Speckle.Manager.Models;

public static class Analytics
{
  public static void TrackEvent(string eventName, Dictionary<string, object> properties = null)
  {
    Log.ForContext("properties", properties, true).Information("Analytics event {eventName}", eventName);
  }
}
