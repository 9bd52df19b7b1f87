/*
 * One server account as the accounts list shows it: the user, the server, the default mark, and
 * whether it can be upgraded to its server's new address or deleted after such an upgrade.
 */
using ReactiveUI;
using Speckle.Core.Credentials;

namespace Speckle.Manager.ViewModels;

public class AccountViewModel : ReactiveObject
{
  private bool _isUpgradable;
  private bool _isDeletable;

  public Account Account { get; }

  public bool IsUpgradable
  {
    get => _isUpgradable;
    set => this.RaiseAndSetIfChanged(ref _isUpgradable, value);
  }

  public bool IsDeletable
  {
    get => _isDeletable;
    set => this.RaiseAndSetIfChanged(ref _isDeletable, value);
  }

  public string Id => Account.id;
  public string Name => Account.userInfo.name;
  public string Email => Account.userInfo.email;
  public string ServerUrl => Account.serverInfo.url;
  public bool IsDefault => Account.isDefault;

  public AccountViewModel(Account account)
  {
    Account = account;
  }
}
