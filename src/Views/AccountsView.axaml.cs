/*
 * The accounts tab: the user's server accounts with their actions, and adding another one. The
 * per-account actions take the account's id, which Avalonia 11 does not pass to a method bound
 * as a command (it passes only object parameters), so their clicks call the view model here.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Speckle.Manager.ViewModels;

namespace Speckle.Manager.Views;

public class AccountsView : UserControl
{
  public AccountsView() => AvaloniaXamlLoader.Load(this);

  private AccountsViewModel Accounts => (AccountsViewModel)DataContext!;

  private static string Id(object sender) => ((AccountViewModel)((Control)sender).DataContext!).Id;

  public void MakeDefault_Click(object sender, RoutedEventArgs e) => Accounts.MakeDefaultAccountCommand(Id(sender));

  public void Remove_Click(object sender, RoutedEventArgs e) => Accounts.ShowRemoveAccountDialogCommand(Id(sender));

  public void Upgrade_Click(object sender, RoutedEventArgs e) => Accounts.ShowUpgradeDialogCommand(Id(sender));
}
