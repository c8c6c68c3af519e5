/*
 * Decodes D-Bus wire values from a byte array: integers boxed as long, structures as object[],
 * arrays as List<object>, and dict-entry arrays as string-keyed dictionaries. Values walks a
 * signature one complete type at a time, Value limits nesting and ValueOf dispatches on the type
 * code, recursing for containers. One forward-only cursor is padded to each type's alignment, and
 * Need checks that the bytes exist before any are taken.
 */
using System.Text;

namespace PellaDex.Host.Update.DBus;

// The reading side of the D-Bus wire format: every value is aligned to its
// own size, so a reader has to keep count of what it has taken.  Types not
// listed here are refused.
internal sealed class DBusReader(byte[] data, int start)
{
    // Arrays, structures and variants nest at most this deep on the bus.
    private const int MaxContainerDepth = 64;

    /// <summary>
    /// An index into the whole array, not relative to start, so alignment is measured from data[0].
    /// </summary>
    private int _at = start;
    private int _depth;

    public int Position => _at;

    public void Pad(int alignment)
    {
        while (_at % alignment != 0)
            _at++;
    }

    public byte Byte()
    {
        Need(1);
        return data[_at++];
    }

    public uint UInt32()
    {
        Pad(4);
        Need(4);
        var value = BitConverter.ToUInt32(data, _at);
        _at += 4;
        return value;
    }

    public string String()
    {
        // A length above int.MaxValue turns negative in this cast and is refused on the next line.
        var length = (int)UInt32();
        if (length < 0)
            throw new InvalidDataException("D-Bus string longer than its message");
        // The terminating NUL is counted too; with a length of int.MaxValue the sum wraps negative
        // and Need refuses it.
        Need(length + 1);
        var value = Encoding.UTF8.GetString(data, _at, length);
        _at += length + 1; // and the terminating NUL
        return value;
    }

    public string Signature()
    {
        var length = Byte();
        Need(length + 1);
        var value = Encoding.ASCII.GetString(data, _at, length);
        _at += length + 1;
        return value;
    }

    public List<object> Values(string signature)
    {
        var values = new List<object>();
        var i = 0;
        while (i < signature.Length)
            values.Add(Value(signature, ref i));
        return values;
    }

    private object Value(string signature, ref int i)
    {
        if (i >= signature.Length)
            throw new InvalidDataException("D-Bus signature ends before its value: " + signature);

        var container = signature[i] is 'v' or '(' or 'a';
        // Only containers count toward the limit; the decrement keeps the counter balanced because
        // this throw never enters the try below.
        if (container && ++_depth > MaxContainerDepth)
        {
            _depth--;
            throw new InvalidDataException("D-Bus values nested too deeply");
        }

        try
        {
            return ValueOf(signature, ref i);
        }
        finally
        {
            if (container)
                _depth--;
        }
    }

    private object ValueOf(string signature, ref int i)
    {
        switch (signature[i++])
        {
            // Integers are boxed as long whatever their wire width, so callers such as DBusMessage
            // unbox one type.
            case 'y': return (long)Byte();
            case 'b': return UInt32() != 0;
            case 'n':
                Pad(2);
                Need(2);
                _at += 2;
                return (long)BitConverter.ToInt16(data, _at - 2);
            case 'q':
                Pad(2);
                Need(2);
                _at += 2;
                return (long)BitConverter.ToUInt16(data, _at - 2);
            case 'i': return (long)(int)UInt32();
            case 'u':
            case 'h': return (long)UInt32();
            case 'x':
            case 't':
                Pad(8);
                Need(8);
                _at += 8;
                return BitConverter.ToInt64(data, _at - 8);
            case 'd':
                Pad(8);
                Need(8);
                _at += 8;
                return BitConverter.ToDouble(data, _at - 8);
            case 's':
            case 'o': return String();
            case 'g': return Signature();
            case 'v':
            {
                // A variant carries its own signature; only its first complete type is read, with
                // a fresh index, so the outer signature's index is untouched.
                var inner = Signature();
                var at = 0;
                return Value(inner, ref at);
            }
            case '(':
            {
                Pad(8); // a structure starts on an 8-aligned boundary
                var values = new List<object>();
                while (i < signature.Length && signature[i] != ')')
                    values.Add(Value(signature, ref i));
                if (i >= signature.Length)
                    throw new InvalidDataException("unbalanced D-Bus signature " + signature);
                i++;
                return values.ToArray();
            }
            case 'a': return Array(signature, ref i);
            default:
                throw new InvalidDataException($"D-Bus type '{signature[i - 1]}' is not read here");
        }
    }

    private object Array(string signature, ref int i)
    {
        // The length counts bytes, not elements, and excludes the padding that follows it.
        var length = (int)UInt32();
        // For "a(yv)" with i at '(' this returns the index just past ')', so the element signature
        // is "(yv)".
        var end = ElementEnd(signature, i);
        var elementSignature = signature[i..end];
        i = end;

        var dictionary = elementSignature.StartsWith('{');
        // The padding is taken even for an empty array, so the value after it still starts at the
        // right offset.
        Pad(elementSignature[0] switch
        {
            'y' or 'g' or 'v' => 1,
            'n' or 'q' => 2,
            '(' or '{' or 'd' or 't' or 'x' => 8,
            _ => 4,
        });

        if (length < 0)
            throw new InvalidDataException("D-Bus array longer than its message");
        Need(length);

        var stop = _at + length;

        if (dictionary)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            // Drops the braces: "{sv}" becomes "sv", and the key and value are read from it with
            // one shared index.
            var inner = elementSignature[1..^1];
            while (_at < stop)
            {
                Pad(8);
                var at = 0;
                var key = Value(inner, ref at);
                var value = Value(inner, ref at);
                // Keys of any basic type become invariant-culture strings; a repeated key keeps
                // the last value.
                values[Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture) ?? ""] = value;
            }
            return values;
        }

        var list = new List<object>();
        while (_at < stop)
        {
            var before = _at;
            var at = 0;
            list.Add(Value(elementSignature, ref at));
            // An element that took no bytes would never bring the cursor to stop, so the loop ends
            // with an error instead.
            if (_at == before)
                throw new InvalidDataException("D-Bus array element without content: " + elementSignature);
        }
        return list;
    }

    private void Need(int count)
    {
        // Comparing with the bytes left, rather than adding count to _at, keeps the check itself
        // from overflowing.
        if (count < 0 || count > data.Length - _at)
            throw new InvalidDataException("D-Bus message ends before its values do");
    }

    // Index just past the array's one element type.
    private static int ElementEnd(string signature, int i)
    {
        if (i >= signature.Length)
            throw new InvalidDataException("D-Bus array without element type: " + signature);

        var c = signature[i];
        // Arrays of arrays recurse: in "aas" the element type "as" ends just past the 's'.
        if (c == 'a')
            return ElementEnd(signature, i + 1);

        if (c is '(' or '{')
        {
            var close = c == '(' ? ')' : '}';
            var depth = 0;
            // Counting matching brackets skips nested ones of the same kind: "(i(ss))" ends after
            // its last ')'.
            for (var j = i; j < signature.Length; j++)
            {
                if (signature[j] == c)
                    depth++;
                else if (signature[j] == close && --depth == 0)
                    return j + 1;
            }
            throw new InvalidDataException("unbalanced D-Bus signature " + signature);
        }

        return i + 1;
    }
}
