// Stand-in for the NetSparkleUpdater package: the Ed25519 signature verifier. The app gives it no
// public key, and in UseIfPossible mode that means nothing is checked, so it only holds the mode.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater.SignatureVerifiers;

public class Ed25519Checker : ISignatureVerifier
{
  public Ed25519Checker(SecurityMode mode) => SecurityMode = mode;

  public SecurityMode SecurityMode { get; }
}
