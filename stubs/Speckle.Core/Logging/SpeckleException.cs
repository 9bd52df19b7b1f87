// Stand-in for the Speckle.Core package: the base exception the app's own exceptions derive from.
namespace Speckle.Core.Logging;

public class SpeckleException : Exception
{
  public SpeckleException() { }

  public SpeckleException(string message) : base(message) { }

  public SpeckleException(string message, Exception inner) : base(message, inner) { }
}
