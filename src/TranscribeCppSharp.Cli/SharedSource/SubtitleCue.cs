namespace TranscribeCppSharp.SharedSource;

/// <summary>
/// A timed segment of speech, as read back from a subtitle sidecar: in or out.
/// </summary>
public readonly record struct SubtitleCue(
    double StartMs,
    double EndMs,
    int Speaker,
    string Text);
