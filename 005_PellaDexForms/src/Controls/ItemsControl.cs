using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
namespace PellaDex.Forms.Controls;

/// <summary>
/// A selectable list of items — the shared core of <see cref="ListBox"/> and
/// <see cref="ComboBox"/>. The item collection can be bound to any enumerable
/// (and live-updates when it is an <see cref="INotifyCollectionChanged"/>);
/// a <c>DisplayMemberPath</c> picks the text of non-string items by property.
/// </summary>
public abstract class ItemsControl : Element
{
    private int _selected = -1;

    protected ItemsControl() { }

    public List<object> Items { get; } = [];

    /// <summary>Any enumerable; replaces the contents of Items on assignment.</summary>
    public IEnumerable? ItemsSource
    {
        get => _source;
        set
        {
            // Unhook the old collection first, so its changes no longer reload this control.
            if (_source is INotifyCollectionChanged old) old.CollectionChanged -= SourceChanged;
            _source = value;
            if (value is INotifyCollectionChanged obs) obs.CollectionChanged += SourceChanged;
            Reload();
        }
    }
    private IEnumerable? _source;

    /// <summary>Property name used to display non-string items.</summary>
    public string? DisplayMemberPath { get; set; }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // The range is -1 to Count-1, so an empty list always gives -1. Events fire only when
            // Set reports a change.
            var clamped = Math.Clamp(value, -1, Items.Count - 1);
            if (Set(ref _selected, clamped))
            {
                Changed(nameof(SelectedItem));
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
    public object? SelectedItem
    {
        get => _selected < 0 || _selected >= Items.Count ? null : Items[_selected];
        // An item not in Items gives IndexOf -1, which clears the selection.
        set => SelectedIndex = value is null ? -1 : Items.IndexOf(value);
    }

    public event EventHandler? SelectionChanged;

    public string TextOf(object item)
    {
        if (item is null) return "";
        // The property must exist on the item's runtime type. Otherwise text falls back to
        // ToString.
        if (!string.IsNullOrEmpty(DisplayMemberPath) && item.GetType().GetProperty(DisplayMemberPath) is { } prop)
            return prop.GetValue(item)?.ToString() ?? "";
        return item.ToString() ?? "";
    }

    private void SourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Reload();

    private void Reload()
    {
        // Selection follows the item rather than its index. It is written directly, so
        // SelectionChanged is not raised here.
        var keep = SelectedItem;
        Items.Clear();
        // Items is rebuilt from the source on every change, so entries added to Items by hand are
        // dropped. A null source leaves it empty.
        if (_source is not null) Items.AddRange(_source.Cast<object>());
        _selected = keep is null ? -1 : Items.IndexOf(keep);
        Changed(nameof(Items));
    }
}
