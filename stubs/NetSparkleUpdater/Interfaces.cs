// Stand-in for the NetSparkleUpdater package: the interfaces the app's constructors take.
using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Interfaces;

/// <summary>Checks the signatures of appcasts and downloads.</summary>
public interface ISignatureVerifier
{
  SecurityMode SecurityMode { get; }
}

/// <summary>Makes the updater's own windows; the stand-in shows none, so it asks nothing of it.</summary>
public interface IUIFactory
{
}
