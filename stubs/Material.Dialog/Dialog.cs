// Stand-in for the package Material.Dialog: the types Dialogs.cs names. CreateCustomDialog builds a
// plain Avalonia window (header with icon, content, a row of buttons); a button closes it with its
// own result, and closing it any other way gives NegativeResult.
using Avalonia.Controls;
using Avalonia.Layout;
using Material.Dialog.Icons;
using Material.Dialog.Interfaces;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Material.Dialog.Icons
{
  public enum DialogIconKind { Error, Help, Info, Send, Success, Warning }
}

namespace Material.Dialog.Interfaces
{
  public interface IDialogWindow<T>
  {
    Task<T> ShowDialog(Window owner);
  }
}

namespace Material.Dialog
{
  public class DialogResult
  {
    readonly string _result;
    public DialogResult(string result) => _result = result;
    public string GetResult => _result;
    public override string ToString() => _result;
  }

  public class DialogButton
  {
    public object? Content { get; set; }
    public string Result { get; set; } = "";
  }

  public class CustomDialogBuilderParams
  {
    public string? WindowTitle { get; set; }
    public string? ContentHeader { get; set; }
    public DialogIconKind? DialogHeaderIcon { get; set; }
    public WindowStartupLocation StartupLocation { get; set; } = WindowStartupLocation.CenterOwner;
    public DialogResult NegativeResult { get; set; } = new("cancel");
    public bool Borderless { get; set; }
    public DialogButton[] DialogButtons { get; set; } = [];
    public object? Content { get; set; }
  }

  public static class DialogHelper
  {
    public static IDialogWindow<DialogResult> CreateCustomDialog(CustomDialogBuilderParams p) => new DialogWindow(p);
  }

  /// <summary>The dialog window; a caller may also Close() it (it then yields NegativeResult).</summary>
  public class DialogWindow : Window, IDialogWindow<DialogResult>
  {
    readonly DialogResult _negative;

    public DialogWindow(CustomDialogBuilderParams p)
    {
      _negative = p.NegativeResult;
      Title = p.WindowTitle ?? "";
      WindowStartupLocation = p.StartupLocation;
      SystemDecorations = p.Borderless ? SystemDecorations.BorderOnly : SystemDecorations.Full;
      SizeToContent = SizeToContent.WidthAndHeight;
      CanResize = false;

      var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
      if (p.DialogHeaderIcon is { } icon)
        header.Children.Add(new MaterialIcon { Kind = IconOf(icon), Width = 28, Height = 28 });
      header.Children.Add(new TextBlock
      {
        Text = p.ContentHeader, Classes = { "Headline6" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
      });

      var buttons = new StackPanel
      {
        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right
      };
      foreach (var b in p.DialogButtons)
      {
        var result = new DialogResult(b.Result);
        var button = new Button { Content = b.Content, Classes = { "Flat" } };
        button.Click += (_, _) => Close(result);
        buttons.Children.Add(button);
      }

      var body = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 16, MinWidth = 320, MaxWidth = 600 };
      body.Children.Add(header);
      if (p.Content is Control c) body.Children.Add(c);
      else if (p.Content != null) body.Children.Add(new ContentControl { Content = p.Content });
      body.Children.Add(buttons);
      Content = body;
    }

    async Task<DialogResult> IDialogWindow<DialogResult>.ShowDialog(Window owner) =>
      await ShowDialog<DialogResult?>(owner) ?? _negative;

    static MaterialIconKind IconOf(DialogIconKind k) => k switch
    {
      DialogIconKind.Error => MaterialIconKind.AlertCircle,
      DialogIconKind.Help => MaterialIconKind.HelpCircle,
      DialogIconKind.Send => MaterialIconKind.Send,
      DialogIconKind.Success => MaterialIconKind.CheckCircle,
      DialogIconKind.Warning => MaterialIconKind.Alert,
      _ => MaterialIconKind.Information,
    };
  }
}
