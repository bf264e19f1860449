using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace TranscribeCppSharp.Audio;

/// <summary>A stretch of a source, in samples.</summary>
public readonly record struct AudioWindow(int OffsetSamples, int LengthSamples);

/// <summary>
/// Audio as 16 kHz mono float samples. 16-bit PCM WAV at 16 kHz is read here, its channels mixed
/// down; anything else is decoded by ffmpeg.
/// </summary>
public sealed class PcmSource
{
    public const int SampleRate = 16000;

    private readonly float[] _samples;

    private PcmSource(float[] samples) => _samples = samples;

    public long LengthSamples => _samples.Length;

    public TimeSpan Duration => TimeSpan.FromSeconds(_samples.Length / (double)SampleRate);

    public static PcmSource Open(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"audio file not found: {path}", path);
        // ReadWav returns null for anything that is not 16-bit PCM WAV at 16 kHz, so such files go
        // to ffmpeg instead.
        return new PcmSource(ReadWav(path) ?? Decode(path));
    }

    /// <summary>The samples in [offset, offset + length), clamped to the source.</summary>
    public float[] ReadWindow(int offset, int length)
    {
        var start = Math.Clamp(offset, 0, _samples.Length);
        // The start is clamped first, so the length clamp never goes negative. For example, offset
        // 50000 on 48000 samples gives an empty array.
        return _samples.AsSpan(start, Math.Clamp(length, 0, _samples.Length - start)).ToArray();
    }

    /// <summary>Null when the file is not 16-bit PCM WAV at 16 kHz.</summary>
    private static float[]? ReadWav(string path)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        var stream = reader.BaseStream;
        string Tag() => Encoding.ASCII.GetString(reader.ReadBytes(4));
        if (stream.Length < 12 || Tag() != "RIFF")
            return null;
        reader.ReadUInt32();
        if (Tag() != "WAVE")
            return null;

        int format = 0, channels = 0, rate = 0, bits = 0;
        while (stream.Position + 8 <= stream.Length)
        {
            var id = Tag();
            long size = reader.ReadUInt32();
            // RIFF chunks are padded to an even length, so a chunk of size 7 is followed by one
            // pad byte, and the next chunk starts 8 bytes after the data.
            var next = stream.Position + size + (size & 1);
            if (id == "fmt " && size >= 16)
            {
                format = reader.ReadUInt16();
                channels = reader.ReadUInt16();
                rate = reader.ReadInt32();
                // This skips the byte rate (4 bytes) and block align (2 bytes) to reach bits per
                // sample.
                stream.Seek(6, SeekOrigin.Current);
                bits = reader.ReadUInt16();
            }
            else if (id == "data")
            {
                // The fmt chunk must come before data. A data chunk read first still sees format 0
                // and gives null.
                if (format != 1 || bits != 16 || rate != SampleRate || channels < 1)
                    return null;
                // A data size larger than what remains in the file is cut to the bytes that are
                // there.
                var bytes = reader.ReadBytes((int)Math.Min(size, stream.Length - stream.Position));
                // Each frame is 2 bytes times the channel count, and a trailing partial frame is
                // dropped. For example, 10 bytes of stereo give 2 frames.
                var samples = new float[bytes.Length / 2 / channels];
                for (var i = 0; i < samples.Length * channels; i++)
                    samples[i / channels] += BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2)) / 32768f / channels;
                return samples;
            }
            stream.Position = next;
        }
        return null;
    }

    private static float[] Decode(string path)
    {
        // ffmpeg writes raw 16-bit little-endian mono at 16 kHz to stdout, the same form ReadWav
        // accepts. -nostdin keeps it off the console's input.
        var start = new ProcessStartInfo("ffmpeg", ["-nostdin", "-v", "error", "-i", path, "-f", "s16le", "-ac", "1", "-ar", "16000", "-"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process ffmpeg;
        try
        {
            ffmpeg = Process.Start(start)!;
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the executable cannot be found.
            throw new InvalidOperationException(
                $"{path} is not 16-bit PCM WAV at 16 kHz, and ffmpeg, which decodes other audio, was not found on PATH");
        }
        using (ffmpeg)
        {
            // stderr is drained asynchronously while stdout is copied, so neither pipe can fill
            // and stall ffmpeg.
            var errors = ffmpeg.StandardError.ReadToEndAsync();
            using var pcm = new MemoryStream();
            ffmpeg.StandardOutput.BaseStream.CopyTo(pcm);
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
                throw new InvalidDataException($"ffmpeg could not decode {path}: {errors.Result.Trim()}");
            // GetBuffer can be longer than what was written, and only the first pcm.Length bytes
            // are data.
            var bytes = pcm.GetBuffer().AsSpan(0, (int)pcm.Length);
            var samples = new float[bytes.Length / 2];
            for (var i = 0; i < samples.Length; i++)
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes[(i * 2)..]) / 32768f;
            return samples;
        }
    }
}
