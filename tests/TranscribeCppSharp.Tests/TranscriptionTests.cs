/*
 * Checks ASR transcription through the command: timed lines, every output format, windowing,
 * speaker labels and audio decoding. The two-tone file has bursts at 0.5-1.5 s and 2.0-3.0 s, so
 * its plain output is TwoLines, which several tests use as the expected transcript. Audio files go
 * to the shared temp folder under fixed names and are rewritten by each test that needs them.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TranscribeCppSharp.Tests;

public class TranscriptionTests
{
    private const string TwoLines = "[00:00:00.500 -> 00:00:01.500] tone 440 Hz\n[00:00:02.000 -> 00:00:03.000] tone 880 Hz\n";

    private static readonly string Asr = Tones.Model("asr");

    [Fact]
    public void Transcribes_each_burst_to_a_timed_line()
    {
        var (exit, text, err) = Cli.Run(Cli.TwoTonesWav(), "--model", Asr);
        Assert.Equal(0, exit);
        Assert.Equal("", err);
        Assert.Equal(TwoLines, text);
    }

    [Fact]
    public void Each_format_writes_a_whole_document_with_both_segments()
    {
        var wav = Cli.TwoTonesWav();
        var output = Path.Combine(Path.GetTempPath(), "transcript.json");
        var (exit, stdout, _) = Cli.Run(wav, "--model", Asr, "--format", "json", "--output", output);
        // With --output the document goes to the file and stdout stays empty.
        Assert.Equal((0, ""), (exit, stdout));
        var json = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        Assert.Equal("stub-asr.model", json.GetProperty("model").GetString());
        Assert.Equal(["tone 440 Hz", "tone 880 Hz"], json.GetProperty("segments").EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        Assert.Equal(2.0, json.GetProperty("segments")[1].GetProperty("start").GetDouble());

        var html = Cli.Run(wav, "--model", Asr, "--format", "html", "--language", "en").Out;
        Assert.StartsWith("<!DOCTYPE html>\n<html lang=\"en\">\n", html);
        // Options that aren't given show their defaults in the HTML header, diarize auto and
        // window 30s.
        Assert.Contains("model stub-asr.model · language en · diarize auto · window 30s · segments 2<br>", html);
        Assert.Contains("<td class=\"ln\">2</td><td class=\"text\"><span class=\"speaker\">Speaker 0:</span> tone 880 Hz</td>", html);
        Assert.EndsWith("</html>\n", html);

        // SRT numbers cues from 1 and puts a comma before the milliseconds. VTT uses a dot and
        // names the source file in a NOTE, and ASS writes centiseconds such as 0:00:00.50.
        Assert.Equal(
            "1\n00:00:00,500 --> 00:00:01,500\ntone 440 Hz\n\n2\n00:00:02,000 --> 00:00:03,000\ntone 880 Hz\n\n",
            Cli.Run(wav, "--model", Asr, "--format", "srt").Out);
        Assert.StartsWith("WEBVTT\nNOTE two-tones.wav\n\n00:00:00.500 --> 00:00:01.500\ntone 440 Hz\n\n", Cli.Run(wav, "--model", Asr, "--format", "vtt").Out);
        var ass = Cli.Run(wav, "--model", Asr, "--format", "ass").Out;
        Assert.StartsWith("[Script Info]\nTitle: two-tones.wav\n", ass);
        Assert.EndsWith("Dialogue: 0,0:00:00.50,0:00:01.50,Default,,0,0,0,,tone 440 Hz\nDialogue: 0,0:00:02.00,0:00:03.00,Default,,0,0,0,,tone 880 Hz\n", ass);
    }

    [Theory]
    [InlineData("--window", "1")]
    [InlineData("--window", "2")]
    [InlineData("--vad-model", "vad")]
    [InlineData("--vad-model", "vad", "--window", "2")]
    public void Windows_shift_segment_times_and_keep_them_in_order(params string[] windowing)
    {
        // Four bursts at 300, 500, 700 and 900 Hz. The --window 0 run is the reference that every
        // windowing case must match exactly.
        var wav = Tones.Wav(Path.Combine(Path.GetTempPath(), "four-tones.wav"), 1, 300, 500, 700, 900);
        // InlineData holds the word vad, which is swapped here for the path of the VAD model.
        var args = windowing.Select(a => a == "vad" ? Tones.Model("vad") : a).ToArray();
        var onePass = Cli.Run(wav, "--model", Asr, "--window", "0").Out;
        Assert.Equal(4, onePass.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal(onePass, Cli.Run([wav, "--model", Asr, .. args]).Out);

        // 880 Hz at 0.5-1.5 s, then 440 Hz from 4.0 s to 8.0 s, across window boundaries.
        var crossing = Tones.Wav(
            Path.Combine(Path.GetTempPath(), "crossing.wav"), 1, [.. Tones.Samples(880), .. new short[2 * Tones.Rate], .. Tones.Burst(440, 4), .. new short[Tones.Rate / 2]]);
        // Lines are cut at fixed columns of [hh:mm:ss.fff -> hh:mm:ss.fff] text: characters 1-12
        // are the start, 17-28 the end, and the text begins at 31.
        var lines = Cli.Run([crossing, "--model", Asr, "--diarize", "on", .. args]).Out
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => (Start: TimeSpan.Parse(l[1..13]).TotalSeconds, End: TimeSpan.Parse(l[17..29]).TotalSeconds, Text: l[31..]))
            .ToList();
        Assert.Equal("Speaker 0: tone 880 Hz", lines[0].Text);
        // Windows may split the 4 s burst into several lines. Each must name speaker 1, the first
        // must start at 4.0 s and the last end at 8.0 s, and none may start after the previous one
        // ends.
        var burst = lines[1..];
        Assert.All(burst, l => Assert.Equal("Speaker 1: tone 440 Hz", l.Text));
        Assert.Equal(4.0, burst[0].Start);
        Assert.All(burst.Zip(burst.Skip(1)), p => Assert.True(p.Second.Start <= p.First.End));
        Assert.Equal(8.0, burst[^1].End);
    }

    [Fact]
    public void Diarize_on_labels_each_burst_with_its_speaker()
    {
        var wav = Cli.TwoTonesWav();
        Assert.Equal(
            "[00:00:00.500 -> 00:00:01.500] Speaker 0: tone 440 Hz\n[00:00:02.000 -> 00:00:03.000] Speaker 1: tone 880 Hz\n",
            Cli.Run(wav, "--model", Asr, "--diarize", "on").Out);
        Assert.Contains("<v Speaker 1>tone 880 Hz</v>", Cli.Run(wav, "--model", Asr, "--diarize", "on", "--format", "vtt").Out);
        Assert.Contains("<span class=\"speaker\">Speaker 1:</span>", Cli.Run(wav, "--model", Asr, "--diarize", "on", "--format", "html").Out);
        Assert.Equal(TwoLines, Cli.Run(wav, "--model", Asr, "--diarize", "off").Out);
    }

    [Fact]
    public void Audio_other_than_16_kHz_mono_wav_is_mixed_down_or_decoded_with_ffmpeg()
    {
        var wav = Cli.TwoTonesWav();
        // A stereo WAV with identical channels is mixed down to the same transcript.
        Assert.Equal(TwoLines, Cli.Run(Tones.Wav(Path.Combine(Path.GetTempPath(), "stereo.wav"), 2, 440, 880), "--model", Asr).Out);

        var flac = Path.Combine(Path.GetTempPath(), "two-tones.flac");
        // ffmpeg from PATH converts the WAV to FLAC, which the program must then decode with
        // ffmpeg.
        using (var ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-y", "-i", wav, flac]))
            ffmpeg.WaitForExit();
        Assert.Equal(TwoLines, Cli.Run(flac, "--model", Asr).Out);

        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH pointing nowhere, ffmpeg can't be found. PATH is restored in finally so later
        // tests still find it.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            var (exit, _, err) = Cli.Run(flac, "--model", Asr);
            Assert.Equal(1, exit);
            Assert.Contains("ffmpeg, which decodes other audio, was not found on PATH", err);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // A file with an .ogg name that holds text reaches ffmpeg and fails to decode.
        var garbage = Path.Combine(Path.GetTempPath(), "garbage.ogg");
        File.WriteAllText(garbage, "not audio");
        var unreadable = Cli.Run(garbage, "--model", Asr);
        Assert.Equal(1, unreadable.Exit);
        Assert.Contains("ffmpeg could not decode", unreadable.Err);

        var missing = Cli.Run(Path.Combine(Path.GetTempPath(), "missing.wav"), "--model", Asr);
        Assert.Equal(1, missing.Exit);
        Assert.Contains("audio file not found", missing.Err);
    }
}
