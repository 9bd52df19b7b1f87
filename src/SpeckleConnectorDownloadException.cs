/*
 * This is the exception type for connector download failures; all three constructors pass the
 * message and inner exception straight to SpeckleException.
 */
using System;
using Speckle.Core.Logging;

namespace Speckle.Manager
{
  public class SpeckleConnectorDownloadException : SpeckleException
  {
    public SpeckleConnectorDownloadException()
    {
    }

    public SpeckleConnectorDownloadException( string message )
      : base( message )
    {
    }

    public SpeckleConnectorDownloadException( string message, Exception inner )
      : base( message, inner )
    {
    }
  }
}
