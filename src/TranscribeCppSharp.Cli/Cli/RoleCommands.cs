using TranscribeCppSharp.Audio;
using TranscribeCppSharp.Interop;
using TranscribeCppSharp.SharedSource;

namespace TranscribeCppSharp.Cli;

/// <summary>
/// Runs a model's non-transcription role on the audio and writes its report through
/// <see cref="RoleReportWriter"/>.
/// </summary>
internal static class RoleCommands
{
    /// <param name="language">For a langid model, a comma-separated list of the allowed codes; "auto" allows all.</param>
    /// <param name="windowSeconds">For a VAD model, the window that VadWindowing plans.</param>
    internal static void Run(
        Model model,
        PcmSource source,
        string audioPath,
        string modelLabel,
        TranscriptFormat format,
        string language,
        int windowSeconds,
        TextWriter w)
    {
        var generated = DateTime.Now;
        // VadWindowing reads its own windows, so only diarize and langid take the whole source.
        float[] Whole() => source.ReadWindow(0, (int)Math.Min(source.LengthSamples, int.MaxValue));
        if ((model.Roles & Role.RoleDiarize) != 0)
        {
            using var session = model.CreateDiarizeSession();
            RoleReportWriter.WriteDiarize(w, format, audioPath, modelLabel, source.Duration, session.Run(Whole()), generated);
        }
        else if ((model.Roles & Role.RoleLangid) != 0)
        {
            using var session = model.CreateLangIdSession();
            string[]? allowed = language == "auto"
                ? null
                : language.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            RoleReportWriter.WriteLangId(w, format, audioPath, modelLabel, source.Duration, session.Run(Whole(), allowed), generated);
        }
        else
        {
            using var session = model.CreateVadSession();
            var result = VadWindowing.Run(session, source, windowSeconds);
            RoleReportWriter.WriteVad(
                w, format, audioPath, modelLabel, source.Duration, result.Segments, result.FrameCount, session.SampleRate, generated);
        }
    }
}
