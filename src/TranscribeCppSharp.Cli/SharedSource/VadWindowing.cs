using TranscribeCppSharp.Audio;

namespace TranscribeCppSharp.SharedSource;

public static class VadWindowing
{
    /// <param name="session">A VAD session with its model loaded.</param>
    /// <param name="source">The audio to detect speech in.</param>
    /// <param name="windowSeconds">
    /// Window length in seconds, or 0 to analyse the source in one pass.
    /// </param>
    /// <param name="progress">Optional progress sink, fed in [0, 1] per completed window.</param>
    /// <param name="cancellationToken">Cooperative cancellation for the window loop.</param>
    /// <returns>
    /// The speech segments with source-absolute sample positions, plus the total frame
    /// count across all windows.
    /// </returns>
    public static VadRunResult Run(
        VadSession session,
        PcmSource source,
        int windowSeconds,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(source);

        // Lengths past int.MaxValue samples are clamped, so audio beyond that point is never
        // analysed.
        var totalSamples = (int)Math.Min(source.LengthSamples, int.MaxValue);
        // Seconds become milliseconds for the planner, e.g. 30 → 30000. When it yields no plan,
        // such as for a window of 0, the source is analysed in one pass.
        if (!WindowPlanner.TryPlan(totalSamples, windowSeconds * 1000, out var plan, out _))
        {
            var whole = session.Run(source.ReadWindow(0, totalSamples), null, cancellationToken);
            progress?.Report(1.0);
            return new VadRunResult(whole.Segments, whole.Probabilities.Count);
        }

        var collected = new List<VadSession.VadSegmentResult>();
        var frames = 0;
        var done = 0;
        foreach (var window in plan)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = source.ReadWindow(window.OffsetSamples, window.LengthSamples);
            var result = session.Run(read, null, cancellationToken);
            frames += result.Probabilities.Count;

            // Segment positions are window-relative and are widened to long before shifting. For
            // example, a window at 480000 with a segment starting at 1600 gives 481600.
            long offset = window.OffsetSamples;
            foreach (var segment in result.Segments)
            {
                collected.Add(new VadSession.VadSegmentResult(
                    offset + segment.StartSample,
                    offset + segment.EndSample));
            }

            done++;
            // With 3 of 4 windows done, this reports 0.75.
            progress?.Report(done / (double)plan.Count);
        }

        // Merge only compares each interval with the last merged one, so the collected intervals
        // must be in start order.
        return new VadRunResult(Merge(collected), frames);
    }

    /// <summary>
    /// Fuses overlapping or touching intervals into one run. The input must be ordered by start
    /// sample.
    /// </summary>
    internal static List<VadSession.VadSegmentResult> Merge(
        List<VadSession.VadSegmentResult> intervals)
    {
        var merged = new List<VadSession.VadSegmentResult>(intervals.Count);
        foreach (var interval in intervals)
        {
            // Touching intervals are fused too: [100,200) and [200,300) become [100,300).
            if (merged.Count > 0 && interval.StartSample <= merged[^1].EndSample)
            {
                // A speech run crossing a boundary is found from both sides in part;
                // fusing overlapping intervals recovers the full run.
                if (interval.EndSample > merged[^1].EndSample)
                {
                    merged[^1] = new VadSession.VadSegmentResult(
                        merged[^1].StartSample, interval.EndSample);
                }
                continue;
            }

            merged.Add(interval);
        }

        return merged;
    }

    /// <summary>
    /// Speech detected across a whole source.
    /// </summary>
    /// <param name="Segments">Speech intervals in source sample positions, half-open, ordered.</param>
    /// <param name="FrameCount">Number of VAD frame probabilities produced in total.</param>
    public sealed record VadRunResult(
        IReadOnlyList<VadSession.VadSegmentResult> Segments,
        int FrameCount);
}
