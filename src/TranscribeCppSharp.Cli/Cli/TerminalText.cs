using System.Text;

namespace TranscribeCppSharp.Cli;

/// <summary>
/// Text safe to put on a terminal. Tabs and line feeds are kept, every other control character
/// (an escape sequence's ESC among them) becomes a space, and bidirectional-override characters
/// are dropped.
/// </summary>
internal static class TerminalText
{
    internal static string Safe(string text)
    {
        var sb = new StringBuilder(text.Length);
        // This walks UTF-16 units; surrogate halves are neither controls nor bidi marks, so
        // characters outside the BMP pass through.
        foreach (var c in text)
        {
            // CR is a control character and becomes a space, so text cannot return to the start of
            // a line and overwrite it.
            if (c is '\t' or '\n')
                sb.Append(c);
            else if (char.IsControl(c))
                sb.Append(' '); // ESC-led controls, notably
            // Bidi controls have no business on a transcript; they are dropped.
            else if (!IsBidiControl(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The Arabic letter mark, LRM and RLM, the embeddings and overrides, and the isolates.
    /// </summary>
    private static bool IsBidiControl(char c) => c is
        '\u061C' or '\u200E' or '\u200F' or
        '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or
        '\u2066' or '\u2067' or '\u2068' or '\u2069';
}
