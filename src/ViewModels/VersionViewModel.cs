/*
 * One release of a connector in its versions list; it travels in the connector cache with its
 * connector.
 */
using System.Runtime.Serialization;
using ReactiveUI;
using Version = Speckle.Core.Api.Version;

namespace Speckle.Manager.ViewModels;

[DataContract]
public class VersionViewModel : ReactiveObject
{
  [DataMember]
  public Version VersionData { get; private set; }

  private bool _isInstalled;

  [DataMember]
  public bool IsInstalled
  {
    get => _isInstalled;
    set => this.RaiseAndSetIfChanged(ref _isInstalled, value);
  }

  public VersionViewModel(Version versionData)
  {
    VersionData = versionData;
  }
}
