/*
 * The account upgrade rules and dialogs. An account is upgradable when its server has moved to the
 * new web app (migration.movedTo) and the same user has no account on that new server yet; once
 * that account exists (upgrading adds it through AccountManager) the old one is deletable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Speckle.Core.Credentials;
using Speckle.Manager.ViewModels;
using Speckle.Manager.Views.Dialogs;

namespace Speckle.Manager.Models;

public static class AccountUpgradeUtils
{
  // The page that Learn more opens, in the accounts list and in UpgradeAccountDialog.
  public const string LearnMoreUrl = "https://product.example/blog/the-new-way-to-collaborate-in-aec/#faqs";

  public static void FlagAccountsAsUpgradableAndDeletable(List<AccountViewModel> accounts)
  {
    foreach (var account in accounts)
    {
      var movedTo = account.Account.serverInfo.migration?.movedTo;
      if (string.IsNullOrEmpty(movedTo))
        continue;
      var upgraded = accounts.Any(a => a.Email == account.Email && SameUrl(a.ServerUrl, movedTo));
      account.IsUpgradable = !upgraded;
      account.IsDeletable = upgraded;
    }
  }

  public static async Task<bool> ShowUpgradeDialog(string id)
  {
    TrackUpgradeEvent("dialog-opened");
    return await new UpgradeAccountDialog().ShowDialog<bool>();
  }

  public static async Task UpgradeAccountCommand(string id)
  {
    var account = AccountManager.GetAccounts().FirstOrDefault(a => a.id == id);
    try
    {
      await AccountManager.AddAccount(account?.serverInfo.migration?.movedTo);
      TrackUpgradeEvent("upgraded");
    }
    catch (Exception e)
    {
      Log.Error(e, "Error upgrading account {account}", account);
      MainWindow.NotificationManager.Show(new NotificationViewModel
      {
        Title = "❌ Error",
        Message = $"Something went wrong: {e.Message}"
      });
    }
  }

  public static async Task<bool> ShowRemoveAccountDialog(string email, string serverUrl)
  {
    var dialog = new RemoveAccountDialog { Email = email, ServerUrl = serverUrl };
    dialog.DataContext = dialog;
    return await dialog.ShowDialog<bool>();
  }

  public static void LearnMoreAboutUpgradeCommand()
  {
    TrackUpgradeEvent("learn-more");
    // UseShellExecute lets the operating system open the URL in the default browser; without it,
    // .NET 6 would try to run the URL as an executable file.
    Process.Start(new ProcessStartInfo { FileName = LearnMoreUrl, UseShellExecute = true });
  }

  public static void TrackUpgradeEvent(string name) =>
    Analytics.TrackEvent("Manager Account Upgrade", new Dictionary<string, object> { { "name", name } });

  private static bool SameUrl(string a, string b) =>
    string.Equals(a?.TrimEnd('/'), b?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
}
