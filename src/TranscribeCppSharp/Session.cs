using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// A speech-to-text session on a model with the ASR role.
/// </summary>
public sealed class Session : IDisposable
{
    private readonly SessionHandle _handle;

    internal Session(SessionHandle handle) => _handle = handle;

    /// <summary>
    /// Transcribes 16 kHz mono samples, with the library's default parameters when
    /// <paramref name="runParams"/> is null. Segment times are relative to the first sample.
    /// </summary>
    public unsafe Result Run(float[] pcm, RunParamsBuilder? runParams = null)
    {
        TranscribeException.Check(NativeMethods.Run(_handle, pcm, pcm.Length, runParams?.Handle ?? 0));
        var segments = new List<SegmentResult>();
        var count = NativeMethods.NSegments(_handle);
        for (var i = 0; i < count; i++)
        {
            var segment = new Segment { structSize = (ulong)sizeof(Segment) };
            TranscribeException.Check(NativeMethods.GetSegment(_handle, i, (nint)(&segment)));
            segments.Add(new SegmentResult(
                TimeSpan.FromMilliseconds(segment.t0Ms),
                TimeSpan.FromMilliseconds(segment.t1Ms),
                segment.speakerId,
                Marshal.PtrToStringUTF8(segment.text) ?? string.Empty));
        }
        return new Result(Marshal.PtrToStringUTF8(NativeMethods.FullText(_handle)) ?? string.Empty, segments);
    }

    public void Dispose() => _handle.Dispose();

    public sealed record Result(string FullText, IReadOnlyList<SegmentResult> Segments);

    public readonly record struct SegmentResult(TimeSpan Start, TimeSpan End, int SpeakerId, string Text);
}
