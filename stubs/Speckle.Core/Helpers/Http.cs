// Stand-in for the Speckle.Core package: HTTP helpers, a client over SpeckleHttpClientHandler
// and a reachability check that GETs a small known page.
using Speckle.Core.Logging;

namespace Speckle.Core.Helpers;

public static class Http
{
  public const string PingAddress = "https://releases.example/ping.html";
  static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(5);

  public static HttpClient GetHttpProxyClient()
  {
    return new HttpClient(new SpeckleHttpClientHandler());
  }

  public static async Task<bool> UserHasInternet()
  {
    try
    {
      using var client = GetHttpProxyClient();
      client.Timeout = PingTimeout;
      using var response = await client.GetAsync(PingAddress).ConfigureAwait(false);
      return response.IsSuccessStatusCode;
    }
    catch (Exception e)
    {
      SpeckleLog.Logger.Warning("No connection to {address}: {message}", PingAddress, e.Message);
      return false;
    }
  }
}
