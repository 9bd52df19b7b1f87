/*
 * The accounts tab (list and add, remove, make default, upgrade and learn more, the account link
 * of a second launch) through AccountsViewModel and its view as the app joins them, and the
 * upgrade rule it rests on.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Speckle.Core.Credentials;
using Speckle.Manager.Models;
using Speckle.Manager.ViewModels;
using Speckle.Manager.Views;
using Speckle.Manager.Views.Dialogs;
using Speckle.Manager.Views.Windows.Dialogs;
using Xunit;

namespace Speckle.Manager.Tests;

public class AccountTests
{
  /// <summary>
  /// Old, New and Other are the three server URLs of the fixtures; only the account on Old is given
  /// a migration, and it points to New, so Old's account is the one that can be upgraded.
  /// </summary>
  const string Old = "https://old.example", New = "https://new.example", Other = "https://other.example";
  /// <summary>
  /// Link is the server address used to add accounts; the tests pass it with a trailing slash and
  /// then expect the account listed under Link without one.
  /// </summary>
  const string Link = "http://127.0.0.1:8765";

  /// <summary>
  /// The email also serves as the user id, and a migration with movedTo is attached only when
  /// movedTo is given, so Acc("old", Old, true, New) is the moved default account and Acc("other",
  /// Other, false) has none.
  /// </summary>
  static Account Acc(string id, string url, bool isDefault, string movedTo = null, string email = "u@x") => new()
  {
    id = id, isDefault = isDefault,
    userInfo = new UserInfo { id = email, name = "U", email = email },
    serverInfo = new ServerInfo { name = id, url = url, migration = movedTo == null ? null : new ServerMigration { movedTo = movedTo } }
  };

  // Two accounts of one user: a default one on a server that has moved, one on another server.
  static async Task<(MainWindow, AccountsViewModel)> Start()
  {
    // The accounts file is written before MainViewModel is built, so GetAccounts reads exactly
    // these two accounts.
    TestServer.Reset();
    Directory.CreateDirectory(Path.GetDirectoryName(AccountManager.AccountsFilePath)!);
    File.WriteAllText(AccountManager.AccountsFilePath,
      JsonSerializer.Serialize(new[] { Acc("old", Old, true, New), Acc("other", Other, false) }));
    var window = new MainWindow { DataContext = new MainViewModel() };
    // The timer is stopped before the window is shown, so no timed refresh reloads the accounts
    // while a test runs.
    TestServer.StopRefreshTimer(MainViewModel.Instance);
    window.Show();
    var accounts = HomeViewModel.Instance.Accounts;
    await accounts.GetAccounts();
    // Tab 2 is the accounts tab; the wait is needed because Item searches the visual tree, which
    // holds the tab's rows only once AccountsView exists.
    HomeViewModel.Instance.SelectedTab = 2;
    await TestServer.Until(() => window.GetVisualDescendants().OfType<AccountsView>().Any());
    return (window, accounts);
  }

  static T Item<T>(MainWindow window, string name, string url = null) where T : Control
  {
    // Pending UI jobs run first so IsVisible and DataContext reflect the view model's latest
    // state; First throws when nothing matches, which fails the test.
    Dispatcher.UIThread.RunJobs();
    return window.GetVisualDescendants().OfType<T>()
      .First(c => c.Name == name && (url == null || (c.DataContext as AccountViewModel)?.ServerUrl == url));
  }

  // Clicks as the mouse does: raises Click and runs the bound command.
  static void Click(MainWindow window, string name, string url = null) => typeof(Button)
    .GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Item<Button>(window, name, url), null);

  /// <summary>
  /// Matches on the notification's Title by substring, so "Account added" matches a longer title; a
  /// card with other content yields null, which the == true check turns into false.
  /// </summary>
  static bool Notified(MainWindow window, string title) => window.GetVisualDescendants().OfType<NotificationCard>()
    .Any(c => (c.Content as NotificationViewModel)?.Title.Contains(title) == true);

  /// <summary>
  /// Read anew on each use, so after a second Click it returns the new dialog rather than the
  /// closed one.
  /// </summary>
  static DialogUserControl Dialog => MainViewModel.Instance.DialogBody;

  [AvaloniaFact]
  public async Task ListShowsBothAccountsWithTheDefaultMarkedAndOneActionItem()
  {
    var (window, accounts) = await Start();

    Assert.True(accounts.HasAccounts);
    Assert.Equal(new[] { Old, Other }, accounts.Accounts.Select(a => a.ServerUrl));
    // One action item, since only the account on Old has a migration.
    Assert.Equal(1, accounts.NumActionItems);
    Assert.True(Item<TextBlock>(window, "defaultMark", Old).IsVisible);
    Assert.False(Item<TextBlock>(window, "defaultMark", Other).IsVisible);
    // IsEffectivelyVisible also counts the ancestors' visibility, so it reflects whether the
    // button is actually shown.
    Assert.True(Item<Button>(window, "upgrade", Old).IsEffectivelyVisible);
    Assert.False(Item<Button>(window, "upgrade", Other).IsEffectivelyVisible);
  }

  [AvaloniaFact]
  public async Task MakeDefaultMovesTheMark()
  {
    var (window, accounts) = await Start();

    Click(window, "makeDefault", Other);

    // The mark moves asynchronously; the next checks confirm that the old mark went away and that
    // the new default reached AccountManager's store, not only the view.
    await TestServer.Until(() => Item<TextBlock>(window, "defaultMark", Other).IsVisible);
    Assert.False(Item<TextBlock>(window, "defaultMark", Old).IsVisible);
    Assert.Equal(Other, AccountManager.GetDefaultServerUrl());
  }

  [AvaloniaFact]
  public async Task RemoveAsksWithTheAccountsEmailAndServerAndRemovesOnlyOnConfirm()
  {
    var (window, accounts) = await Start();

    Click(window, "remove", Old);
    // The dialog text is checked after running jobs so its bindings have filled in the email and
    // server.
    var dialog = Assert.IsType<RemoveAccountDialog>(Dialog);
    Dispatcher.UIThread.RunJobs();
    Assert.Contains(dialog.GetLogicalDescendants().OfType<TextBlock>(),
      t => t.Text == $"Remove account for u@x hosted on {Old} from Speckle Manager?");
    dialog.Close_Click(null, null);
    Dispatcher.UIThread.RunJobs();
    // Closing the dialog must leave both accounts in the store.
    Assert.Equal(2, AccountManager.GetAccounts().Count());

    Click(window, "remove", Old);
    ((RemoveAccountDialog)Dialog).Remove_Click(null, null);

    // The view model list shrinks asynchronously; then the store must hold only the account on
    // Other.
    await TestServer.Until(() => accounts.Accounts.Count == 1);
    Assert.Equal(Other, Assert.Single(AccountManager.GetAccounts()).serverInfo.url);
  }

  [AvaloniaFact]
  public async Task AddAsksForTheUrlAndAddsTheAccount()
  {
    var (window, accounts) = await Start();

    Click(window, "add");
    var dialog = Assert.IsType<AddAccountDialog>(Dialog);
    var url = dialog.GetLogicalDescendants().OfType<TextBox>().Single();
    // The add dialog starts filled with the default account's server, here Old.
    Assert.Equal(Old, url.Text);
    url.Text = Link + "/";
    dialog.Add_Click(null, null);

    // Waiting for the notification shows that the add finished, after which InProgress must be
    // cleared.
    await TestServer.Until(() => Notified(window, "Account added"));
    Assert.Contains(accounts.Accounts, a => a.ServerUrl == Link && a.Email == "u@x");
    Assert.False(accounts.InProgress);
  }

  [AvaloniaFact]
  public async Task AddRejectsAnInvalidUrlAndCancelAddsNothing()
  {
    var (window, accounts) = await Start();

    // The flow is called directly, bypassing the dialog, to show that a string that is not a URL
    // ends in an error notification naming it.
    accounts.LaunchAccountFlow("not a url");
    await TestServer.Until(() => Notified(window, "Error"));
    Assert.Contains(window.GetVisualDescendants().OfType<NotificationCard>(),
      c => (c.Content as NotificationViewModel)?.Message == "Invalid URL: not a url");

    Click(window, "add");
    ((AddAccountDialog)Dialog).Cancel_Click(null, null);
    Dispatcher.UIThread.RunJobs();
    // Cancelling must clear InProgress and leave the two stored accounts as they were.
    Assert.False(accounts.InProgress);
    Assert.Equal(2, AccountManager.GetAccounts().Count());
  }

  [AvaloniaFact]
  public async Task UpgradeAsksThenAddsTheAccountOnTheNewServerAndTheOldOneBecomesDeletable()
  {
    var (window, accounts) = await Start();

    Click(window, "upgrade", Old);
    ((UpgradeAccountDialog)Dialog).Close_Click(null, null);
    Dispatcher.UIThread.RunJobs();
    // Closing the upgrade dialog adds nothing.
    Assert.Equal(2, AccountManager.GetAccounts().Count());

    Click(window, "upgrade", Old);
    Assert.IsType<UpgradeAccountDialog>(Dialog).Add_Click(null, null);

    // Three accounts: the two fixtures plus the same user's account on New, the server Old moved
    // to.
    await TestServer.Until(() => accounts.Accounts.Count == 3);
    Assert.Contains(accounts.Accounts, a => a.ServerUrl == New && a.Email == "u@x");
    var old = accounts.Accounts.Single(a => a.ServerUrl == Old);
    Assert.True(old.IsDeletable);
    Assert.False(old.IsUpgradable);
    // The count stays at 1 as the old account changes from upgradable to deletable.
    Assert.Equal(1, accounts.NumActionItems);
  }

  [AvaloniaFact]
  public async Task LearnMoreOpensTheUpgradePage()
  {
    var (window, _) = await Start();
    // A script named xdg-open is put first on PATH; it writes its first argument to opened.txt, so
    // the URL handed to the opener can be read back.
    var bin = Path.Combine(TestServer.Home, "bin");
    var opened = Path.Combine(TestServer.Home, "opened.txt");
    Directory.CreateDirectory(bin);
    var open = Path.Combine(bin, "xdg-open");
    File.WriteAllText(open, $"#!/bin/sh\necho \"$1\" > {opened}\n");
    File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    var path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    try
    {
      Click(window, "learnMore", Old);
      // The wait needs non-empty content as well as the file, because the shell redirection
      // creates the file before echo writes to it.
      await TestServer.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() != "");
    }
    finally
    {
      // PATH is restored in finally, so even a failed wait does not leave the script in place for
      // later tests.
      Environment.SetEnvironmentVariable("PATH", path);
    }
    Assert.Equal(AccountUpgradeUtils.LearnMoreUrl, File.ReadAllText(opened).Trim());
  }

  [AvaloniaFact]
  public async Task AccountLinkOpensTheAccountsTabAndAddsTheAccount()
  {
    var (_, accounts) = await Start();
    // Starting from tab 0 shows that the link itself switches to the accounts tab.
    HomeViewModel.Instance.SelectedTab = 0;

    // The argument has the form a second launch passes, with the server given in the
    // add_server_account query.
    HomeViewModel.Instance.AddAccountFromServer($"x?add_server_account={Link}/");

    Assert.Equal(2, HomeViewModel.Instance.SelectedTab);
    await TestServer.Until(() => accounts.Accounts.Any(a => a.ServerUrl == Link));
  }

  [Theory]
  [InlineData(null, null, false, false)]
  [InlineData(New, null, true, false)]
  [InlineData(New, "u@x", false, true)]
  [InlineData(New + "/", "u@x", false, true)]
  [InlineData(New, "v@x", true, false)]
  public void UpgradableUntilTheSameUserHasAnAccountOnTheNewServer(string movedTo, string emailOnNew, bool upgradable, bool deletable)
  {
    // Rows: with no movedTo neither flag is set; a different user (v@x) on New keeps Old
    // upgradable; New with a trailing slash still counts as the same server, so the account is
    // deletable.
    var list = new List<Account> { Acc("old", Old, true, movedTo), Acc("other", Other, false) };
    if (emailOnNew != null) list.Add(Acc("new", New, false, null, emailOnNew));
    var accounts = list.Select(a => new AccountViewModel(a)).ToList();

    AccountUpgradeUtils.FlagAccountsAsUpgradableAndDeletable(accounts);

    Assert.Equal(upgradable, accounts[0].IsUpgradable);
    Assert.Equal(deletable, accounts[0].IsDeletable);
    // Only the first account is ever flagged; the accounts on Other and New get neither flag.
    Assert.All(accounts.Skip(1), a => Assert.False(a.IsUpgradable || a.IsDeletable));
  }
}
