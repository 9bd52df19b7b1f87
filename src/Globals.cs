/*
 * Holds process-wide shared state: a lazily computed user identifier, the hide-on-deactivate flag,
 * two retry delay sequences and one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Polly.Contrib.WaitAndRetry;
using Serilog;
using Speckle.Core.Helpers;

namespace Speckle.Manager
{
  internal static class Globals
  {
    /// <summary>
    /// On Windows this tries the token's SID, then the directory-services principal; on macOS it
    /// uses domain plus user name; on other platforms it returns null. A null result is not cached,
    /// so the next read tries again.
    /// </summary>
    public static string? Sid
    {
      get
      {
        if ( _sid != null )
          return _sid;

        if ( RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
          try
          {
            _sid = WindowsIdentity.GetCurrent().User.Value;
          }
          catch
          {
          }

          if ( _sid == null )
          {
            // fall back on DirectoryServices
            try
            {
              _sid = UserPrincipal.Current.Sid.ToString();
            }
            catch ( Exception ex )
            {
              Log.Error( ex, "Could not get SID" );
            }
          }
        }
        else if ( RuntimeInformation.IsOSPlatform( OSPlatform.OSX ) )
        {
          _sid = Environment.UserDomainName + Environment.UserName;
        }

        return _sid;
      }
    }

    internal static bool ShouldHideWindowIfDeactivated = true;
    private static string? _sid = null;

    /// <summary>
    /// Each sequence yields three jittered delays, with a median first delay of one second here and
    /// three seconds below.
    /// </summary>
    public static IEnumerable<TimeSpan> DecorrelatedJitterBackoffDelay1s =
      Backoff.DecorrelatedJitterBackoffV2( medianFirstRetryDelay: TimeSpan.FromSeconds( 1 ), retryCount: 3 );
    public static IEnumerable<TimeSpan> DecorrelatedJitterBackoffDelay3s =
      Backoff.DecorrelatedJitterBackoffV2( medianFirstRetryDelay: TimeSpan.FromSeconds( 3 ), retryCount: 3 );

    public static HttpClient HttpClient = new HttpClient( new SpeckleHttpClientHandler() );
  }
}
