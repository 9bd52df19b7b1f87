/*
 * Stand-in for the releases-feed store that the remote service keeps: a folder of <slug>.json feed
 * files, named by the MANAGER_FEEDS_DIR environment variable. The removals delete every version
 * with the given number and return 0 when some were removed, 1 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Serilog;

namespace Speckle.Manager.Feed;

public static class Program
{
  private static string FeedsFolder => Environment.GetEnvironmentVariable("MANAGER_FEEDS_DIR");

  public static bool HasRequiredEnvVars() => !string.IsNullOrEmpty(FeedsFolder);

  public static async Task<int> RemoveVersion(string slug, string number) =>
    HasRequiredEnvVars() && await RemoveFrom(Path.Combine(FeedsFolder, slug + ".json"), number) ? 0 : 1;

  public static async Task<int> RemoveAllVersions(string number)
  {
    if (!HasRequiredEnvVars() || !Directory.Exists(FeedsFolder)) return 1;
    var removed = false;
    foreach (var file in Directory.GetFiles(FeedsFolder, "*.json"))
      removed |= await RemoveFrom(file, number);
    return removed ? 0 : 1;
  }

  private static async Task<bool> RemoveFrom(string file, string number)
  {
    try
    {
      var feed = JsonNode.Parse(await File.ReadAllTextAsync(file));
      var versions = feed["Versions"].AsArray();
      var matches = versions.Where(v => (string)v["Number"] == number).ToList();
      if (matches.Count == 0) return false;
      foreach (var v in matches) versions.Remove(v);
      await File.WriteAllTextAsync(file, feed.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
      Log.Information("Removed version {number} from {file}", number, file);
      return true;
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Could not remove version {number} from {file}", number, file);
      return false;
    }
  }
}
