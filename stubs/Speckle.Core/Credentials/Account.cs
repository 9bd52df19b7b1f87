// Stand-in for the Speckle.Core package: a signed-in account on a server, with the lower-case
// members the callers use; also the shape of each entry in Accounts.json.
namespace Speckle.Core.Credentials;

public class Account
{
  public string id { get; set; } = "";
  public bool isDefault { get; set; }
  public UserInfo userInfo { get; set; } = new();
  public ServerInfo serverInfo { get; set; } = new();

  public override string ToString() => $"{userInfo.email} on {serverInfo.url}";
}

public class UserInfo
{
  public string id { get; set; } = "";
  public string name { get; set; } = "";
  public string email { get; set; } = "";
}

public class ServerInfo
{
  public string name { get; set; } = "";
  public string url { get; set; } = "";
  public ServerMigration? migration { get; set; }
}

// Set on a server that has moved: movedTo is the new server's URL, movedFrom the old one's.
public class ServerMigration
{
  public string? movedTo { get; set; }
  public string? movedFrom { get; set; }
}
