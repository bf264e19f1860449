/*
 * Runs the command with the diarize, langid and vad role models on the two-tone file and checks
 * both the text reports and the JSON. Body keeps only non-empty lines that don't start with '#',
 * so header and summary lines stay out of comparisons. Json appends --format json to the given
 * arguments, requires exit 0 and parses stdout.
 */
using System.Text.Json;

namespace TranscribeCppSharp.Tests;

public class RoleTests
{
    private static string[] Body(string report)
        => report.Split('\n').Where(l => l.Length > 0 && !l.StartsWith('#')).ToArray();

    private static JsonElement Json(params string[] args)
    {
        var (exit, text, _) = Cli.Run([Cli.TwoTonesWav(), .. args, "--format", "json"]);
        Assert.Equal(0, exit);
        return JsonDocument.Parse(text).RootElement;
    }

    [Fact]
    public void Diarize_model_reports_a_speaker_a_burst()
    {
        var (exit, text, _) = Cli.Run(Cli.TwoTonesWav(), "--model", Tones.Model("diarize"));
        Assert.Equal(0, exit);
        Assert.StartsWith("# TranscribeCppSharp diarization report\n", text);
        // Each burst, at 0.5-1.5 s and 2.0-3.0 s, is reported as a speaker of its own.
        Assert.Equal(["[00:00:00.500 -> 00:00:01.500] Speaker 0", "[00:00:02.000 -> 00:00:03.000] Speaker 1"], Body(text));

        var json = Json("--model", Tones.Model("diarize"));
        Assert.Equal("diarize", json.GetProperty("role").GetString());
        Assert.Equal([0, 1], json.GetProperty("segments").EnumerateArray().Select(s => s.GetProperty("speaker").GetInt32()));
        Assert.Equal(2.0, json.GetProperty("segments")[1].GetProperty("start").GetDouble());
    }

    [Fact]
    public void LangId_model_reports_candidates_and_the_allowed_mass()
    {
        var (exit, text, _) = Cli.Run(Cli.TwoTonesWav(), "--model", Tones.Model("langid"));
        Assert.Equal(0, exit);
        Assert.Equal(["fr", "es", "de", "en"], Body(text).Select(l => l[..2]));
        Assert.Contains("\n# allowed mass: 1.000\n", text);

        // Restricting to en,es keeps only those two, in the same relative order as the
        // unrestricted list, and their combined mass lies between 0.1 and 0.2.
        var json = Json("--model", Tones.Model("langid"), "--language", "en,es");
        Assert.Equal(["es", "en"], json.GetProperty("candidates").EnumerateArray().Select(c => c.GetProperty("code").GetString()));
        Assert.InRange(json.GetProperty("allowedMass").GetDouble(), 0.1, 0.2);
    }

    [Fact]
    public void Vad_model_reports_frames_and_speech_runs_merged_across_windows()
    {
        var (exit, text, _) = Cli.Run(Cli.TwoTonesWav(), "--model", Tones.Model("vad"));
        Assert.Equal(0, exit);
        Assert.Contains("\n# frames: 175\n", text);
        string[] runs = ["[00:00:00.500 -> 00:00:01.500] speech", "[00:00:02.000 -> 00:00:03.000] speech"];
        Assert.Equal(runs, Body(text));
        // A --window 1 run must give the same runs as one pass, so a run cut at a window edge is
        // joined again.
        Assert.Equal(runs, Body(Cli.Run(Cli.TwoTonesWav(), "--model", Tones.Model("vad"), "--window", "1").Out));

        var json = Json("--model", Tones.Model("vad"), "--window", "1");
        Assert.Equal(16000, json.GetProperty("sampleRate").GetInt32());
        // At 16000 samples per second, 8000-24000 and 32000-48000 are the bursts at 0.5-1.5 s and
        // 2.0-3.0 s.
        Assert.Equal([(8000L, 24000L), (32000L, 48000L)], json.GetProperty("segments").EnumerateArray()
            .Select(s => (s.GetProperty("startSample").GetInt64(), s.GetProperty("endSample").GetInt64())));
    }

    [Fact]
    public void A_role_model_refuses_transcript_formats_and_a_missing_file()
    {
        // A role model accepts only text or json, so srt is a usage error with exit 2, while a
        // missing audio file exits 1.
        var (exit, _, err) = Cli.Run(Cli.TwoTonesWav(), "--model", Tones.Model("vad"), "--format", "srt");
        Assert.Equal(2, exit);
        Assert.Contains("text or json only", err);
        Assert.Equal(1, Cli.Run(Path.Combine(Path.GetTempPath(), "missing.wav"), "--model", Tones.Model("diarize")).Exit);
    }
}
