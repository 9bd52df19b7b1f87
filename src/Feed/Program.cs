using System.Threading.Tasks;

namespace Speckle.Manager.Feed;

public static class Program
{
  public static bool HasRequiredEnvVars() => false;

  public static Task<int> RemoveVersion(string slug, string number) => Task.FromResult(1);

  public static Task<int> RemoveAllVersions(string number) => Task.FromResult(1);
}
