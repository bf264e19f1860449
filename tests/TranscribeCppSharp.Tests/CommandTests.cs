/*
 * Drives the command-line program through doctor checks, fetching and caching a model by alias,
 * usage errors, and two helpers that take no I/O. Most tests call Cli.Run in-process and empty the
 * cache first wherever counts or downloads matter. One test instead copies the program's files
 * without the native library and starts that copy as its own process. ModelHost serves the folder
 * of the role model files, so the alias stub-asr can be downloaded from loopback.
 */
using System.Diagnostics;
using System.Text.Json;
using TranscribeCppSharp.Audio;
using TranscribeCppSharp.Models;

namespace TranscribeCppSharp.Tests;

public class CommandTests
{
    /// <summary>
    /// Tones.Model keeps every role's model file in this one folder.
    /// </summary>
    private static readonly string ModelFolder = Path.GetDirectoryName(Tones.Model("asr"))!;

    [Fact]
    public void Doctor_reports_each_check_as_text_and_json()
    {
        // With an empty cache, the cache line reads 0 model(s), 0 B no matter what earlier tests
        // left behind.
        Cli.EmptyCache();
        var (exit, text, _) = Cli.Run("doctor");
        Assert.Equal(0, exit);
        Assert.Contains("ok    native    transcribe.cpp 0.1.0-stub (stand-in)\n", text);
        Assert.Contains("ok    abi       RunParams and ModelLoadParams match the native library\n", text);
        Assert.Contains("ok    backends  cpu\n", text);
        Assert.Contains($"ok    cache     {ModelStore.CacheRoot()}: 0 model(s), 0 B\n", text);
        Assert.Contains("ok    privacy", text);

        var (jsonExit, json, _) = Cli.Run("doctor", "--json");
        Assert.Equal(0, jsonExit);
        var root = JsonDocument.Parse(json).RootElement;
        Assert.True(root.GetProperty("ok").GetBoolean());
        Assert.Equal(["tool", "native", "abi", "ffmpeg", "ffplay", "backends", "cache", "privacy"],
            root.GetProperty("checks").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
    }

    [Fact]
    public void Doctor_without_the_native_library_reports_it_failed_and_runs_the_other_checks()
    {
        // The program's own files, copied without libtranscribe.so.
        var copy = Directory.CreateTempSubdirectory("cli-without-native").FullName;
        // Only TranscribeCppSharp.Cli* and TranscribeCppSharp.dll are copied, so loading the
        // native library fails when the copy runs.
        var files = Directory.GetFiles(AppContext.BaseDirectory, "TranscribeCppSharp.Cli*");
        foreach (var file in files.Append(Path.Combine(AppContext.BaseDirectory, "TranscribeCppSharp.dll")))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        (int Exit, string Out) Doctor(params string[] args)
        {
            var start = new ProcessStartInfo(Path.Combine(copy, "TranscribeCppSharp.Cli"), args) { RedirectStandardOutput = true };
            using var doctor = Process.Start(start)!;
            var stdout = doctor.StandardOutput.ReadToEnd();
            doctor.WaitForExit();
            return (doctor.ExitCode, stdout);
        }

        var (exit, text) = Doctor("doctor");
        Assert.Equal(1, exit);
        Assert.Contains("fail  native    not found; add the TranscribeCppSharp.Native package", text);
        Assert.Contains("ok    privacy", text);

        var (jsonExit, json) = Doctor("doctor", "--json");
        Assert.Equal(1, jsonExit);
        var checks = JsonDocument.Parse(json).RootElement.GetProperty("checks").EnumerateArray().ToList();
        // Without the native library the abi check is left out, which leaves seven checks with
        // native at index 1.
        Assert.Equal(["tool", "native", "ffmpeg", "ffplay", "backends", "cache", "privacy"], checks.Select(c => c.GetProperty("name").GetString()));
        Assert.Equal("fail", checks[1].GetProperty("status").GetString());
    }

    [Fact]
    public void An_alias_is_fetched_once_then_verified_and_removed()
    {
        Cli.EmptyCache();
        Assert.Contains("nothing cached to verify", Cli.Run("doctor", "--verify-cache").Out);
        var wav = Cli.TwoTonesWav();
        // The second run with the same alias must come from the cache, and Requests staying at 1
        // shows that no second download happened.
        using (var host = new ModelHost(ModelFolder))
        {
            Assert.Equal(0, Cli.Run(wav, "--model", "stub-asr").Exit);
            var (exit, text, err) = Cli.Run(wav, "--model", "stub-asr");
            Assert.Equal(0, exit);
            Assert.Equal(1, host.Requests);
            Assert.Equal("", err);
            Assert.StartsWith("[00:00:00.500 -> 00:00:01.500] tone 440 Hz\n", text);
        }

        var verified = Cli.Run("doctor", "--verify-cache");
        Assert.Equal(0, verified.Exit);
        Assert.Contains("1 cached model(s) match their recorded sha256", verified.Out);

        // Appending text changes the file's sha256, so verification then fails and names the
        // alias.
        var cached = ModelStore.CachedPath(ModelStore.Find("stub-asr")!);
        File.AppendAllText(cached, "changed\n");
        var changed = Cli.Run("doctor", "--verify-cache");
        Assert.Equal(1, changed.Exit);
        Assert.Contains("fail  cache-integrity  these do not match their recorded sha256: stub-asr", changed.Out);

        Assert.Equal(0, Cli.Run("--remove-model", "stub-asr").Exit);
        Assert.False(File.Exists(cached));
        Assert.Contains("stub-asr is not cached", Cli.Run("--remove-model", "stub-asr").Err);
        Assert.Equal(1, Cli.Run("--remove-model", "stub-asr").Exit);
        Assert.Equal(1, Cli.Run("--remove-model", "no-such-model").Exit);
    }

    [Fact]
    public void A_download_whose_sha256_differs_is_refused_and_nothing_is_cached()
    {
        Cli.EmptyCache();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The served file has the catalog's name but content of its own, so its sha256 differs and
        // the download must be refused before anything reaches the cache.
        File.WriteAllText(Path.Combine(folder, "stub-asr.model"), "roles asr\n");
        using var host = new ModelHost(folder);
        var (exit, _, err) = Cli.Run(Cli.TwoTonesWav(), "--model", "stub-asr");
        Assert.Equal(1, exit);
        Assert.Contains("not the catalog's", err);
        Assert.Empty(Directory.EnumerateFiles(ModelStore.CacheRoot()));
    }

    [Fact]
    public void An_alias_without_a_host_fails_and_an_existing_file_is_used_as_it_is()
    {
        Cli.EmptyCache();
        // With no ModelHost alive, fetching the alias fails and the error names the host variable.
        var (exit, _, err) = Cli.Run(Cli.TwoTonesWav(), "--model", "stub-asr");
        Assert.Equal(1, exit);
        Assert.Contains(ModelStore.HostVariable, err);

        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stub-asr");
        File.Copy(Tones.Model("asr"), file);
        var cwd = Environment.CurrentDirectory;
        try
        {
            // In this directory a file named stub-asr exists, so the same argument is used as that
            // file and no fetch happens.
            Environment.CurrentDirectory = Path.GetDirectoryName(file)!;
            Assert.Equal(0, Cli.Run(Cli.TwoTonesWav(), "--model", "stub-asr").Exit);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    /// <summary>
    /// Each case is invalid: no arguments, an unknown option, an option without its value, no
    /// model, an unknown format, a bad diarize value, a negative window, or an unknown doctor
    /// option.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("audio.wav", "--model", "m", "--bogus", "1")]
    [InlineData("audio.wav", "--model")]
    [InlineData("audio.wav")]
    [InlineData("audio.wav", "--model", "m", "--format", "pdf")]
    [InlineData("audio.wav", "--model", "m", "--diarize", "yes")]
    [InlineData("audio.wav", "--model", "m", "--window", "-1")]
    [InlineData("doctor", "--fix")]
    public void A_usage_error_prints_the_usage_and_exits_2(params string[] args)
    {
        var (exit, text, err) = Cli.Run(args);
        Assert.Equal(2, exit);
        Assert.Equal("", text);
        Assert.Contains("usage:", err);
    }

    [Fact]
    public void WindowPlanner_plans_overlapping_windows_or_one_pass()
    {
        // For 56000 samples the plan uses windows of 32000 samples that start every 16000, each
        // overlapping the previous by half. The last window holds the remaining 56000 - 32000 =
        // 24000 samples. 8000 samples fit one window, and 0 gives an empty plan with a reason.
        Assert.True(WindowPlanner.TryPlan(56000, 1000, out var plan, out _));
        Assert.Equal([new(0, 32000), new(16000, 32000), new(32000, 24000)], plan);
        Assert.True(WindowPlanner.TryPlan(8000, 30000, out var single, out _));
        Assert.Equal([new(0, 8000)], single);
        Assert.False(WindowPlanner.TryPlan(56000, 0, out var none, out var reason));
        Assert.Empty(none);
        Assert.NotEmpty(reason);
    }

    [Fact]
    public void ModelSizeFormat_picks_the_largest_whole_unit()
    {
        // Below 1024 the size stays in whole bytes. Above that it uses the largest unit reached
        // with one decimal place, e.g. 1536 / 1024 = 1.5 KiB.
        Assert.Equal("0 B", ModelSizeFormat.Format(0));
        Assert.Equal("1023 B", ModelSizeFormat.Format(1023));
        Assert.Equal("1.5 KiB", ModelSizeFormat.Format(1536));
        Assert.Equal("140.0 MiB", ModelSizeFormat.Format(140L * 1024 * 1024));
        Assert.Equal("3.0 GiB", ModelSizeFormat.Format(3L << 30));
    }
}
