/*
 * Renders the results of the diarize, language-ID and VAD roles, each as either one indented JSON
 * object or a plain-text report. The text form shares one layout: a Header block, one line per
 * segment or candidate, and a Footer. Every line goes through Line, which ends it with a bare
 * "\n". Times in the JSON are rounded numbers, while text lines format milliseconds through
 * Fmt.Ts.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TranscribeCppSharp.Cli;

/// <summary>
/// The text for the non-transcription roles, kept out of <see cref="RoleCommands"/> so the two
/// can be read separately. Each writer takes the exact segments the role returned, so the
/// rendering is provable without a model.
/// </summary>
internal static class RoleReportWriter
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Rounds to three decimals, that is to whole milliseconds: 12.34567 s becomes 12.346.
    /// </summary>
    private static double Seconds(TimeSpan t) => Math.Round(t.TotalSeconds, 3);

    internal static void WriteDiarize(
        TextWriter w,
        TranscriptFormat format,
        string audioPath,
        string modelLabel,
        TimeSpan duration,
        IReadOnlyList<SpeakerSegmentResult> segments,
        DateTime generated)
    {
        // The JSON branch returns early, so JSON output has no header or footer.
        if (format == TranscriptFormat.Json)
        {
            WriteJson(w, new
            {
                role = "diarize",
                source = audioPath,
                model = modelLabel,
                audioSeconds = Seconds(duration),
                segments = segments.Select(s => new
                {
                    start = Seconds(s.Start),
                    end = Seconds(s.End),
                    speaker = s.SpeakerId,
                }),
            });
            return;
        }

        Header(w, "diarization", audioPath, modelLabel, duration, generated);
        // Start and end are passed to Fmt.Ts as milliseconds.
        foreach (var s in segments)
            Line(w, $"[{Fmt.Ts(s.Start.TotalMilliseconds)} -> {Fmt.Ts(s.End.TotalMilliseconds)}] Speaker {s.SpeakerId}");
        Footer(w, generated);
    }

    internal static void WriteLangId(
        TextWriter w,
        TranscriptFormat format,
        string audioPath,
        string modelLabel,
        TimeSpan duration,
        LangIdSession.LangIdResult result,
        DateTime generated)
    {
        if (format == TranscriptFormat.Json)
        {
            WriteJson(w, new
            {
                role = "langid",
                source = audioPath,
                model = modelLabel,
                audioSeconds = Seconds(duration),
                allowedMass = result.AllowedMass,
                candidates = result.Candidates.Select(c => new
                {
                    code = c.Code,
                    name = c.Name,
                    probability = c.Probability,
                }),
            });
            return;
        }

        Header(w, "language identification", audioPath, modelLabel, duration, generated);
        // Candidates print in the order the result holds them; the probability takes three
        // decimals in the invariant culture, so the separator is always a dot.
        foreach (var c in result.Candidates)
            Line(w, $"{c.Code,-8} {c.Probability.ToString("0.000", CultureInfo.InvariantCulture)}  {c.Name}");
        Line(w);
        // The allowed mass is printed after a blank line, following the candidate list.
        Line(w, $"# allowed mass: {result.AllowedMass.ToString("0.000", CultureInfo.InvariantCulture)}");
        Footer(w, generated);
    }

    internal static void WriteVad(
        TextWriter w,
        TranscriptFormat format,
        string audioPath,
        string modelLabel,
        TimeSpan duration,
        IReadOnlyList<VadSession.VadSegmentResult> segments,
        int frameCount,
        int sampleRate,
        DateTime generated)
    {
        // Sample index to milliseconds, rounded to a tenth: 24000 samples at 16000 Hz give 1500.0.
        double Ms(long samples, int rate) => Math.Round(samples * 1000.0 / rate, 1);

        if (format == TranscriptFormat.Json)
        {
            WriteJson(w, new
            {
                role = "vad",
                source = audioPath,
                model = modelLabel,
                audioSeconds = Seconds(duration),
                sampleRate,
                frames = frameCount,
                segments = segments.Select(s => new
                {
                    startSample = s.StartSample,
                    endSample = s.EndSample,
                    start = Math.Round(s.StartSample * 1000.0 / sampleRate, 3),
                    end = Math.Round(s.EndSample * 1000.0 / sampleRate, 3),
                }),
            });
            return;
        }

        Header(w, "speech activity", audioPath, modelLabel, duration, generated);
        Line(w, $"# frames: {frameCount}");
        foreach (var s in segments)
            Line(w, $"[{Fmt.Ts(Ms(s.StartSample, sampleRate))} -> {Fmt.Ts(Ms(s.EndSample, sampleRate))}] speech");
        Footer(w, generated);
    }

    private static void Header(
        TextWriter w,
        string kind,
        string audioPath,
        string modelLabel,
        TimeSpan duration,
        DateTime generated)
    {
        Line(w, "# TranscribeCppSharp " + kind + " report");
        Line(w, "# source   : " + Fmt.Normalize(audioPath));
        Line(w, "# model    : " + Fmt.Normalize(modelLabel));
        // The "c" format gives hh:mm:ss with any fraction after it, so 83.5 seconds prints as
        // 00:01:23.5000000.
        Line(w, $"# audio    : {duration:c}");
        Line(w, $"# generated: {generated:yyyy-MM-dd HH:mm:ss}");
        Line(w);
    }

    private static void Footer(TextWriter w, DateTime generated)
    {
        Line(w);
        // Prints the same generated time the header showed, not the time of writing.
        Line(w, $"# done: {generated:yyyy-MM-dd HH:mm:ss}");
    }

    private static void WriteJson(TextWriter w, object document)
        => Line(w, JsonSerializer.Serialize(document, JsonOptions));

    private static void Line(TextWriter w, string line)
    {
        // Write "\n" ourselves, so the bytes do not depend on how the caller's TextWriter was built.
        w.Write(line);
        // Writing '\n' directly means the output uses LF even where the writer's NewLine is CRLF.
        w.Write('\n');
    }

    private static void Line(TextWriter w) => Line(w, string.Empty);
}
