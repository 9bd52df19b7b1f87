// Stand-in for the Speckle.Core package: the user's server accounts, kept in
// <UserSpeckleFolderPath>/Accounts.json (a JSON array of Account). Signing in is a plain
// stand-in: it stores an account for the server, signed in as the default account's user,
// or as the local user when there is none.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Speckle.Core.Helpers;
using Speckle.Core.Logging;

namespace Speckle.Core.Credentials;

public static class AccountManager
{
  public const string FallbackServerUrl = "https://app.example";
  static readonly object FileLock = new();
  static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

  public static string AccountsFilePath => Path.Combine(SpecklePathProvider.UserSpeckleFolderPath, "Accounts.json");

  public static IEnumerable<Account> GetAccounts()
  {
    lock (FileLock) return Load();
  }

  public static string GetDefaultServerUrl()
  {
    var account = GetAccounts().FirstOrDefault(a => a.isDefault);
    return string.IsNullOrEmpty(account?.serverInfo.url) ? FallbackServerUrl : account.serverInfo.url;
  }

  public static Task AddAccount(string serverUrl)
  {
    return Task.Run(() =>
    {
      var url = NormaliseUrl(serverUrl);
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        throw new SpeckleException($"Not a server address: {serverUrl}");

      lock (FileLock)
      {
        var accounts = Load();
        var user = accounts.FirstOrDefault(a => a.isDefault)?.userInfo ?? LocalUser();
        var account = new Account
        {
          id = Hash(user.email + url),
          userInfo = new UserInfo { id = user.id, name = user.name, email = user.email },
          serverInfo = new ServerInfo { name = uri.Host, url = url }
        };

        var existing = accounts.FindIndex(a => a.userInfo.email == user.email && NormaliseUrl(a.serverInfo.url) == url);
        if (existing >= 0)
        {
          account.isDefault = accounts[existing].isDefault;
          account.serverInfo.migration = accounts[existing].serverInfo.migration;
          accounts[existing] = account;
        }
        else
        {
          account.isDefault = accounts.Count == 0;
          accounts.Add(account);
        }
        Save(accounts);
      }
    });
  }

  public static void RemoveAccount(string id)
  {
    lock (FileLock)
    {
      var accounts = Load();
      if (accounts.RemoveAll(a => a.id == id) > 0) Save(accounts);
    }
  }

  public static void ChangeDefaultAccount(string id)
  {
    lock (FileLock)
    {
      var accounts = Load();
      if (!accounts.Any(a => a.id == id)) return;
      foreach (var account in accounts) account.isDefault = account.id == id;
      Save(accounts);
    }
  }

  /// <summary>
  /// Accounts come from this one JSON file. Speckle.Core keeps its accounts in a local SQLite store
  /// instead.
  /// </summary>
  static List<Account> Load()
  {
    var path = AccountsFilePath;
    if (!File.Exists(path)) return new List<Account>();
    try
    {
      return JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(path)) ?? new List<Account>();
    }
    catch (JsonException e)
    {
      throw new SpeckleException($"The accounts file {path} could not be read.", e);
    }
  }

  // Keeps exactly one default while there are accounts: the first flagged one, else the first.
  static void Save(List<Account> accounts)
  {
    var first = accounts.FirstOrDefault(a => a.isDefault) ?? accounts.FirstOrDefault();
    foreach (var account in accounts) account.isDefault = account == first;

    Directory.CreateDirectory(SpecklePathProvider.UserSpeckleFolderPath);
    var path = AccountsFilePath;
    var temp = path + ".tmp";
    File.WriteAllText(temp, JsonSerializer.Serialize(accounts, WriteOptions));
    File.Move(temp, path, true);
  }

  static UserInfo LocalUser()
  {
    var name = Environment.UserName;
    var email = $"{name}@localhost";
    return new UserInfo { id = Hash(email), name = name, email = email };
  }

  static string NormaliseUrl(string url) => (url ?? "").Trim().TrimEnd('/');

  static string Hash(string text) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..32];
}
