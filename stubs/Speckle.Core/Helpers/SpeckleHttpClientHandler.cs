// Stand-in for the Speckle.Core package: the handler every HTTP call of the app goes through.
// When STANDIN_SERVER (e.g. http://127.0.0.1:8765) is set, https://<host>/<path>?<query> is sent
// to $STANDIN_SERVER/<host>/<path>?<query>; unset, requests go out as written.
namespace Speckle.Core.Helpers;

public class SpeckleHttpClientHandler : DelegatingHandler
{
  public const string ServerVariable = "STANDIN_SERVER";

  public SpeckleHttpClientHandler() : base(new HttpClientHandler()) { }

  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
  {
    request.RequestUri = Redirect(request.RequestUri);
    return base.SendAsync(request, cancellationToken);
  }

  public static Uri? Redirect(Uri? uri)
  {
    var server = Environment.GetEnvironmentVariable(ServerVariable);
    if (string.IsNullOrWhiteSpace(server) || uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
      return uri;
    return new Uri(server.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
  }
}
