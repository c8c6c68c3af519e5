using System;
using System.Collections.Generic;

namespace PellaDex.Forms.Drawing;

/// <summary>Word wrapping that fits text into a pixel width under a measuring function, breaking at spaces and letting over-long words break at the last fitting letter.</summary>
public static class TextWrap
{
    /// <summary>The wrapped lines: newlines are preserved, words joined greedily.</summary>
    public static IReadOnlyList<string> Lines(Func<string, int> measure, string text, int width)
    {
        var lines = new List<string>();
        // Dropping \r makes CRLF split like LF. Each paragraph, even an empty one, adds at least
        // one line.
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' '))
            {
                var joined = current.Length == 0 ? word : current + " " + word;
                // Repeated spaces yield empty words, which join as extra spaces.
                if (measure(joined) <= width || current.Length == 0 && measure(word) <= width)
                { current = joined; continue; }
                if (current.Length > 0) lines.Add(current);
                current = word;
                // The fitting prefix keeps at least one letter, so each pass shortens the word
                // even when one letter alone is too wide.
                while (current.Length > 1 && measure(current) > width)
                {
                    var split = current.Length - 1;
                    while (split > 1 && measure(current[..split]) > width) split--;
                    lines.Add(current[..split]);
                    current = current[split..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }
}
