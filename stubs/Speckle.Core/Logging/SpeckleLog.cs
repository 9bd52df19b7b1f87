// Stand-in for the Speckle.Core package: the shared logger, i.e. whatever Serilog's
// Log.Logger is when it is read, tagged with this source.
using Serilog;

namespace Speckle.Core.Logging;

public static class SpeckleLog
{
  public static ILogger Logger => Log.Logger.ForContext("SourceContext", "Speckle.Core");
}
