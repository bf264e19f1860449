/*
 * Turns a sequence of subtitle cues into SRT, WebVTT or ASS text on a caller-supplied TextWriter.
 * Write checks its arguments and hands off to one format-specific writer, which enumerates the
 * cues once and skips any cue whose cleaned text is empty. Cue text is collapsed to one line by
 * Normalize and escaped for the target format. Times go through Split into hour, minute, second
 * and millisecond parts. Every line goes out through WriteLine, and the class keeps no state
 * between calls.
 */
using System.Globalization;
using System.Text;
using TranscribeCppSharp.Cli;

namespace TranscribeCppSharp.SharedSource;

/// <summary>
/// Serializes timestamped transcript data as subtitle documents: SRT, WebVTT,
/// and ASS/SSA. The writer only writes to a TextWriter; callers decide where
/// the output ultimately goes.
/// </summary>
public static class SubtitleWriter
{
    /// <summary>
    /// Both null checks and the format switch come before any output, so a bad argument or an
    /// unknown format throws before anything is written to the writer.
    /// </summary>
    public static void Write(
        TextWriter writer,
        SubtitleFormat format,
        IEnumerable<SubtitleCue> cues,
        bool speakerLabels,
        string? title = null,
        IReadOnlyDictionary<int, string>? speakerNames = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(cues);

        switch (format)
        {
            case SubtitleFormat.Srt:
                WriteSrt(writer, cues, speakerLabels, speakerNames);
                break;
            case SubtitleFormat.Vtt:
                WriteVtt(writer, cues, speakerLabels, title, speakerNames);
                break;
            case SubtitleFormat.Ass:
                WriteAss(writer, cues, speakerLabels, title, speakerNames);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, "unknown subtitle format");
        }
    }

    /// <summary>Conventional file extension (no leading dot) for a format.</summary>
    public static string Extension(SubtitleFormat format)
    {
        return format switch
        {
            SubtitleFormat.Srt => "srt",
            SubtitleFormat.Vtt => "vtt",
            SubtitleFormat.Ass => "ass",
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown subtitle format"),
        };
    }

    /// <summary>Single-line, format-safe rendering of a cue's text.</summary>
    public static string CueText(string text, SubtitleFormat format)
    {
        // SingleLine turns CR and LF into spaces, and Normalize then collapses whitespace runs.
        // SRT text is returned unescaped, and an empty result tells the writers to drop the cue.
        var normalized = Normalize(SingleLine(text));
        return format switch
        {
            SubtitleFormat.Vtt => EscapeVtt(normalized),
            SubtitleFormat.Ass => EscapeAss(normalized),
            _ => normalized,
        };
    }

    private static void WriteSrt(
        TextWriter writer,
        IEnumerable<SubtitleCue> cues,
        bool speakerLabels,
        IReadOnlyDictionary<int, string>? speakerNames)
    {
        // The counter advances only for cues that are written, so SRT numbering stays contiguous
        // from 1 even when empty cues are skipped.
        var index = 0;
        foreach (var cue in cues)
        {
            var text = CueText(cue.Text, SubtitleFormat.Srt);
            if (text.Length == 0)
            {
                continue;
            }

            index++;
            WriteLine(writer, index.ToString(CultureInfo.InvariantCulture));
            WriteLine(writer, SrtTime(cue.StartMs) + " --> " + SrtTime(cue.EndMs));
            // The speaker name is inserted as given, because SRT has no escaping; a blank line
            // after each cue ends the block.
            WriteLine(writer, speakerLabels ? Prefix(cue.Speaker, text, speakerNames) : text);
            WriteLine(writer);
        }
    }

    private static void WriteVtt(
        TextWriter writer,
        IEnumerable<SubtitleCue> cues,
        bool speakerLabels,
        string? title,
        IReadOnlyDictionary<int, string>? speakerNames)
    {
        // The header comes first, then an optional NOTE line, then the blank line that must come
        // before the first cue.
        WriteLine(writer, "WEBVTT");
        if (!string.IsNullOrWhiteSpace(title))
        {
            // Line breaks are replaced so the title cannot spill onto a second line and break the
            // header block.
            WriteLine(writer, "NOTE " + SingleLine(title));
        }

        WriteLine(writer);
        foreach (var cue in cues)
        {
            var text = CueText(cue.Text, SubtitleFormat.Vtt);
            if (text.Length == 0)
            {
                continue;
            }

            WriteLine(writer, VttTime(cue.StartMs) + " --> " + VttTime(cue.EndMs));
            // The speaker name is escaped separately because the cue text was already escaped by
            // CueText; escaping the whole string again would turn "&amp;" into "&amp;amp;".
            WriteLine(writer, speakerLabels
                ? $"<v {EscapeVtt(Name(cue.Speaker, speakerNames))}>" + text + "</v>"
                : text);
            WriteLine(writer);
        }
    }

    private static void WriteAss(
        TextWriter writer,
        IEnumerable<SubtitleCue> cues,
        bool speakerLabels,
        string? title,
        IReadOnlyDictionary<int, string>? speakerNames)
    {
        WriteLine(writer, "[Script Info]");
        // With a null title a default is used; newlines become spaces so the value stays on one
        // header line.
        WriteLine(writer, "Title: " + SingleLine(title ?? "TranscribeCppSharp transcript"));
        WriteLine(writer, "ScriptType: v4.00+");
        WriteLine(writer, "WrapStyle: 0");
        WriteLine(writer, "ScaledBorderAndShadow: yes");
        WriteLine(writer, "PlayResX: 1920");
        WriteLine(writer, "PlayResY: 1080");
        WriteLine(writer);
        WriteLine(writer, "[V4+ Styles]");
        WriteLine(writer, "Format: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, "
            + "Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, "
            + "Alignment, MarginL, MarginR, MarginV, Encoding");
        // These values line up by position with the Format line above: an Arial 48 style,
        // 1920x1080 play resolution as declared earlier, and alignment 2.
        WriteLine(writer, "Style: Default,Arial,48,&H00FFFFFF,&H000000FF,&H00000000,&H00000000,0,0,0,0,"
            + "100,100,0,0,1,2,2,2,10,10,10,1");
        WriteLine(writer);
        WriteLine(writer, "[Events]");
        WriteLine(writer, "Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text");
        foreach (var cue in cues)
        {
            // Normalize alone is enough here, because it folds every whitespace character, line
            // breaks included, into single spaces.
            var text = Normalize(cue.Text);
            if (text.Length == 0)
            {
                continue;
            }

            var body = speakerLabels ? Prefix(cue.Speaker, text, speakerNames) : text;
            // Escaping after the prefix is added means braces in a speaker name are escaped too,
            // unlike SRT and VTT, where the name is added to text that has already been escaped.
            body = EscapeAss(body);
            // The Dialogue fields are layer 0, start, end, the Default style, an empty name, zero
            // margins, an empty effect and then the text.
            WriteLine(
                writer,
                "Dialogue: 0,"
                    + AssTime(cue.StartMs) + "," + AssTime(cue.EndMs)
                    + ",Default,,0,0,0,," + body);
        }
    }

    private static string Prefix(int speaker, string text, IReadOnlyDictionary<int, string>? names)
        => Name(speaker, names) + ": " + text;

    /// <summary>
    /// A name counts only if the dictionary has a non-blank entry, and it is trimmed; otherwise
    /// speaker 2 becomes "Speaker 2".
    /// </summary>
    private static string Name(int speaker, IReadOnlyDictionary<int, string>? names)
        => names is not null && names.TryGetValue(speaker, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : "Speaker " + speaker.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// CRLF is replaced first so a Windows line break becomes one space instead of two.
    /// </summary>
    private static string SingleLine(string text)
        => text.Replace("\r\n", " ", StringComparison.Ordinal)
               .Replace('\r', ' ')
               .Replace('\n', ' ');

    private static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pendingSpace = false;
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Whitespace only marks that a space is pending, and only after visible text, so
                // leading whitespace is dropped; "  a \t b  " becomes "a b".
                pendingSpace = builder.Length > 0;
                continue;
            }

            // The pending space is written only before the next visible character, so trailing
            // whitespace never reaches the output.
            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first; otherwise the ampersands added by "&amp;lt;" and "&amp;gt;"
    /// would be escaped again.
    /// </summary>
    private static string EscapeVtt(string text)
        => text.Replace("&", "&amp;", StringComparison.Ordinal)
               .Replace("<", "&lt;", StringComparison.Ordinal)
               .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Each brace gets a backslash in front of it.
    /// </summary>
    private static string EscapeAss(string text)
        => text.Replace("{", "\\{", StringComparison.Ordinal)
               .Replace("}", "\\}", StringComparison.Ordinal);

    /// <summary>HH:MM:SS,mmm — SRT separator is a comma.</summary>
    private static string SrtTime(double milliseconds)
    {
        var (hours, minutes, seconds, millis) = Split(milliseconds);
        return string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{minutes:00}:{seconds:00},{millis:000}");
    }

    /// <summary>HH:MM:SS.mmm — WebVTT uses a period for sub-second precision.</summary>
    private static string VttTime(double milliseconds)
    {
        var (hours, minutes, seconds, millis) = Split(milliseconds);
        return string.Create(CultureInfo.InvariantCulture, $"{hours:00}:{minutes:00}:{seconds:00}.{millis:000}");
    }

    /// <summary>H:MM:SS.cc — ASS uses unpadded hours, a centisecond dot, and two-digit minutes/seconds.</summary>
    private static string AssTime(double milliseconds)
    {
        var (hours, minutes, seconds, millis) = Split(milliseconds);
        // Centiseconds come from integer division, so 457 ms becomes 45, not 46.
        return string.Create(CultureInfo.InvariantCulture, $"{hours}:{minutes:00}:{seconds:00}.{millis / 10:00}");
    }

    private static (long Hours, long Minutes, long Seconds, long Millis) Split(double milliseconds)
    {
        // NaN and negative times are clamped to zero, and other values are rounded to whole
        // milliseconds with halves going up, so 3723456.7 ms becomes 3723457.
        var total = double.IsNaN(milliseconds) || milliseconds < 0
            ? 0
            : (long)Math.Round(milliseconds, MidpointRounding.AwayFromZero);
        // Hours are not taken modulo 24, so long recordings keep counting up; 3723457 ms splits
        // into 1 h, 2 min, 3 s and 457 ms.
        var hours = total / 3_600_000L;
        var minutes = total / 60_000L % 60L;
        var seconds = total / 1_000L % 60L;
        var millis = total % 1_000L;
        return (hours, minutes, seconds, millis);
    }

    private static void WriteLine(TextWriter writer, string line)
    {
        // A bare '\n' is written in place of WriteLine, so output uses LF endings whatever NewLine
        // the writer is set to.
        writer.Write(line);
        writer.Write('\n');
    }

    private static void WriteLine(TextWriter writer)
    {
        WriteLine(writer, string.Empty);
    }
}
