using System.Globalization;
using System.Text.Json;
using TranscribeCppSharp.Audio;
using TranscribeCppSharp.Interop;
using TranscribeCppSharp.Models;
using TranscribeCppSharp.SharedSource;

namespace TranscribeCppSharp.Cli;

/// <summary>
/// The command line: transcribe audio (or run a non-ASR model's role on it), doctor, and
/// --remove-model.
/// </summary>
internal static class TranscribeCommand
{
    private const string Usage = """
        usage: TranscribeCppSharp.Cli <audio> --model <alias|path> [--format text|json|html|srt|vtt|ass] [--output <file>]
                   [--language <code>|auto] [--diarize auto|on|off] [--window <seconds>] [--vad-model <alias|path>]
               TranscribeCppSharp.Cli doctor [--json] [--verify-cache]
               TranscribeCppSharp.Cli --remove-model <alias>
        """;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    internal static string ToolVersion => "TranscribeCppSharp " + typeof(TranscribeCommand).Assembly.GetName().Version!.ToString(3);

    private sealed record Options(
        string? Audio,
        string? Model,
        TranscriptFormat Format,
        string? Output,
        string Language,
        string Diarize,
        int WindowSeconds,
        string? VadModel,
        string? RemoveModel);

    /// <summary>0 done, 1 a failed run (its message on stderr), 2 a usage error.</summary>
    internal static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        try
        {
            // doctor is recognised only as the first argument, and it takes only --json and
            // --verify-cache.
            if (args.Length > 0 && args[0] == "doctor")
            {
                var flags = args[1..];
                var unknown = flags.FirstOrDefault(a => a is not ("--json" or "--verify-cache"));
                return unknown is null
                    ? Doctor.Run(stdout, stderr, flags.Contains("--json"), flags.Contains("--verify-cache"))
                    : UsageError(stderr, $"doctor does not take {unknown}");
            }

            var error = Parse(args, out var options);
            if (error is not null)
                return UsageError(stderr, error);
            // --remove-model wins even when an audio file and --model are also given.
            return options.RemoveModel is { } alias
                ? RemoveModel(alias, stdout, stderr)
                : Transcribe(options, stdout, stderr);
        }
        catch (Exception e)
        {
            // Any failure during a run becomes exit 1 with its message only. Usage errors have
            // already returned 2 by this point.
            stderr.WriteLine("error: " + e.Message);
            return 1;
        }
    }

    private static int UsageError(TextWriter stderr, string error)
    {
        stderr.WriteLine("error: " + error);
        stderr.WriteLine(Usage);
        return 2;
    }

    /// <summary>Null when the arguments are whole, else what is wrong with them.</summary>
    private static string? Parse(string[] args, out Options options)
    {
        // The defaults are text output, language auto, diarize auto and 30-second windows.
        options = new Options(null, null, TranscriptFormat.Text, null, "auto", "auto", 30, null, null);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Any argument not starting with -- is the audio path, wherever it stands.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                if (options.Audio is not null)
                    return $"one audio file only, not also {arg}";
                options = options with { Audio = arg };
                continue;
            }
            if (arg is not ("--model" or "--format" or "--output" or "--language" or "--diarize" or "--window" or "--vad-model" or "--remove-model"))
                return $"unknown option {arg}";
            // An option given as the last argument has no value.
            if (i + 1 >= args.Length)
                return $"{arg} needs a value";

            // The next argument is taken as the value even when it starts with --.
            var value = args[++i];
            switch (arg)
            {
                case "--model": options = options with { Model = value }; break;
                case "--output": options = options with { Output = value }; break;
                case "--language": options = options with { Language = value }; break;
                case "--vad-model": options = options with { VadModel = value }; break;
                case "--remove-model": options = options with { RemoveModel = value }; break;
                case "--format":
                    // Format names match the enum names case-insensitively, so "SRT" and "srt"
                    // both work.
                    var format = Enum.GetValues<TranscriptFormat>().Where(f => f.ToString().Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (!format.Any())
                        return $"unknown format {value}";
                    options = options with { Format = format.First() };
                    break;
                case "--diarize":
                    if (value is not ("auto" or "on" or "off"))
                        return "--diarize takes auto, on or off";
                    options = options with { Diarize = value };
                    break;
                // Only --window reaches here, since every other option has its own case.
                default:
                    // NumberStyles.None rejects a sign and whitespace, so "-1" and "+5" are usage
                    // errors, while 0 is accepted.
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds))
                        return "--window takes whole seconds, 0 or more";
                    options = options with { WindowSeconds = seconds };
                    break;
            }
        }
        // With --remove-model, neither the audio file nor --model is needed.
        return options.RemoveModel is null && (options.Audio is null || options.Model is null)
            ? "an audio file and --model are required"
            : null;
    }

    private static int RemoveModel(string alias, TextWriter stdout, TextWriter stderr)
    {
        var d = ModelStore.Find(alias);
        if (d is null || !ModelStore.IsCached(d))
        {
            stderr.WriteLine(d is null ? $"error: {alias} is not in the model catalog" : $"error: {alias} is not cached");
            return 1;
        }
        ModelStore.Remove(d);
        stdout.WriteLine($"removed {alias} ({ModelStore.CachedPath(d)})");
        return 0;
    }

    /// <summary>
    /// An existing file is used as it is; a catalog alias comes from the cache, fetched first when
    /// it is not there yet. The label is the alias, or the file's name.
    /// </summary>
    internal static (string Path, string Label) ResolveModel(string model, TextWriter stderr)
    {
        // An existing file wins over a catalog alias of the same name, and a relative path is
        // resolved against the current directory.
        if (File.Exists(model))
            return (model, Path.GetFileName(model));
        var d = ModelStore.Find(model) ?? throw new FileNotFoundException(
            $"{model} is neither a model file nor a catalog alias ({string.Join(", ", ModelStore.Catalog.Select(c => c.Alias))})");
        return (ModelStore.IsCached(d) ? ModelStore.CachedPath(d) : ModelStore.Fetch(d, stderr), d.Alias);
    }

    private static int Transcribe(Options o, TextWriter stdout, TextWriter stderr)
    {
        var audio = o.Audio!;
        // The audio is opened before the model is resolved, so a missing audio file fails before
        // any fetch.
        var source = PcmSource.Open(audio);
        var (modelPath, label) = ResolveModel(o.Model!, stderr);
        Backends.InitDefault();
        using var model = Model.Load(modelPath);
        var document = new StringWriter();

        if ((model.Roles & Role.RoleAsr) == 0)
        {
            // This returns 2 even though the model has already been loaded.
            if (o.Format is not (TranscriptFormat.Text or TranscriptFormat.Json))
                return UsageError(stderr, $"{label} has no ASR role, and its report is text or json only");
            RoleCommands.Run(model, source, audio, label, o.Format, o.Language, o.WindowSeconds, document);
        }
        else
        {
            var lines = TranscribeLines(model, source, o, stderr);
            WriteTranscript(document, o, source, label, lines);
        }

        // The whole document is built before anything is written, so a failed run writes no
        // partial output.
        if (o.Output is null)
            stdout.Write(document.ToString());
        else
            File.WriteAllText(o.Output, document.ToString());
        return 0;
    }

    /// <summary>
    /// Runs each planned window through the session and shifts its segments by the window's
    /// offset. Windows overlap, so a segment that starts before the last kept line ends may be that
    /// speech heard again: it is dropped when it ends no later than that line, replaces the line
    /// when it covers it whole, and is otherwise kept after it, as the part of the speech that ran
    /// past the window's end. No speech is lost, and the lines stay in time order.
    /// </summary>
    private static List<TranscriptLine> TranscribeLines(Model model, PcmSource source, Options o, TextWriter stderr)
    {
        using var session = model.CreateSession();
        using var runParams = new RunParamsBuilder()
            .SetLanguage(o.Language)
            .SetDiarize(o.Diarize switch
            {
                "on" => DiarizeMode.DiarizeModeOn,
                "off" => DiarizeMode.DiarizeModeOff,
                _ => DiarizeMode.DiarizeModeDefault,
            });

        var lines = new List<TranscriptLine>();
        foreach (var window in PlanWindows(source, o, stderr))
        {
            // For example, an offset of 16000 samples is 1000 ms.
            var offsetMs = window.OffsetSamples * 1000.0 / PcmSource.SampleRate;
            var result = session.Run(source.ReadWindow(window.OffsetSamples, window.LengthSamples), runParams);
            foreach (var segment in result.Segments)
            {
                var line = new TranscriptLine(
                    offsetMs + segment.Start.TotalMilliseconds, offsetMs + segment.End.TotalMilliseconds, segment.SpeakerId, segment.Text);
                // Suppose the last line covers 1000–2500 ms. Then 1200–2400 is dropped, 900–3000
                // replaces it, and 2000–3200 is added after it.
                if (lines.Count == 0 || line.StartMs >= lines[^1].EndMs)
                    lines.Add(line);
                else if (line.EndMs <= lines[^1].EndMs)
                    continue; // heard again inside the overlap
                else if (line.StartMs <= lines[^1].StartMs)
                    lines[^1] = line; // the same speech, heard whole where the last window cut it
                else
                    lines.Add(line); // the speech ran on past the last window's end
            }
        }
        return lines;
    }

    /// <summary>
    /// Fixed windows from WindowPlanner (one pass for a window of 0), or, with a VAD model,
    /// windows that SpeechWindows plans around the speech that VadWindowing finds.
    /// </summary>
    private static IReadOnlyList<AudioWindow> PlanWindows(PcmSource source, Options o, TextWriter stderr)
    {
        // A source longer than int.MaxValue samples is planned only up to that count.
        var total = (int)Math.Min(source.LengthSamples, int.MaxValue);
        if (o.VadModel is null)
        {
            // TryPlan fails for a window of 0, which then gives one window over the whole source.
            return WindowPlanner.TryPlan(total, o.WindowSeconds * 1000, out var plan, out _)
                ? plan
                : [new AudioWindow(0, total)];
        }

        using var vadModel = Model.Load(ResolveModel(o.VadModel, stderr).Path);
        using var vad = vadModel.CreateVadSession();
        var speech = VadWindowing.Run(vad, source, o.WindowSeconds).Segments
            .Select(s => new SpeechInterval(s.StartSample, s.EndSample))
            .ToList();
        // With a VAD model, a window of 0 means no limit on window length.
        return SpeechWindows.Plan(speech, total, o.WindowSeconds > 0 ? o.WindowSeconds * 1000 : int.MaxValue);
    }

    private static void WriteTranscript(TextWriter w, Options o, PcmSource source, string label, List<TranscriptLine> lines)
    {
        var audio = o.Audio!;
        // Speaker labels are shown only for --diarize on, not for auto.
        var speakers = o.Diarize == "on";
        switch (o.Format)
        {
            case TranscriptFormat.Text:
                foreach (var l in lines)
                {
                    var speaker = speakers ? $"Speaker {l.Speaker}: " : string.Empty;
                    w.Write(TerminalText.Safe($"[{Fmt.Ts(l.StartMs)} -> {Fmt.Ts(l.EndMs)}] {speaker}{l.Text}") + "\n");
                }
                break;
            case TranscriptFormat.Json:
                w.Write(JsonSerializer.Serialize(new
                {
                    role = "asr",
                    source = audio,
                    model = label,
                    audioSeconds = Math.Round(source.Duration.TotalSeconds, 3),
                    language = o.Language,
                    diarize = o.Diarize,
                    segments = lines.Select(l => new
                    {
                        start = Math.Round(l.StartMs / 1000, 3),
                        end = Math.Round(l.EndMs / 1000, 3),
                        speaker = l.Speaker,
                        text = l.Text,
                    }),
                }, JsonOptions) + "\n");
                break;
            case TranscriptFormat.Html:
                HtmlTranscriptWriter.Write(
                    w,
                    new HtmlTranscriptInfo(audio, source.Duration, label, o.Language, o.Diarize, o.WindowSeconds, DateTime.Now),
                    lines.Select(l => new HtmlTranscriptSegment(l.StartMs, l.EndMs, l.Speaker, l.Text)).ToList());
                break;
            default:
                SubtitleWriter.Write(
                    w,
                    o.Format switch { TranscriptFormat.Srt => SubtitleFormat.Srt, TranscriptFormat.Vtt => SubtitleFormat.Vtt, _ => SubtitleFormat.Ass },
                    lines.Select(l => new SubtitleCue(l.StartMs, l.EndMs, l.Speaker, l.Text)),
                    speakers,
                    Path.GetFileName(audio));
                break;
        }
    }
}
