/*
 * These tests check subtitle text, the HTML transcript and the planning of audio windows against
 * exact expected strings and window lists. The Subtitles helper renders cues into a StringWriter
 * and turns speaker labels on only when a name map is passed. Each fact builds a few inputs and
 * compares the whole output, its tail or selected lines.
 */
using TranscribeCppSharp.Audio;
using TranscribeCppSharp.Cli;
using TranscribeCppSharp.SharedSource;

namespace TranscribeCppSharp.Tests;

public class WriterTests
{
    private static string Subtitles(SubtitleFormat format, SubtitleCue[] cues, Dictionary<int, string>? names = null)
    {
        var w = new StringWriter();
        SubtitleWriter.Write(w, format, cues, speakerLabels: names is not null, speakerNames: names);
        return w.ToString();
    }

    [Fact]
    public void Srt_numbers_only_the_cues_it_writes()
    {
        // The middle cue holds only whitespace and is absent from the expected text, and cue "b"
        // is numbered 2, so numbering counts written cues only.
        SubtitleCue[] cues = [new(0, 1000, 0, "a"), new(1000, 2000, 0, " \n "), new(2000, 3000, 1, "b")];
        Assert.Equal("1\n00:00:00,000 --> 00:00:01,000\na\n\n2\n00:00:02,000 --> 00:00:03,000\nb\n\n", Subtitles(SubtitleFormat.Srt, cues));
    }

    [Fact]
    public void Vtt_and_ass_escape_text_and_speaker_names_and_ass_truncates_centiseconds()
    {
        // A start of 1234.5 ms shows as 00:00:01.235 in VTT but 0:00:01.23 in ASS. VTT escapes &
        // and < while ASS escapes the braces instead.
        SubtitleCue[] cues = [new(1234.5, 1239, 0, "a < b & {c}")];
        Assert.EndsWith("00:00:01.235 --> 00:00:01.239\n<v R&amp;D>a &lt; b &amp; {c}</v>\n\n",
            Subtitles(SubtitleFormat.Vtt, cues, new() { [0] = "R&D" }));
        Assert.EndsWith("Dialogue: 0,0:00:01.23,0:00:01.23,Default,,0,0,0,,\\{A\\}: a < b & \\{c\\}\n",
            Subtitles(SubtitleFormat.Ass, cues, new() { [0] = "{A}" }));
    }

    [Fact]
    public void Html_stamps_paragraphs_marks_pauses_and_sets_lang_only_for_a_tag()
    {
        // The gap 1000 to 3500 is 2500 ms, over the 2000 threshold, and gives a short pause
        // marker. The gap 4000 to 61000 gives a longer one.
        HtmlTranscriptSegment[] segments =
            [new(0, 1000, 0, "a"), new(3500, 4000, 0, "b"), new(61000, 62000, 0, "c"), new(62500, 63000, 1, "d")];
        string Html(string language)
        {
            var w = new StringWriter();
            HtmlTranscriptWriter.Write(w, new HtmlTranscriptInfo("x.wav", null, "m", language, "on", 30, DateTime.MinValue), segments, pauseThresholdMs: 2000);
            return w.ToString();
        }

        var rows = Html("en-US").Split('\n').Where(l => l.StartsWith("<tr")).ToArray();
        Assert.Equal(
            [
                "<tr><td class=\"ln\">1</td><td class=\"text\"><span class=\"ts\">[00:00:00]</span> <span class=\"speaker\">Speaker 0:</span> a</td></tr>",
                "<tr class=\"pause\"><td class=\"ln\"></td><td class=\"text\"><span class=\"pause\">[..]</span></td></tr>",
                "<tr><td class=\"ln\">2</td><td class=\"text\"><span class=\"speaker\">Speaker 0:</span> b</td></tr>",
                "<tr class=\"pause\"><td class=\"ln\"></td><td class=\"text\"><span class=\"pause\">[..........]</span></td></tr>",
                "<tr><td class=\"ln\">3</td><td class=\"text\"><span class=\"ts\">[00:01:01]</span> <span class=\"speaker\">Speaker 0:</span> c</td></tr>",
                "<tr><td class=\"ln\">4</td><td class=\"text\"><span class=\"ts\">[00:01:02]</span> <span class=\"speaker\">Speaker 1:</span> d</td></tr>",
            ],
            rows);
        Assert.Contains("<html lang=\"en-US\">\n", Html("en-US"));
        // Both "auto" and "en_US" expect a bare html tag, with no lang attribute.
        Assert.Contains("<html>\n", Html("auto"));
        Assert.Contains("<html>\n", Html("en_US"));
    }

    [Fact]
    public void SpeechWindows_pads_merges_drops_and_cuts()
    {
        // Expected windows are start and length: 16000-4800 = 11200 and 48000+4800 = 52800, so the
        // first two runs merge. The third run is absent. The last, padded to 195200..1204800, is
        // cut into pieces that overlap by 16000.
        SpeechInterval[] speech = [new(16000, 32000), new(40000, 48000), new(100000, 103000), new(200000, 1200000)];
        Assert.Equal(
            [new AudioWindow(11200, 41600), new(195200, 480000), new(659200, 480000), new(1123200, 81600)],
            SpeechWindows.Plan(speech, 1300000, 30000));
        Assert.Throws<ArgumentOutOfRangeException>(() => SpeechWindows.Plan(speech, 1300000, 1000));
        Assert.Equal([new AudioWindow(11200, 41600), new(195200, 1009600)], SpeechWindows.Plan(speech, 1300000, 200000));
    }

    [Fact]
    public void VadWindowing_merges_overlapping_and_touching_runs()
    {
        // Runs that touch at 200 merge, and 250..280 lies inside 100..300 and is absorbed.
        Assert.Equal(
            [new(100, 300), new(400, 500)],
            VadWindowing.Merge([new(100, 200), new(200, 300), new(250, 280), new(400, 500)]));
    }
}
