// Stand-in for the Speckle.Core package: where the user's Speckle files live
// (<ApplicationData>/Speckle), worked out again on each read. DoNotVerify: the path is given
// even before the folder exists (otherwise .NET returns "" and files would land in the cwd).
namespace Speckle.Core.Helpers;

public static class SpecklePathProvider
{
  public static string UserSpeckleFolderPath =>
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Speckle");
}
