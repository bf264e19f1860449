using System.Globalization;
using System.Net;
using System.Text;

namespace TranscribeCppSharp.SharedSource;

/// <summary>
/// One finished segment of a transcript: where it sits in the source audio, who
/// is speaking, and what was said.
/// </summary>
public readonly record struct HtmlTranscriptSegment(
    double StartMs,
    double EndMs,
    int Speaker,
    string Text);

/// <summary>
/// Descriptive metadata echoed into the head of a transcript document: the source
/// it came from and the exact run that produced it.
/// </summary>
public readonly record struct HtmlTranscriptInfo(
    string SourcePath,
    TimeSpan? Duration,
    string ModelLabel,
    string Language,
    string Diarize,
    int WindowSeconds,
    DateTime Generated);

/// <summary>
/// Writes a self-contained HTML transcript: a metadata head, then one numbered table row per
/// segment.
/// </summary>
public static class HtmlTranscriptWriter
{
    /// <summary>Default interval between repeated [hh:mm:ss] start stamps, in milliseconds.</summary>
    public const int TimestampIntervalMs = 60_000;

    /// <summary>Cap on the number of dots a pause marker may carry.</summary>
    public const int MaxPauseDots = 10;

    /// <param name="writer">The writer receiving the finished document.</param>
    /// <param name="info">Descriptive metadata shown in the head.</param>
    /// <param name="segments">The transcript segments in time order.</param>
    /// <param name="timestampIntervalMs">
    /// Start stamps repeat every this many milliseconds within the same speaker's run.
    /// </param>
    /// <param name="pauseThresholdMs">
    /// Gap, in whole milliseconds, at which a "[...]" pause marker is emitted; a value of
    /// zero or less switches pause markers off.
    /// </param>
    /// <param name="speakerNames">
    /// Optional display names per speaker index.
    /// </param>
    public static void Write(
        TextWriter writer,
        HtmlTranscriptInfo info,
        IReadOnlyList<HtmlTranscriptSegment> segments,
        int timestampIntervalMs = TimestampIntervalMs,
        int pauseThresholdMs = 0,
        IReadOnlyDictionary<int, string?>? speakerNames = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(segments);

        var fileName = Path.GetFileName(info.SourcePath);
        // GetFileName yields an empty name for a path ending in a separator, so the full path is
        // shown instead.
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = info.SourcePath;
        }

        WriteLine(writer, "<!DOCTYPE html>");
        // The lang attribute is emitted only when the language value is shaped like a tag.
        WriteLine(writer, "<html" + LangAttribute(info.Language) + ">");
        WriteLine(writer, "<head>");
        WriteLine(writer, "<meta charset=\"utf-8\">");
        WriteLine(writer, "<meta name=\"generator\" content=\"TranscribeCppSharp\">");
        WriteLine(writer, "<title>" + Encode(fileName) + " — transcript</title>");
        WriteLine(writer, "<style>");
        WriteLine(writer, "body { font-family: Georgia, \"Times New Roman\", serif; font-size: 11pt; color: #1b1b1b; margin: 2em; }");
        WriteLine(writer, "h1 { font-size: 15pt; margin: 0 0 0.25em 0; }");
        WriteLine(writer, "p.meta { font-family: Arial, Helvetica, sans-serif; font-size: 9pt; color: #555; margin: 0 0 1.5em 0; line-height: 1.5; }");
        WriteLine(writer, "table.transcript { border-collapse: collapse; width: 100%; }");
        WriteLine(writer, "table.transcript td { vertical-align: top; padding: 0.15em 0.5em 0.6em 0; }");
        WriteLine(writer, "td.ln { width: 3.5em; text-align: right; color: #888; font-family: Arial, Helvetica, sans-serif; font-size: 8.5pt; }");
        WriteLine(writer, "td.text { text-align: justify; line-height: 1.45; }");
        WriteLine(writer, "span.ts { color: #555; font-size: 9pt; white-space: nowrap; }");
        WriteLine(writer, "span.speaker { font-weight: bold; }");
        WriteLine(writer, "span.pause { color: #888; }");
        WriteLine(writer, "tr { page-break-inside: avoid; }");
        WriteLine(writer, "</style>");
        WriteLine(writer, "</head>");
        WriteLine(writer, "<body>");

        WriteLine(writer, "<h1>" + Encode(fileName) + "</h1>");
        WriteLine(writer, "<p class=\"meta\">");
        WriteLine(writer, "source: " + Encode(info.SourcePath) + "<br>");
        WriteLine(writer,
            $"audio: {FormatDuration(info.Duration)} · model {Encode(info.ModelLabel)} · " +
            $"language {Encode(info.Language)} · diarize {Encode(info.Diarize)} · " +
            $"window {info.WindowSeconds}s · segments {segments.Count}<br>");
        WriteLine(writer,
            "generated: " + FormatGenerated(info.Generated));
        WriteLine(writer, "</p>");

