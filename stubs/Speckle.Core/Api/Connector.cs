// Stand-in for the Speckle.Core package: the releases feed of one connector
// (manager2/feeds/<slug>.json), as read with System.Text.Json default options.
// Keys are the property names (PascalCase); Os and Architecture are written as names.
using System.Text.Json.Serialization;

namespace Speckle.Core.Api;

public class Connector
{
  public string Name { get; set; } = "";
  public List<Version> Versions { get; set; } = new();
}

public class Version
{
  public string Number { get; set; } = "";
  public string Url { get; set; } = "";
  public Os Os { get; set; }
  public Architecture Architecture { get; set; }
  public DateTime Date { get; set; }
  public bool Prerelease { get; set; }
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Os
{
  Windows,
  Mac
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum Architecture
{
  Universal,
  X64,
  Arm
}
