// Stand-in for the package Material.Styles: the Card and FloatingButton controls and the
// ShadowAssist.ShadowDepth attached property. Their templates live in the Material.Avalonia stand-in.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Material.Styles
{
  /// <summary>A content surface: rounded, bordered, shadowed as its ShadowDepth says.</summary>
  public class Card : ContentControl { }

  /// <summary>A round button; the class "Mini" makes it small.</summary>
  public class FloatingButton : Button
  {
    protected override Type StyleKeyOverride => typeof(FloatingButton);
  }
}

namespace Material.Styles.Assists
{
  public enum ShadowDepth { Depth0, Depth1, Depth2, Depth3, Depth4, Depth5 }

  public static class ShadowAssist
  {
    public static readonly AttachedProperty<ShadowDepth> ShadowDepthProperty =
      AvaloniaProperty.RegisterAttached<AvaloniaObject, ShadowDepth>("ShadowDepth", typeof(ShadowAssist), ShadowDepth.Depth1);

    public static ShadowDepth GetShadowDepth(AvaloniaObject o) => o.GetValue(ShadowDepthProperty);
    public static void SetShadowDepth(AvaloniaObject o, ShadowDepth value) => o.SetValue(ShadowDepthProperty, value);

    /// <summary>Turns a depth into a BoxShadows value (Depth0: none), for templates.</summary>
    public static readonly IValueConverter ToBoxShadows = new FuncValueConverter<ShadowDepth, BoxShadows>(d =>
      d == ShadowDepth.Depth0
        ? default
        : new BoxShadows(new BoxShadow { OffsetY = (int)d, Blur = 4 * (int)d, Color = Color.FromArgb(0x66, 0, 0, 0) }));
  }
}
