/*
 * Wraps the NetSparkle updater without changing its behaviour: each constructor passes the appcast
 * address, the signature verifier and, where given, the reference assembly and UI factory straight
 * to the base class.
 */
using NetSparkleUpdater;
using NetSparkleUpdater.Interfaces;

namespace Speckle.Manager.Models;

public class SpeckleSparkleUpdater : SparkleUpdater
{
  public SpeckleSparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    : base(appcastUrl, signatureVerifier) { }

  public SpeckleSparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier, string referenceAssembly)
    : base(appcastUrl, signatureVerifier, referenceAssembly) { }

  public SpeckleSparkleUpdater(
    string appcastUrl,
    ISignatureVerifier signatureVerifier,
    string referenceAssembly,
    IUIFactory factory
  )
    : base(appcastUrl, signatureVerifier, referenceAssembly, factory) { }
}
