using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp.Tests;

public class ApiTests
{
    [Fact]
    public void Every_AbiLayout_entry_matches_its_managed_struct()
    {
        foreach (var (name, size, _, fields) in AbiLayout.All)
        {
            var type = typeof(AbiStruct).Assembly.GetType("TranscribeCppSharp.Interop." + name)!;
            Assert.True(type is not null, name);
            Assert.Equal((int)size, Marshal.SizeOf(type));
            foreach (var (field, offset) in fields)
                Assert.Equal((nint)offset, Marshal.OffsetOf(type, field));
        }
    }

    [Fact]
    public void Model_load_logs_and_a_file_that_is_no_model_throws()
    {
        var messages = new List<(LogLevel, string)>();
        Log.Configure((level, message) => messages.Add((level, message)));
        try
        {
            using (var model = Model.Load(Tones.Model("asr")))
                Assert.Equal(Role.RoleAsr, model.Roles);
            var notModel = Path.GetTempFileName();
            var e = Assert.Throws<TranscribeException>(() => Model.Load(notModel));
            Assert.Equal("not a model file", e.Message);
        }
        finally
        {
            Log.Configure(null);
        }
        Assert.Contains(messages, m => m.Item1 == LogLevel.Info && m.Item2.Contains("stub-asr.model"));
        Assert.Contains(messages, m => m.Item1 == LogLevel.Error);
    }

    [Fact]
    public void Asr_session_gives_a_segment_a_burst_and_speakers_only_when_diarizing()
    {
        using var model = Model.Load(Tones.Model("asr"));
        using var session = model.CreateSession();
        var plain = session.Run(Tones.Pcm(440, 880));
        Assert.Equal("tone 440 Hz tone 880 Hz", plain.FullText);
        Assert.Equal(
            [new(TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(1500), 0, "tone 440 Hz"),
             new(TimeSpan.FromMilliseconds(2000), TimeSpan.FromMilliseconds(3000), 0, "tone 880 Hz")],
            plain.Segments);

        using var runParams = new RunParamsBuilder().SetLanguage("en").SetDiarize(DiarizeMode.DiarizeModeOn);
        var diarized = session.Run(Tones.Pcm(440, 880, 450), runParams);
        Assert.Equal([0, 1, 0], diarized.Segments.Select(s => s.SpeakerId));
    }

    [Fact]
    public void Diarize_session_groups_bursts_of_like_pitch()
    {
        using var model = Model.Load(Tones.Model("diarize"));
        using var session = model.CreateDiarizeSession();
        Assert.Equal(
            [new(TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(1500), 0),
             new(TimeSpan.FromMilliseconds(2000), TimeSpan.FromMilliseconds(3000), 1)],
            session.Run(Tones.Pcm(440, 880)));
        Assert.Throws<TranscribeException>(() => model.CreateSession());
    }

    [Fact]
    public void LangId_session_ranks_labels_and_reports_the_allowed_share()
    {
        using var model = Model.Load(Tones.Model("langid"));
        using var session = model.CreateLangIdSession();
        var all = session.Run(Tones.Pcm(440, 440));
        Assert.Equal(["de", "fr", "en", "es"], all.Candidates.Select(c => c.Code));
        Assert.Equal(1f, all.AllowedMass, 3);
        Assert.Equal(1f, all.Candidates.Sum(c => c.Probability), 3);

        var some = session.Run(Tones.Pcm(440, 440), ["en", "es"]);
        Assert.Equal(["en", "es"], some.Candidates.Select(c => c.Code));
        var en = all.Candidates.Single(c => c.Code == "en").Probability;
        var es = all.Candidates.Single(c => c.Code == "es").Probability;
        Assert.Equal(en + es, some.AllowedMass, 3);
        Assert.Equal(en / (en + es), some.Candidates[0].Probability, 3);
    }

    [Fact]
    public void Vad_session_gives_a_probability_a_frame_and_the_speech_runs()
    {
        using var model = Model.Load(Tones.Model("vad"));
        using var session = model.CreateVadSession();
        Assert.Equal(16000, session.SampleRate);
        var result = session.Run(Tones.Pcm(440, 880), null);
        Assert.Equal(175, result.Probabilities.Count);
        Assert.Equal([new(8000, 24000), new(32000, 48000)], result.Segments);
        Assert.True(result.Probabilities[30] > 0.5f && result.Probabilities[10] < 0.5f);

        var strict = session.Run(Tones.Pcm(440, 880), new VadParams { threshold = 0.999 });
        Assert.Empty(strict.Segments);
    }
}