        if (segments.Count == 0)
        {
            WriteLine(writer, "<p class=\"empty\">No transcript segments were produced.</p>");
        }
        else
        {
            WriteLine(writer, "<table class=\"transcript\">");

            // The running timestamp reference and the previous row's speaker.
            var lastTimestampMs = double.NegativeInfinity;
            // This sentinel is never compared on the first row, because i == 0 already forces a
            // paragraph start.
            var previousSpeaker = int.MinValue;

            for (var i = 0; i < segments.Count; i++)
            {
                var segment = segments[i];

                // A pause row always precedes its own segment row.
                if (pauseThresholdMs > 0 && i > 0)
                {
                    // The gap runs from the previous segment's end. Overlapping segments give a
                    // negative gap and never produce a pause.
                    var gapMs = segment.StartMs - segments[i - 1].EndMs;
                    if (gapMs >= pauseThresholdMs)
                    {
                        WriteLine(writer, PauseRow(gapMs));
                    }
                }

                // A stamp appears at the first row, on a speaker change, or once the interval has
                // elapsed since the last stamp. With the interval at 60000, a row at 61000 after a
                // stamp at 0 gets a new stamp. An interval of 0 or less stamps only speaker
                // changes.
                var isParagraphStart = i == 0
                    || segment.Speaker != previousSpeaker
                    || (timestampIntervalMs > 0
                        && segment.StartMs - lastTimestampMs >= timestampIntervalMs);

                if (isParagraphStart)
                {
                    // The reference moves only when a stamp is printed, so the interval counts
                    // from the last stamp, not the last segment.
                    lastTimestampMs = segment.StartMs;
                }

                previousSpeaker = segment.Speaker;

                // A normal text cell reads "[hh:mm:ss] Speaker N: text".
                var content = new StringBuilder();
                if (isParagraphStart)
                {
                    content.Append("<span class=\"ts\">[")
                        .Append(FormatClock(segment.StartMs))
                        .Append("]</span> ");
                }

                content.Append("<span class=\"speaker\">")
                    .Append(Encode(SpeakerLabel(segment.Speaker, speakerNames)))
                    .Append(":</span> ");
                content.Append(Encode(segment.Text));

                // Row numbers count segments only, and pause rows carry none.
                WriteLine(writer,
                    $"<tr><td class=\"ln\">{i + 1}</td><td class=\"text\">{content}</td></tr>");
            }

            WriteLine(writer, "</table>");
        }

        WriteLine(writer, "</body>");
        WriteLine(writer, "</html>");
    }

    private static string PauseRow(double gapMs)
    {
        // There is one dot per whole second of gap, clamped to 1..MaxPauseDots. So 2500 ms gives
        // two dots, 800 ms gives one, and 45000 ms gives ten.
        var dots = Math.Clamp((int)Math.Floor(gapMs / 1000.0), 1, MaxPauseDots);
        return "<tr class=\"pause\"><td class=\"ln\"></td><td class=\"text\"><span class=\"pause\">[" +
            new string('.', dots) + "]</span></td></tr>";
    }

    private static string SpeakerLabel(int speaker, IReadOnlyDictionary<int, string?>? names)
    {
        // Missing, null or whitespace-only names fall back to "Speaker N".
        if (names != null && names.TryGetValue(speaker, out var name)
            && !string.IsNullOrWhiteSpace(name))
        {
            return name.Trim();
        }

        return $"Speaker {speaker}";
    }

    private static string LangAttribute(string language)
    {
        return IsLanguageTag(language) ? " lang=\"" + Encode(language) + "\"" : string.Empty;
    }

    private static bool IsLanguageTag(string language)
    {
        if (string.IsNullOrEmpty(language))
        {
            return false;
        }

        // whisper.cpp's unset language is spelled "auto", which is no BCP-47 tag.
        if (string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The value must start and end with a letter: "en-US" passes, while "en-" and "en_US"
        // fail.
        if (!char.IsAsciiLetter(language[0]) || !char.IsAsciiLetter(language[^1]))
        {
            return false;
        }

        foreach (var ch in language)
        {
            if (!char.IsAsciiLetterOrDigit(ch) && ch != '-')
            {
                return false;
            }
        }

        return true;
    }

    private static string FormatClock(double totalMs)
    {
        // Negative starts show as 00:00:00. Hours come from TotalHours and are not capped at 24,
        // so 90 minutes reads 01:30:00.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, totalMs));
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    private static string FormatDuration(TimeSpan? duration)
    {
        if (duration is not { } d)
        {
            return "unknown";
        }

        // Under an hour only minutes and seconds are shown: 125 s reads 02:05, and 3725 s reads
        // 1:02:05.
        return d.TotalHours >= 1
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)d.TotalHours}:{d.Minutes:00}:{d.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{d.Minutes:00}:{d.Seconds:00}");
    }

    private static string FormatGenerated(DateTime generated)
    {
        return generated.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    private static string Encode(string value)
    {
        // A null input encodes to null, which becomes an empty string here.
        return WebUtility.HtmlEncode(value) ?? string.Empty;
    }

    private static void WriteLine(TextWriter writer, string line)
    {
        // A bare '\n' keeps line endings identical whatever the writer's NewLine or the platform.
        writer.Write(line);
        writer.Write('\n');
    }
}
