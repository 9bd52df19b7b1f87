// Stand-in for the package Material.Icons.Avalonia: MaterialIcon shows the geometry of its Kind
// (path data from the Material.Icons package, a 24x24 box) in its Foreground; App.xaml holds its template.
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Material.Icons;

namespace Material.Icons.Avalonia
{
  public class MaterialIcon : TemplatedControl
  {
    public static readonly StyledProperty<MaterialIconKind> KindProperty =
      AvaloniaProperty.Register<MaterialIcon, MaterialIconKind>(nameof(Kind));

    public static readonly DirectProperty<MaterialIcon, Geometry?> DataProperty =
      AvaloniaProperty.RegisterDirect<MaterialIcon, Geometry?>(nameof(Data), o => o.Data);

    Geometry? _data;

    public MaterialIcon() => UpdateData();

    public MaterialIconKind Kind
    {
      get => GetValue(KindProperty);
      set => SetValue(KindProperty, value);
    }

    /// <summary>The geometry of Kind, in a 24x24 box.</summary>
    public Geometry? Data
    {
      get => _data;
      private set => SetAndRaise(DataProperty, ref _data, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
      base.OnPropertyChanged(change);
      if (change.Property == KindProperty) UpdateData();
    }

    void UpdateData() => Data = StreamGeometry.Parse(MaterialIconDataProvider.GetData(Kind));
  }
}
