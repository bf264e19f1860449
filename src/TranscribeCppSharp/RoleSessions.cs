using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>One speaker turn found by diarization.</summary>
public readonly record struct SpeakerSegmentResult(TimeSpan Start, TimeSpan End, int SpeakerId);

/// <summary>
/// A speaker diarization session on a model with the diarize role.
/// </summary>
public sealed class DiarizeSession : IDisposable
{
    private nint _handle;

    internal DiarizeSession(nint handle) => _handle = handle;

    public unsafe IReadOnlyList<SpeakerSegmentResult> Run(float[] pcm)
    {
        TranscribeException.Check(NativeMethods.DiarizeRun(_handle, pcm, pcm.Length, 0));
        var segments = new List<SpeakerSegmentResult>();
        var count = NativeMethods.DiarizeNSegments(_handle);
        for (var i = 0; i < count; i++)
        {
            var segment = new SpeakerSegment { structSize = (ulong)sizeof(SpeakerSegment) };
            TranscribeException.Check(NativeMethods.DiarizeGetSegment(_handle, i, (nint)(&segment)));
            segments.Add(new SpeakerSegmentResult(
                TimeSpan.FromMilliseconds(segment.t0Ms), TimeSpan.FromMilliseconds(segment.t1Ms), segment.speakerId));
        }
        return segments;
    }

    public void Dispose()
    {
        if (_handle != 0)
            NativeMethods.DiarizeSessionFree(_handle);
        _handle = 0;
    }
}

/// <summary>
/// A language identification session on a model with the langid role.
/// </summary>
public sealed class LangIdSession : IDisposable
{
    private nint _handle;

    internal LangIdSession(nint handle) => _handle = handle;

    /// <summary>
    /// Scores the model's languages. With <paramref name="allowed"/> codes, only those are
    /// candidates, and AllowedMass is their share of the whole probability.
    /// </summary>
    public unsafe LangIdResult Run(float[] pcm, IReadOnlyList<string>? allowed = null)
    {
        var codes = (allowed ?? []).Select(Marshal.StringToCoTaskMemUTF8).ToArray();
        try
        {
            fixed (nint* codesPtr = codes)
            {
                var p = new LangidParams { structSize = (ulong)sizeof(LangidParams), allowed = (nint)codesPtr, nAllowed = codes.Length };
                TranscribeException.Check(NativeMethods.LangidRun(_handle, pcm, pcm.Length, (nint)(&p)));
            }
        }
        finally
        {
            foreach (var code in codes)
                Marshal.FreeCoTaskMem(code);
        }

        var result = new LangidResult { structSize = (ulong)sizeof(LangidResult) };
        TranscribeException.Check(NativeMethods.LangidGetResult(_handle, (nint)(&result)));
        var candidates = new List<Candidate>();
        for (var i = 0; i < result.nCandidates; i++)
        {
            var c = new LangidCandidate { structSize = (ulong)sizeof(LangidCandidate) };
            TranscribeException.Check(NativeMethods.LangidGetCandidate(_handle, i, (nint)(&c)));
            candidates.Add(new Candidate(
                Marshal.PtrToStringUTF8(c.code) ?? string.Empty, Marshal.PtrToStringUTF8(c.name) ?? string.Empty, c.p));
        }
        return new LangIdResult(result.allowedMass, candidates);
    }

    public void Dispose()
    {
        if (_handle != 0)
            NativeMethods.LangidSessionFree(_handle);
        _handle = 0;
    }

    /// <summary>The candidates, most probable first.</summary>
    public sealed record LangIdResult(float AllowedMass, IReadOnlyList<Candidate> Candidates);

    public readonly record struct Candidate(string Code, string Name, float Probability);
}

/// <summary>
/// A voice activity session on a model with the VAD role.
/// </summary>
public sealed class VadSession : IDisposable
{
    private nint _handle;

    internal VadSession(nint handle, int sampleRate)
    {
        _handle = handle;
        SampleRate = sampleRate;
    }

    /// <summary>The sample rate that the model's sample positions count in.</summary>
    public int SampleRate { get; }

    /// <summary>
    /// Finds the speech in <paramref name="pcm"/>, with the library's default thresholds when
    /// <paramref name="options"/> is null.
    /// </summary>
    public unsafe Output Run(float[] pcm, VadParams? options, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var p = options ?? default;
        p.structSize = (ulong)sizeof(VadParams);
        TranscribeException.Check(NativeMethods.VadRun(_handle, pcm, pcm.Length, options is null ? 0 : (nint)(&p)));

        var result = new VadResult { structSize = (ulong)sizeof(VadResult) };
        TranscribeException.Check(NativeMethods.VadGetResult(_handle, (nint)(&result)));
        var probabilities = new ReadOnlySpan<float>((void*)NativeMethods.VadProbs(_handle), result.nProbs).ToArray();
        var segments = new List<VadSegmentResult>();
        for (var i = 0; i < result.nSegments; i++)
        {
            var segment = new VadSegment { structSize = (ulong)sizeof(VadSegment) };
            TranscribeException.Check(NativeMethods.VadGetSegment(_handle, i, (nint)(&segment)));
            segments.Add(new VadSegmentResult(segment.startSample, segment.endSample));
        }
        return new Output(segments, probabilities);
    }

    public void Dispose()
    {
        if (_handle != 0)
            NativeMethods.VadSessionFree(_handle);
        _handle = 0;
    }

    /// <summary>Speech as half-open sample ranges, in order.</summary>
    public readonly record struct VadSegmentResult(long StartSample, long EndSample);

    /// <summary>The speech runs and one speech probability a frame.</summary>
    public sealed record Output(IReadOnlyList<VadSegmentResult> Segments, IReadOnlyList<float> Probabilities);
}
