/*
 * Builds a tree of elements rooted at a Form from XML markup. FormReader parses the text and asks
 * a ControlRegistry for one element per tag name. It sets each attribute by reflection through
 * Values, and nests each child according to the kind of parent. Attributes written as {Binding
 * ...} are not set directly: they become Binding objects added to the form's Bindings. On Refresh,
 * a binding walks a dotted path from the element's DataContext and watches every notifying object
 * it passes; a two-way binding also writes the element's property back to the source. Event
 * attributes are resolved to a method only when the event fires, and errors report their XML line
 * through MarkupException.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using PellaDex.Forms.Controls;
using PellaDex.Render.TrueColor;

namespace PellaDex.Forms.Markup;

/// <summary>One binding: an element property kept in step with a path on the
/// data context, and - where WPF's TwoWay wants it - the other way too. Only
/// objects that raise INotifyPropertyChanged along the path trigger a refresh.</summary>
public sealed class Binding
{
    private readonly Element _target;
    private readonly PropertyInfo _property;
    private readonly string[] _path;
    /// <summary>
    /// Observers subscribed by the last Refresh, kept so the next Refresh can unsubscribe them
    /// first.
    /// </summary>
    private readonly List<INotifyPropertyChanged> _watched = [];
    /// <summary>
    /// True while Refresh writes to the target, so that TargetChanged does not push the value it
    /// just received back to the source.
    /// </summary>
    private bool _updating;

    public Binding(Element target, PropertyInfo property, string path, bool twoWay)
    {
        _target = target;
        _property = property;
        // "Player.Name" becomes ["Player", "Name"]; an empty path gives no segments, which binds
        // the DataContext itself.
        _path = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        TwoWay = twoWay;
        // One-way bindings subscribe too, but TargetChanged returns at once for them.
        target.PropertyChanged += TargetChanged;
    }

    public bool TwoWay { get; }

    /// <summary>Reads the source again - after the data context is set, or when
    /// an observer says the object under it changed.</summary>
    public void Refresh()
    {
        // Without this, every Refresh would add another handler to the same source, and one change
        // would trigger several refreshes.
        foreach (var watched in _watched) watched.PropertyChanged -= SourceChanged;
        _watched.Clear();

        object? value = _target.DataContext;
        foreach (string segment in _path)
        {
            // The objects that own each segment are watched, not the final value. For
            // "Player.Name", both the DataContext and Player are watched. SourceChanged ignores
            // which property changed, so any change on a watched object rereads the whole path.
            if (value is INotifyPropertyChanged observer)
            {
                observer.PropertyChanged += SourceChanged;
                _watched.Add(observer);
            }
            // A missing property or a null along the way makes the value null for the rest of the
            // walk, and nothing further is subscribed.
            value = value?.GetType().GetProperty(segment)?.GetValue(value);
        }
        if (_path.Length == 0) value = _target.DataContext;

        _updating = true;
        try
        {
            // A read-only target is left alone, but the subscriptions above still stand.
            if (_property.CanWrite)
                _property.SetValue(_target, Values.Coerce(value, _property.PropertyType));
        }
        finally { _updating = false; }
    }

    private void SourceChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void TargetChanged(object? sender, PropertyChangedEventArgs e)
    {
        // With an empty path there is no source property to write, so nothing happens.
        if (!TwoWay || _updating || e.PropertyName != _property.Name || _path.Length == 0) return;

        // The last segment is a property of the second-to-last object.
        object? holder = _target.DataContext;
        // For "Player.Name" this walks only to Player, then writes Name on it. If the source then
        // raises PropertyChanged, Refresh runs and sets the target while _updating is true, so the
        // round trip stops there.
        foreach (string segment in _path[..^1])
            holder = holder?.GetType().GetProperty(segment)?.GetValue(holder);
        var writable = holder?.GetType().GetProperty(_path[^1]);
        if (writable?.CanWrite is true)
            writable.SetValue(holder, Values.Coerce(_property.GetValue(_target), writable.PropertyType));
    }
}

/// <summary>Elements by the names XAML gives them.</summary>
public sealed class ControlRegistry
{
    /// <summary>
    /// Ordinal comparison makes tag names case-sensitive: "button" is unknown.
    /// </summary>
    private readonly Dictionary<string, Func<Element>> _makers = new(StringComparer.Ordinal);

    public static ControlRegistry Default { get; } = new();

    public ControlRegistry()
    {
        Register("Form", () => new Form());
        Register("StackPanel", () => new StackPanel());
        Register("Grid", () => new Controls.Grid());
        Register("DockPanel", () => new DockPanel());
        Register("Canvas", () => new CanvasPanel());
        Register("Border", () => new Border());
        Register("ScrollViewer", () => new ScrollViewer());
        Register("TextBlock", () => new TextBlock());
        Register("Button", () => new Button());
        Register("CheckBox", () => new CheckBox());
        Register("RadioButton", () => new RadioButton());
        Register("TextBox", () => new TextBox());
        Register("ListBox", () => new ListBox());
        Register("ComboBox", () => new ComboBox());
        Register("TreeView", () => new TreeView());
        Register("Slider", () => new Slider());
        Register("ProgressBar", () => new ProgressBar());
        Register("GroupBox", () => new GroupBox());
        Register("TabControl", () => new TabControl());
        Register("TabItem", () => new TabItem());
        Register("Image", () => new Image());
        Register("Separator", () => new Separator());
        Register("NumericUpDown", () => new NumericUpDown());
    }

    /// <summary>
    /// Registering an existing name replaces its maker.
    /// </summary>
    public void Register(string name, Func<Element> make) => _makers[name] = make;

    /// <summary>
    /// Null for an unknown name; FormReader turns that into a MarkupException carrying the line.
    /// </summary>
    public Element? Make(string name) => _makers.TryGetValue(name, out var make) ? make() : null;
}

/// <summary>A Form built from markup. The attribute surface is XAML's.</summary>
public sealed class FormReader
{
    /// <summary>Properties whose bindings go both ways unless the binding
    /// names a mode.</summary>
    private static readonly HashSet<string> _twoWay =
        new("Text IsChecked SelectedIndex SelectedItem Value".Split(' '));

    private readonly ControlRegistry _registry;

    public FormReader(ControlRegistry? registry = null) => _registry = registry ?? ControlRegistry.Default;

    public Form Read(string markup, object? codeBehind = null)
    {
        XDocument document;
        // SetLineInfo is what lets Line report positions; XML syntax errors keep their own line
        // number.
        try { document = XDocument.Parse(markup, LoadOptions.SetLineInfo); }
        catch (XmlException ex) { throw new MarkupException(ex.Message, ex.LineNumber); }
        XElement root = document.Root ?? throw new MarkupException("The markup is empty.", 0);

        // The root also goes through the registry, so if "Form" is mapped to anything else,
        // reading fails here.
        var form = Make(root) as Form ?? throw new MarkupException(
            "The root element must be a Form.", Line(root));
        form.CodeBehind = codeBehind;
        // The form is passed down the whole tree, so bindings and handlers at any depth reach its
        // Bindings list and CodeBehind.
        Fill(form, root, form);
        return form;
    }

    public Form ReadFile(string path, object? codeBehind = null)
        => Read(File.ReadAllText(path), codeBehind);

    private Element Make(XElement x)
        => _registry.Make(x.Name.LocalName) ?? throw new MarkupException(
            $"Unknown element {x.Name.LocalName}.", Line(x));

    private void Fill(Element element, XElement x, Form form)
    {
        foreach (var attribute in x.Attributes())
        {
            // Namespace declarations and Class attributes are skipped by local name, whatever
            // their prefix.
            if (attribute.IsNamespaceDeclaration || attribute.Name.LocalName == "Class") continue;
            Set(element, attribute.Name.LocalName, attribute.Value, form, Line(x));
        }

        // Attributes are set before children are built, and children are filled recursively, depth
        // first.
        foreach (var child in x.Elements()) AddChild(element, child, form);

        // An element's own text content goes to its Text property.
        if (!x.HasElements && x.Value.Trim() is { Length: > 0 } content)
        {
            var text = element.GetType().GetProperty("Text");
            if (text?.CanWrite is true) text.SetValue(element, content);
        }
    }

    private void AddChild(Element parent, XElement x, Form form)
    {
        // A ListBox or ComboBox's items as children rather than as a Text list
        // attribute: <Item Text="Resume" Value="resume"/>.
        if (x.Name.LocalName == "Item" && parent is ItemsControl items)
        {
            // A Text attribute wins over the element's inner text; no other attribute of Item is
            // read.
            items.Items.Add((string?)x.Attribute("Text") ?? x.Value.Trim());
            return;
        }
        if (x.Name.LocalName == "TreeViewItem" && parent is TreeView tree)
        {
            // TreeViewItems become data nodes in the tree's Items rather than elements.
            tree.Items.Add(Node(x));
            return;
        }

        Element child = Make(x);
        Fill(child, x, form);

        // Case order matters. A Panel takes any number of children; TabControl takes only
        // TabItems; each single-content host accepts its first child only, so a second child falls
        // to the default and throws.
        switch (parent)
        {
            case Panel panel: panel.Add(child); break;
            case TabControl tabs when child is TabItem tab: tabs.Add(tab); break;
            case Form content when content.Content is null: content.Content = child; break;
            case Border border when border.Child is null: border.Child = child; break;
            case ScrollViewer scroll when scroll.Content is null: scroll.Content = child; break;
            case GroupBox box when box.Content is null: box.Content = child; break;
            case TabItem tab when tab.Content is null: tab.Content = child; break;
            default:
                throw new MarkupException(
                    $"{parent.GetType().Name} cannot hold {x.Name.LocalName} here.", Line(x));
        }
    }

    private static TreeViewItem Node(XElement x)
    {
        var node = new TreeViewItem
        {
            Header = (string?)x.Attribute("Header") ?? "",
            IsExpanded = (string?)x.Attribute("IsExpanded") is "True" or "true",
            Tag = (string?)x.Attribute("Tag"),
        };
        // Only nested TreeViewItem elements recurse; IsExpanded is set only for "True" or "true".
        node.Items.AddRange(x.Elements().Where(e => e.Name.LocalName == "TreeViewItem").Select(Node));
        return node;
    }

    private static void Set(Element element, string name, string value, Form form, int line)
    {
        // XAML's attached properties become this framework's plain ones.
        name = name switch
        {
            "Grid.Row" => "GridRow", "Grid.Column" => "GridColumn",
            "Grid.RowSpan" => "GridRowSpan", "Grid.ColumnSpan" => "GridColumnSpan",
            "DockPanel.Dock" => "Dock",
            "Canvas.Left" => "CanvasLeft", "Canvas.Top" => "CanvasTop",
            _ => name
        };

        var type = element.GetType();

        // An event before a property: Click names a method on the code-behind.
        if (type.GetEvent(name) is { } handler)
        {
            Wire(element, handler, value, form, line);
            return;
        }

        var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new MarkupException($"{type.Name} has no property {name}.", line);

        // Matches values that start with "{Binding" and end with "}". For example, "{Binding
        // Player.Name, Mode=OneWay}" leaves " Player.Name, Mode=OneWay" inside, which parses to
        // path "Player.Name" with twoWay false. The binding is stored but not refreshed here.
        if (value is ['{', 'B', 'i', 'n', 'd', 'i', 'n', 'g', ..] && value.EndsWith('}'))
        {
            var (path, mode) = ParseBinding(value[8..^1]);
            // With no Mode given, only the properties listed in _twoWay bind both ways.
            form.Bindings.Add(new Binding(element, property, path, mode ?? _twoWay.Contains(property.Name)));
            return;
        }

        // A read-only property or text that does not convert is a markup error, reported with the
        // element's line.
        if (!property.CanWrite || !Values.TryConvert(value, property.PropertyType, out object? converted))
            throw new MarkupException($"{type.Name}.{name} cannot be \"{value}\".", line);
        property.SetValue(element, converted);
    }

    private static (string Path, bool? TwoWay) ParseBinding(string inside)
    {
        string path = "";
        bool? twoWay = null;
        foreach (var part in inside.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Any Mode other than exactly "TwoWay" means one-way. If several path parts appear,
            // the last one wins.
            if (part.StartsWith("Mode=", StringComparison.Ordinal))
                twoWay = part[5..] == "TwoWay";
            else
                path = part.StartsWith("Path=", StringComparison.Ordinal) ? part[5..] : part;
        }
        return (path, twoWay);
    }

    private static void Wire(Element element, EventInfo handler, string method, Form form, int line)
    {
        // The delegate is an EventHandler, so reflection accepts this only for events declared
        // with that delegate type.
        handler.AddEventHandler(element, new EventHandler((sender, e) =>
        {
            // Code-behind first, then whatever the data context offers - a
            // screen's ViewModel can catch an event the screen itself ignores.
            foreach (object? target in new[] { form.CodeBehind, element.DataContext })
            {
                // The method is looked up each time the event fires. A missing name therefore
                // surfaces only then, as the MarkupException below, thrown from inside the event.
                var found = target?.GetType().GetMethod(method,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (found is null) continue;
                // The method's parameter count picks the arguments: none, the sender, or the
                // sender and the event args.
                object?[] args = found.GetParameters().Length switch
                {
                    0 => [],
                    1 => [sender],
                    _ => [sender, e],
                };
                found.Invoke(target, args);
                return;
            }
            throw new MarkupException($"No method {method} for {handler.Name}.", line);
        }));
    }

    /// <summary>
    /// Returns 0 when the element carries no line info.
    /// </summary>
    private static int Line(XElement x) => (x as IXmlLineInfo)?.HasLineInfo() is true ? ((IXmlLineInfo)x).LineNumber : 0;
}

public sealed class MarkupException(string message, int line) : Exception($"Line {line}: {message}")
{
    public int Line { get; } = line;
}

/// <summary>Strings into the types attributes are written in.</summary>
public static class Values
{
    public static bool TryConvert(string text, Type type, out object? value)
    {
        // Nullable types convert as their underlying type, so "5" fills an int? property.
        Type inner = Nullable.GetUnderlyingType(type) ?? type;
        value = null;

        if (inner == typeof(string)) { value = text; return true; }
        // Invariant culture with a sign allowed: "-3" parses, but "1,000" does not.
        if (inner == typeof(int) && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int number))
        { value = number; return true; }
        if (inner == typeof(bool) && bool.TryParse(text, out bool flag)) { value = flag; return true; }
        // Matching ignores case, and Enum.TryParse also accepts numeric text.
        if (inner.IsEnum && Enum.TryParse(inner, text, ignoreCase: true, out object? named))
        { value = named; return true; }
        if (inner == typeof(Layout.Thickness) && Layout.Thickness.TryParse(text, out var thickness))
        { value = thickness; return true; }
        if (inner == typeof(Color) && Color.TryParse(text, out var color))
        { value = color; return true; }
        // This always succeeds, because unparsable entries become Star.
        if (inner == typeof(IReadOnlyList<Layout.GridLength>)) { value = Layout.GridLength.ParseList(text); return true; }
        return false;
    }

    /// <summary>Fits a bound value to the property it is written to: strings
    /// are parsed, other convertible values are changed into numeric types,
    /// and anything else that does not fit becomes null.</summary>
    public static object? Coerce(object? value, Type type)
    {
        Type inner = Nullable.GetUnderlyingType(type) ?? type;
        // Null is returned as it is. PropertyInfo.SetValue then stores the default for a
        // value-type property.
        if (value is null || inner.IsInstanceOfType(value)) return value;
        if (inner == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        // Text from the source is parsed as an attribute would be: "42" written to an int property
        // becomes 42.
        if (value is string s && TryConvert(s, type, out var converted)) return converted;
        // Numeric values are converted, for example a long 7 to an int. A double 2.5 becomes 2,
        // since Convert rounds to even, and out-of-range values throw OverflowException.
        if (value is IConvertible && value is not string && (inner.IsPrimitive || inner == typeof(decimal)))
            return Convert.ChangeType(value, inner, CultureInfo.InvariantCulture);
        return null;
    }
}
