/*
 * Keeps the on-screen list of server accounts in step with AccountManager and runs the account
 * commands: add, remove, make default, upgrade and learn more. Every load goes through
 * CreateAccountViewModelsFromAccounts, which wraps each account, marks which ones can be upgraded
 * or deleted, and raises change notifications for the computed properties. GetAccounts shows the
 * cached accounts at once and can then fetch fresh ones through an AccountRefresher. Only the
 * latest refresher is tracked, and starting a new refresh or an upgrade cancels the one before it.
 * InProgress is set while an operation runs and cleared on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;
using Serilog;
using Speckle.Core.Api;
using Speckle.Core.Credentials;
using Speckle.Manager.Models;
using Speckle.Manager.Views.Windows.Dialogs;

namespace Speckle.Manager.ViewModels;

public class AccountsViewModel : ViewModelBase
{
  private bool _inProgress;

  public bool InProgress
  {
    get => _inProgress;
    private set => this.RaiseAndSetIfChanged(ref _inProgress, value);
  }

  /// <summary>
  /// This and NumActionItems are computed on demand, so views learn of changes only through the
  /// RaisePropertyChanged calls in CreateAccountViewModelsFromAccounts.
  /// </summary>
  public bool HasAccounts => Accounts != null && Accounts.Count > 0;

  //the amount of Action items that can be taken, in this case amoung of Upgradeable Accounts and Deletable Accounts
  public int NumActionItems
  {
    get
    {
      if (Accounts == null)
      {
        return 0;
      }

      // With three accounts, one upgradable and two deletable, the result is 3; an account that is
      // both counts twice.
      var upgradable = Accounts.Where(a => a.IsUpgradable).Count();
      var deletable = Accounts.Where(a => a.IsDeletable).Count();

      return upgradable + deletable;
    }
  }

  private List<AccountViewModel> _accounts;

  public List<AccountViewModel> Accounts
  {
    get => _accounts;
    private set
    {
      this.RaiseAndSetIfChanged(ref _accounts, value);
    }
  }

  /// <summary>
  /// Holds the most recent refresher so a newer refresh or an upgrade can cancel it.
  /// </summary>
  private AccountRefresher currentAccountRefresher;

  public AccountsViewModel()
  {
    // Outside the designer the list stays null until GetAccounts is called, so HasAccounts reports
    // false and NumActionItems reports 0.
    if (Avalonia.Controls.Design.IsDesignMode)
    {
      GetAccounts().ConfigureAwait(false);
    }
  }

  /// <summary>
  /// Fetches accounts from AccountManager and updates AccountViewModel object based off the given Account information
  /// </summary>
  internal async Task GetAccounts(bool updateCache = false)
  {
    Log.Debug("Getting accounts");
    // InProgress covers only the synchronous cached load; the network refresh below runs after it
    // has been cleared.
    InProgress = true;
    // Fetch cached Accounts from AccountManger
    CreateAccountViewModelsFromAccounts(AccountManager.GetAccounts());
    InProgress = false;
    
    if (updateCache)
    {
      // The cached list is already shown by this point, and the refresher's result replaces it
      // once it arrives.
      await RefreshAccounts();
    }
    
    Log.Debug("Got {number} accounts", Accounts.Count);
  }
  
  private async Task RefreshAccounts()
  {
    // Stops any earlier refresh that is still running before this one becomes current.
    currentAccountRefresher?.Cancel();
    using var accountRefresher = new AccountRefresher(Log.Logger);
    currentAccountRefresher = accountRefresher;
    try
    {
      var accounts = await accountRefresher.GetAccounts();
      CreateAccountViewModelsFromAccounts(accounts);
    }
    catch (OperationCanceledException) { } // ignored
    catch (Exception e)
    {
      Log.Error(e, "Error updating accounts: {exceptionMessage}", e.Message);
    }
  }
  
  private void CreateAccountViewModelsFromAccounts(IEnumerable<Account> accounts)
  {
    Accounts = accounts.Select(x => new AccountViewModel(x)).ToList();
    // The flags are set before the notifications below, so bound views read counts that include
    // them.
    AccountUpgradeUtils.FlagAccountsAsUpgradableAndDeletable(Accounts);
    this.RaisePropertyChanged(nameof(HasAccounts));
    this.RaisePropertyChanged(nameof(NumActionItems));
  }

  /// <summary>
  /// Replace the default account
  /// </summary>
  /// <param name="id">Account id</param>
  internal void MakeDefaultAccountCommand(string id)
  {
    AccountManager.ChangeDefaultAccount(id);
    // Not awaited, so the default change returns before the reload finishes.
    GetAccounts().ConfigureAwait(false);
  }

  /// <summary>
  /// Add another Account command
  /// </summary>
  internal async void AddAccountCommand()
  {
    Log.Debug("Account add clicked");

    InProgress = true;
    var dialog = new AddAccountDialog(AccountManager.GetDefaultServerUrl());
    // A null result means the dialog closed without a URL, so InProgress is cleared here;
    // otherwise LaunchAccountFlow clears it.
    var url = await dialog.ShowDialog<string>();
    
    if (url != null)
    {
      LaunchAccountFlow(url);
    }
    else
    {
      InProgress = false;
    }
  }

  /// <summary>
  /// Add account
  /// </summary>
  /// <param name="url">Url</param>
  internal async void LaunchAccountFlow(string url)
  {
    Log.Debug("Launching Account Flow");

    InProgress = true;
    // Validates an URL
    if (!Uri.TryCreate(url, UriKind.Absolute, out _))
    {
      MainWindow.NotificationManager.Show(new NotificationViewModel
      {
        Title = "❌ Error",
        Message = $"Invalid URL: {url}"
      });
    }
    else
    {
      try
      {
        await AccountManager.AddAccount(url);
      }
      catch (Exception e)
      {
        MainWindow.NotificationManager.Show(new NotificationViewModel
        {
          Title = "❌ Error",
          Message = $"Something went wrong: {e.Message}"
        });
        InProgress = false;
        // Returning skips the final reset, which is why InProgress is cleared just above.
        return; // prevents execution of following code
      }
      // Refreshes account info after successfull connection
      try
      {
        // Waits one second before reloading the cached accounts.
        await Task.Delay(1000);
        // Refresh the Account Cache
        await GetAccounts();

        // Show the Window
        // The window is brought forward only under the classic desktop lifetime, and Topmost stays
        // true afterwards.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
          desktop.MainWindow.Activate();
          desktop.MainWindow.Show();
          desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
          desktop.MainWindow.Focus();
          desktop.MainWindow.Topmost = true;
        }
        
        // Notification
        MainWindow.NotificationManager.Show(new NotificationViewModel
        {
          Title = "🥳 Account added",
          Message = "You can now use your new account in all your Connectors!"
        });
        Log.Information("Account added for {url}", url);
        Analytics.TrackEvent("Manager Account Added");
      }
      catch (Exception e)
      {
        Log.Error(e, "Error adding account for {url}", url);
        MainWindow.NotificationManager.Show(new NotificationViewModel
        {
          Title = "❌ Error",
          Message = $"Something went wrong: {e.Message}"
        });
      }
    }
    InProgress = false;
  }
  
  private async Task RemoveAccountCommand(string id)
  {
    try
    {
      AccountManager.RemoveAccount(id);
      await GetAccounts();
      
      // Notification UI
      MainWindow.NotificationManager.Show(new NotificationViewModel
      {
        Title = "🥳 Account removed",
        Message = "The account has been removed from all your Connectors!"
      });

      Analytics.TrackEvent("Manager Account Removed");
    }
    catch (Exception ex)
    {
      Log.Error(ex, "Error removing account");
    }
  }

  internal async Task ShowUpgradeDialogCommand(string id)
  {
    if (!await AccountUpgradeUtils.ShowUpgradeDialog(id))
    {
      return;
    }
    // Records whether a background refresh was running before cancelling it, so the reload after
    // the upgrade runs that refresh again.
    bool shouldRefresh = currentAccountRefresher?.RefreshInProgress ?? false;
    currentAccountRefresher?.Cancel();
    
    InProgress = true;
    try
    {
      await AccountUpgradeUtils.UpgradeAccountCommand(id);
      await GetAccounts(shouldRefresh).ConfigureAwait(false);
    }
    finally
    {
      InProgress = false;
    }
  }

  internal async Task ShowRemoveAccountDialogCommand(string id)
  {
    AccountViewModel account = Accounts.FirstOrDefault(acc => acc.Account.id == id);
    // The dialog is given the account's email and server URL, and the account is removed only when
    // the dialog returns true.
    if (await AccountUpgradeUtils.ShowRemoveAccountDialog(account.Account.userInfo.email, account.Account.serverInfo.url))
    {
      await RemoveAccountCommand(id);
    }
  }

  internal void LearnMoreAboutUpgradeCommand()
  {
    AccountUpgradeUtils.LearnMoreAboutUpgradeCommand();
  }
}
