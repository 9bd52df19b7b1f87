// Stand-in for the package Material.Styles: themes. MaterialThemeBase sits in Application.Styles and
// holds the Material brushes as resources; setting CurrentTheme swaps them (views use them as
// DynamicResource, so they re-theme at once) and sets the application's Light/Dark theme variant.
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Material.Styles.Themes
{
  public interface IBaseTheme
  {
    ThemeVariant Variant { get; }
    Color Paper { get; }
    Color CardBackground { get; }
    Color Body { get; }
    Color Divider { get; }
  }

  public interface ITheme
  {
    IBaseTheme Base { get; }
    Color PrimaryLight { get; }
    Color PrimaryMid { get; }
    Color PrimaryDark { get; }
    Color SecondaryMid { get; }
  }

  public record BaseTheme(ThemeVariant Variant, Color Paper, Color CardBackground, Color Body, Color Divider) : IBaseTheme;

  public record Theme(IBaseTheme Base, Color PrimaryLight, Color PrimaryMid, Color PrimaryDark, Color SecondaryMid) : ITheme
  {
    public static readonly IBaseTheme Light = new BaseTheme(ThemeVariant.Light,
      Color.Parse("#FAFAFA"), Color.Parse("#FFFFFF"), Color.Parse("#DD000000"), Color.Parse("#1F000000"));
    public static readonly IBaseTheme Dark = new BaseTheme(ThemeVariant.Dark,
      Color.Parse("#303030"), Color.Parse("#424242"), Color.Parse("#FFFFFFFF"), Color.Parse("#1FFFFFFF"));

    public static ITheme Create(IBaseTheme baseTheme, Color primary, Color accent) =>
      new Theme(baseTheme, Mix(primary, Colors.White, 0.35), primary, Mix(primary, Colors.Black, 0.25), accent);

    static Color Mix(Color a, Color b, double t) => Color.FromRgb(
      (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
  }

  public class MaterialThemeBase : Avalonia.Styling.Styles
  {
    ITheme _current = Theme.Create(Theme.Light, Color.Parse("#2196F3"), Color.Parse("#FFC107"));

    public MaterialThemeBase() => SetBrushes(_current);

    /// <summary>The theme in force; setting it re-themes the application at once.</summary>
    public ITheme CurrentTheme
    {
      get => _current;
      set
      {
        _current = value;
        SetBrushes(value);
        if (Application.Current is { } app) app.RequestedThemeVariant = value.Base.Variant;
      }
    }

    void SetBrushes(ITheme t)
    {
      void Set(string key, Color c) => Resources[key] = new SolidColorBrush(c);
      Set("PrimaryHueLightBrush", t.PrimaryLight);
      Set("PrimaryHueMidBrush", t.PrimaryMid);
      Set("PrimaryHueDarkBrush", t.PrimaryDark);
      Set("SecondaryHueMidBrush", t.SecondaryMid);
      Set("MaterialDesignPaper", t.Base.Paper);
      Set("MaterialDesignCardBackground", t.Base.CardBackground);
      Set("MaterialDesignBody", t.Base.Body);
      Set("MaterialDesignDivider", t.Base.Divider);
    }
  }

  public static class MaterialThemeExtensions
  {
    /// <summary>Finds the first T (e.g. MaterialThemeBase) in the application's styles.</summary>
    public static T LocateMaterialTheme<T>(this Application app) where T : MaterialThemeBase =>
      app.Styles.OfType<T>().FirstOrDefault()
      ?? throw new InvalidOperationException($"No {typeof(T).Name} found in Application.Styles.");
  }
}
