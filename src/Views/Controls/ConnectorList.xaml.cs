/*
 * Backs a reusable section control that lists connectors, exposing an item collection and a
 * section title as Avalonia direct properties so its XAML can bind to them. Each setter raises a
 * property-change notification, which updates the bound header count and the item list.
 */
using System.Collections;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Speckle.Manager.Views.Controls;

public class ConnectorList : UserControl
{
  /// <summary>
  /// Registers this control's own Items property, with this control's own field as the backing
  /// store.
  /// </summary>
  public static readonly DirectProperty<ConnectorList, IEnumerable> ItemsProperty =
    AvaloniaProperty.RegisterDirect<ConnectorList, IEnumerable>(nameof(Items), o => o.Items, (o, v) => o.Items = v);

  /// <summary>
  /// Starts as an empty list rather than null, so the template has a collection to bind to before a
  /// parent assigns Items.
  /// </summary>
  private IEnumerable _items = new AvaloniaList<object>();

  private string _name = "";

  public static readonly DirectProperty<ConnectorList, string> SectionNameProperty =
    AvaloniaProperty.RegisterDirect<ConnectorList, string>(nameof(SectionName), o => o.SectionName,
      (o, v) => o.SectionName = v);

  public ConnectorList()
  {
    InitializeComponent();
  }

  private void InitializeComponent()
  {
    AvaloniaXamlLoader.Load(this);
  }

  public IEnumerable Items
  {
    get => _items;
    set => SetAndRaise(ItemsProperty, ref _items, value);
  }

  public string SectionName
  {
    get => _name;
    set => SetAndRaise(SectionNameProperty, ref _name, value);
  }
}
