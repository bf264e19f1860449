using System.Globalization;

namespace TranscribeCppSharp.Cli;

/// <summary>The outcome of one doctor check.</summary>
internal enum DoctorStatus
{
    Ok,
    Warn,
    Fail,
}

/// <summary>What <c>--format</c> names: the transcript's form, or a role report's.</summary>
internal enum TranscriptFormat
{
    Text,
    Json,
    Html,
    Srt,
    Vtt,
    Ass,
}

/// <summary>The subtitle documents that SubtitleWriter writes.</summary>
public enum SubtitleFormat
{
    Srt,
    Vtt,
    Ass,
}

/// <summary>Text forms shared by the transcript and the role reports.</summary>
internal static class Fmt
{
    /// <summary>Milliseconds as hh:mm:ss.fff, hours uncapped; negative times show as zero.</summary>
    internal static string Ts(double ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Round(Math.Max(0, ms)));
        return string.Create(CultureInfo.InvariantCulture,
            $"{(long)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}.{t.Milliseconds:000}");
    }

    /// <summary>One terminal-safe line: TerminalText's output with its tabs and line feeds as spaces.</summary>
    internal static string Normalize(string text)
        => TerminalText.Safe(text).Replace('\t', ' ').Replace('\n', ' ');
}
