/*
 * Resolves TextRef pairs to text. Entries set through Override win. Otherwise the whole string
 * list is parsed from the resource file on first use and cached by list number.
 */
using PellaDex.Data.Resources;
using PellaDex.Data.Text;
using PellaDex.Data.Views;

namespace PellaDex.Ui;

/// <summary>String references (list, index) resolved against the client's own string lists.</summary>
public sealed class StringTable
{
    private readonly ResourceFile _file;
    private readonly Dictionary<int, IReadOnlyList<string>> _lists = [];
    private readonly Dictionary<(int List, int Index), string> _overrides = [];

    public StringTable(ResourceFile file)
    {
        _file = file;
    }

    public string Get(TextRef text)
    {
        if (_overrides.TryGetValue((text.List, text.Index), out string? replaced))
        {
            return replaced;
        }

        if (!_lists.TryGetValue(text.List, out IReadOnlyList<string>? list))
        {
            _ = _file.TryGet(ResourceType.StringList, text.List, out ReadOnlyMemory<byte> raw);
            // Cached, so each list is parsed at most once.
            list = _lists[text.List] = StringList.Parse(raw.Span);
        }

        // A negative or past-the-end index yields an empty string instead of throwing.
        return text.Index >= 0 && text.Index < list.Count ? list[text.Index] : "";
    }

    /// <summary>
    /// Takes precedence over the parsed list, including for indexes that list lacks.
    /// </summary>
    public void Override(int list, int index, string text)
    {
        _overrides[(list, index)] = text;
    }
}
