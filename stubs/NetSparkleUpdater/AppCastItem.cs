// Stand-in for the NetSparkleUpdater package: one release of an appcast, ordered by its version
// (semantic: 2.1.0-beta.1 < 2.1.0).
using NuGet.Versioning;

namespace NetSparkleUpdater;

public class AppCastItem
{
  public string Version { get; set; } = "";
  public string Title { get; set; } = "";
  public string DownloadLink { get; set; } = "";
  public DateTime PublicationDate { get; set; }
  /// <summary>The enclosure's length in bytes, 0 when not given.</summary>
  public long UpdateSize { get; set; }

  /// <summary>Parses a version such as "2.1.0", "2.1.0.4" or "v2.1.0-beta.1" (after "+metadata" is cut); null if it is none.</summary>
  public static NuGetVersion? ParseVersion(string? version)
  {
    if (string.IsNullOrWhiteSpace(version)) return null;
    var v = version.Trim().TrimStart('v', 'V');
    var plus = v.IndexOf('+');
    if (plus >= 0) v = v[..plus];
    return NuGetVersion.TryParse(v, out var parsed) ? parsed : null;
  }

  // An item without a readable version sorts below every item that has one.
  private static int Compare(AppCastItem? a, AppCastItem? b) =>
    VersionComparer.Default.Compare(ParseVersion(a?.Version), ParseVersion(b?.Version));

  public static bool operator >(AppCastItem? a, AppCastItem? b) => Compare(a, b) > 0;
  public static bool operator <(AppCastItem? a, AppCastItem? b) => Compare(a, b) < 0;

  public override string ToString() => $"{Title} {Version} ({DownloadLink})";
}
