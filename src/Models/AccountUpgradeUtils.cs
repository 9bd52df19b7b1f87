using System.Collections.Generic;
using System.Threading.Tasks;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Models;

public static class AccountUpgradeUtils
{
  public static void FlagAccountsAsUpgradableAndDeletable(List<AccountViewModel> accounts) { }

  public static Task<bool> ShowUpgradeDialog(string id) => Task.FromResult(false);

  public static Task UpgradeAccountCommand(string id) => Task.CompletedTask;

  public static Task<bool> ShowRemoveAccountDialog(string email, string serverUrl) => Task.FromResult(false);

  public static void LearnMoreAboutUpgradeCommand() { }

  public static void TrackUpgradeEvent(string name) => Analytics.TrackEvent(name);
}
