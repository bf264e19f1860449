using TranscribeCppSharp.Audio;

namespace TranscribeCppSharp.SharedSource;

/// <summary>A VAD-detected speech region, in PCM samples.</summary>
public readonly record struct SpeechInterval(long StartSample, long EndSample);

/// <summary>
/// Plans voice-activity-bounded decode windows.
///
/// A recording is transcribed as a sequence of windows of bounded length.
/// Planning from detected speech lets window boundaries follow the speech
/// regions, and spans too short to hold a word are dropped before decoding.
/// </summary>
public static class SpeechWindows
{
    private const int SampleRate = 16000;

    /// <summary>
    /// Groups speech intervals into windows no longer than <paramref name="maxWindowMs"/>.
    /// Intervals closer together than <paramref name="mergeGapMs"/> share a window;
    /// long spans are cut into overlapping sub-windows. Each interval gets
    /// <paramref name="paddingMs"/> of context. Resulting window offsets are
    /// monotonic, so per-window transcript lines arrive in time order.
    /// </summary>
    public static IReadOnlyList<AudioWindow> Plan(
        IReadOnlyList<SpeechInterval> speech,
        long totalSamples,
        int maxWindowMs,
        int paddingMs = 300,
        int mergeGapMs = 1000,
        int minSpeechMs = 250)
    {
        ArgumentNullException.ThrowIfNull(speech);

        const int overlapMs = 1000;
        // Example: a 30000 ms window is 480000 samples. With the 16000-sample overlap, the stride
        // is 464000.
        var maxSamples = maxWindowMs * (long)SampleRate / 1000;
        const int overlapSamples = overlapMs * SampleRate / 1000;
        var strideSamples = maxSamples - overlapSamples;
        // A non-positive stride would keep the cutting loop from ever advancing.
        if (strideSamples <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxWindowMs),
                maxWindowMs,
                $"the window must be longer than the {overlapMs} ms overlap");
        }

        // Negative settings count as zero. The multiply is done in long.
        var paddingSamples = Math.Max(0, paddingMs) * (long)SampleRate / 1000;
        var mergeGapSamples = Math.Max(0, mergeGapMs) * (long)SampleRate / 1000;
        var minSpeechSamples = Math.Max(0, minSpeechMs) * (long)SampleRate / 1000;

        // Pad each long-enough interval and clamp to the recording.
        var intervals = new List<(long Start, long End)>(speech.Count);
        foreach (var raw in speech)
        {
            // Reversed intervals are accepted by swapping their ends.
            var start = Math.Min(raw.StartSample, raw.EndSample);
            var end = Math.Max(raw.StartSample, raw.EndSample);
            if (end - start < minSpeechSamples)
            {
                continue;
            }

            var padded = Math.Max(0L, start - paddingSamples);
            var padEnd = Math.Min(totalSamples, end + paddingSamples);
            // An interval lying entirely past totalSamples clamps to an empty span and is dropped.
            if (padEnd - padded <= 0L)
            {
                continue;
            }

            intervals.Add((padded, padEnd));
        }

        // Sorting is required because merging compares each span only with the last segment.
        intervals.Sort((a, b) => a.Start.CompareTo(b.Start));

        // Merge near/overlapping spans into segments that may exceed a window.
        var segments = new List<(long Start, long End)>(intervals.Count);
        foreach (var (start, end) in intervals)
        {
            // Spans merge when the gap to the previous segment is at most mergeGapSamples.
            if (segments.Count > 0 && start <= segments[^1].End + mergeGapSamples)
            {
                segments[^1] = (segments[^1].Start, Math.Max(segments[^1].End, end));
            }
            else
            {
                segments.Add((start, end));
            }
        }

        var windows = new List<AudioWindow>();
        foreach (var (segmentStart, segmentEnd) in segments)
        {
            var offset = segmentStart;
            while (offset < segmentEnd)
            {
                // Example: a 1000000-sample segment with the 30 s window gives windows at 0,
                // 464000 and 928000. The last one is 72000 samples long.
                var length = Math.Min(maxSamples, segmentEnd - offset);
                windows.Add(new AudioWindow((int)offset, (int)length));
                // Stopping once the segment end is reached avoids a trailing window that would lie
                // entirely inside the previous window's overlap.
                if (offset + length >= segmentEnd)
                {
                    break;
                }

                offset += strideSamples;
            }
        }

        return windows;
    }
}
