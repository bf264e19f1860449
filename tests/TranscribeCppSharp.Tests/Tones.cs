namespace TranscribeCppSharp.Tests;

/// <summary>
/// Test audio: tone bursts of one second, each between half a second of silence, at 16 kHz.
/// With two tones the bursts lie at 0.5-1.5 s and 2.0-3.0 s.
/// </summary>
internal static class Tones
{
    internal const int Rate = 16000;

    internal static string Model(string role) => Path.Combine(AppContext.BaseDirectory, "models", $"stub-{role}.model");

    internal static short[] Samples(params double[] frequencies)
    {
        var samples = new List<short>();
        foreach (var f in frequencies)
        {
            samples.AddRange(new short[Rate / 2]);
            samples.AddRange(Burst(f, 1));
        }
        samples.AddRange(new short[Rate / 2]);
        return samples.ToArray();
    }

    internal static short[] Burst(double frequency, double seconds)
        => Enumerable.Range(0, (int)(seconds * Rate)).Select(i => (short)(16000 * Math.Sin(2 * Math.PI * frequency * i / Rate))).ToArray();

    internal static byte[] Bytes(short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Writes a 16-bit PCM WAV of <paramref name="channels"/> identical channels.</summary>
    internal static string Wav(string path, int channels, params double[] frequencies) => Wav(path, channels, Samples(frequencies));

    internal static string Wav(string path, int channels, short[] mono)
    {
        var samples = mono.SelectMany(s => Enumerable.Repeat(s, channels)).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
        w.Write(Rate); w.Write(Rate * 2 * channels); w.Write((short)(2 * channels)); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2); w.Write(Bytes(samples));
        return path;
    }
}
