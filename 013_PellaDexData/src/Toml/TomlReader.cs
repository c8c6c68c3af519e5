/*
 * Parses a line-based subset of TOML into nested dictionaries and then offers typed lookups over
 * the result. Parse keeps a current table: each [table] or [[array]] header moves it, resolving
 * the dotted path from the root through Walk, and each key = value line writes into it. ParseValue
 * hands quoted text to ParseString and recurses into brackets, so the tree holds only
 * dictionaries, lists, strings, bools, longs and doubles.
 */
using System.Text;

namespace PellaDex.Data.Toml;

/// <summary>
/// Reads TOML into a generic tree: tables and <c>[[arrays]]</c> become
/// dictionaries and object lists, while ints, floats, strings, booleans and arrays
/// become .NET values. Comments are ignored.
/// </summary>
public static class TomlReader
{
	/// <param name="text">The document.</param>
	public static Dictionary<string, object> Parse(string text)
	{
		var root = new Dictionary<string, object>();
		var current = root;
		int lineNo = 0;
		// A Windows '\r' stays on each piece, but the Trim below removes it.
		string[] raw = text.Split('\n');
		for (int idx = 0; idx < raw.Length; ++idx)
		{
			lineNo = idx + 1;
			string line = StripComment(raw[idx]).Trim();
			// A value whose brackets stay open absorbs the following lines, so "a = [1," then "2]"
			// becomes "a = [1, 2]". lineNo is not advanced, so errors in a joined value report its
			// first line.
			if (line.Contains('=', StringComparison.Ordinal) && !line.StartsWith('['))
				while (Depth(line[(line.IndexOf('=') + 1)..]) > 0 && idx + 1 < raw.Length)
					line += " " + (StripComment(raw[++idx]).Trim());
			if (line.Length == 0)
				continue;

			if (line.StartsWith("[[", StringComparison.Ordinal))
			{
				string[] path = line[2..line.IndexOf("]]", StringComparison.Ordinal)].Trim()
					.Split('.');
				var parent = Walk(root, path[..^1], lineNo);
				// The first [[name]] creates the list, and each later one appends a new table that
				// receives the following keys.
				if (!parent.TryGetValue(path[^1], out object? arr))
					parent[path[^1]] = arr = new List<object>();
				var table = new Dictionary<string, object>();
				((List<object>)arr).Add(table);
				current = table;
			}
			else if (line.StartsWith('['))
			{
				// Revisiting a [table] returns the same dictionary, so its keys merge with the
				// earlier ones.
				current = Walk(root, line[1..line.IndexOf(']')].Trim().Split('.'), lineNo);
			}
			else
			{
				int eq = line.IndexOf('=');
				if (eq < 0)
					throw Error(lineNo);
				string key = line[..eq].Trim();
				int pos = 0;
				string value = line[(eq + 1)..].Trim();
				// A repeated key overwrites the earlier value without error.
				current[key] = ParseValue(value, ref pos, lineNo);
			}
		}

		return root;
	}

	// How many more brackets a value opens than it closes.
	private static int Depth(string value)
	{
		int depth = 0;
		bool quoted = false;
		// Inside quotes a backslash skips the next character, so \" does not end the string and
		// brackets in strings are not counted.
		for (int i = 0; i < value.Length; ++i)
		{
			if (quoted && value[i] == '\\')
				++i;
			else if (value[i] == '"')
			{
				quoted = !quoted;
				continue;
			}
			if (!quoted && value[i] == '[')
				++depth;
			else if (!quoted && value[i] == ']')
				--depth;
		}

		return depth;
	}

	/// <summary>The int stored under <paramref name="key"/>.</summary>
	/// <exception cref="FormatException">The key is missing or not an int.</exception>
	public static int Int(Dictionary<string, object> table, string key) =>
		table.TryGetValue(key, out object? v) && v is long value
			? checked((int)value) : throw new FormatException($"TOML value '{key}' is missing or has the wrong type");

