namespace TranscribeCppSharp.Audio;

/// <summary>
/// Plans fixed decode windows over a whole source.
/// </summary>
public static class WindowPlanner
{
    /// <summary>The same overlap as SpeechWindows.</summary>
    public const int OverlapMs = 1000;

    /// <summary>
    /// Windows start every <paramref name="windowMs"/> and run <see cref="OverlapMs"/> into the
    /// next one, the last clamped to the source. A window of 0 or less plans nothing and returns
    /// false: the source is then read in one pass.
    /// </summary>
    public static bool TryPlan(int totalSamples, int windowMs, out IReadOnlyList<AudioWindow> plan, out string reason)
    {
        if (windowMs <= 0)
        {
            plan = [];
            reason = "no window length was given, so the source is read in one pass";
            return false;
        }

        var stride = (long)windowMs * PcmSource.SampleRate / 1000;
        var length = stride + (long)OverlapMs * PcmSource.SampleRate / 1000;
        var windows = new List<AudioWindow>();
        for (long offset = 0; offset < totalSamples; offset += stride)
        {
            windows.Add(new AudioWindow((int)offset, (int)Math.Min(length, totalSamples - offset)));
            // The window that reaches the end is the last; another would lie inside its overlap.
            if (offset + length >= totalSamples)
                break;
        }
        plan = windows;
        reason = string.Empty;
        return true;
    }
}
