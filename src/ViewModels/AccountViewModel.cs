using ReactiveUI;
using Speckle.Core.Credentials;

namespace Speckle.Manager.ViewModels;

public class AccountViewModel : ReactiveObject
{
  public Account Account { get; }
  public bool IsUpgradable { get; set; }
  public bool IsDeletable { get; set; }

  public AccountViewModel(Account account)
  {
    Account = account;
  }
}