	/// <summary>The string stored under <paramref name="key"/>.</summary>
	/// <exception cref="FormatException">The key is missing or not a string.</exception>
	public static string String(Dictionary<string, object> table, string key) =>
		table.TryGetValue(key, out object? v) && v is string value
			? value : throw new FormatException($"TOML value '{key}' is missing or has the wrong type");

	/// <summary>The <c>[[array]]</c> of tables stored under <paramref name="key"/>.</summary>
	public static IEnumerable<Dictionary<string, object>> Tables(Dictionary<string, object> table, string key) =>
		table.TryGetValue(key, out object? v) && v is List<object> list
			? list.Cast<Dictionary<string, object>>() : Array.Empty<Dictionary<string, object>>();

	private static Dictionary<string, object> Walk(Dictionary<string, object> root,
		string[] path, int line)
	{
		var table = root;
		foreach (string key in path)
		{
			if (!table.TryGetValue(key, out object? next))
				table[key] = next = new Dictionary<string, object>();
			// A segment holding an array of tables descends into its last table, so [a.b] after
			// [[a]] means the newest a entry. A scalar or an empty list here is an error.
			table = next switch
			{
				Dictionary<string, object> t => t,
				List<object> l when l.Count > 0 && l[^1] is Dictionary<string, object> t => t,
				_ => throw Error(line),
			};
		}

		return table;
	}

	private static object ParseValue(string s, ref int pos, int line)
	{
		SkipSpace(s, ref pos);
		if (pos >= s.Length)
			throw Error(line);
		if (s[pos] == '"')
			return ParseString(s, ref pos, line);
		if (s[pos] == '[')
		{
			++pos;
			var array = new List<object>();
			while (true)
			{
				SkipSpace(s, ref pos);
				// In an unterminated array pos reaches the end, and the recursive ParseValue then
				// throws.
				if (pos < s.Length && s[pos] == ']')
				{
					++pos;
					break;
				}

				object item = ParseValue(s, ref pos, line);
				array.Add(item);
				SkipSpace(s, ref pos);
				// Commas between items are optional, and a trailing comma before ']' is accepted.
				if (pos < s.Length && s[pos] == ',')
					++pos;
			}

			return array;
		}

		int start = pos;
		// Bare tokens end at a comma, a ']' or whitespace. "42" becomes a long, "4.5" or "1e3"
		// becomes a double, and anything else is an error.
		while (pos < s.Length && s[pos] != ',' && s[pos] != ']' && !char.IsWhiteSpace(s[pos]))
			++pos;
		string token = s[start..pos];
		return token switch
		{
			"true" => true,
			"false" => false,
			_ when long.TryParse(token, System.Globalization.NumberStyles.AllowLeadingSign,
				System.Globalization.CultureInfo.InvariantCulture, out long i) => i,
			_ when double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
				out double d) => d,
			_ => throw Error(line),
		};
	}

	private static string ParseString(string s, ref int pos, int line)
	{
		++pos;
		var sb = new StringBuilder();
		while (pos < s.Length && s[pos] != '"')
		{
			// A backslash that is the last character is appended as is, and the loop then ends
			// without a closing quote, which throws below.
			if (s[pos] == '\\' && pos + 1 < s.Length)
			{
				sb.Append(s[++pos] switch
				{
					'n' => '\n', 't' => '\t', '"' => '"', '\\' => '\\',
					_ => throw Error(line),
				});
			}
			else
			{
				sb.Append(s[pos]);
			}
			++pos;
		}

		if (pos >= s.Length)
			throw Error(line);
		++pos;
		return sb.ToString();
	}

	private static string StripComment(string line)
	{
		bool quoted = false;
		for (int i = 0; i < line.Length; ++i)
		{
			// A '#' inside quotes is kept, and an escaped character inside quotes, such as \" or
			// \\, is skipped.
			if (quoted && line[i] == '\\')
				++i;
			else if (line[i] == '"')
				quoted = !quoted;
			else if (line[i] == '#' && !quoted)
				return line[..i];
		}

		return line;
	}

	private static void SkipSpace(string s, ref int pos)
	{
		while (pos < s.Length && char.IsWhiteSpace(s[pos]))
			++pos;
	}

	private static FormatException Error(int line) => new($"Cannot read TOML line {line}");
}
