/*
 * Diagnoses a runtime by running a fixed sequence of checks that each append DoctorCheck entries
 * to one shared list, then renders that list as aligned text or indented JSON. Run sends Error and
 * Warn log messages to stderr while the checks run and passes null to Log.Configure afterwards.
 * The native library is probed first, and the ABI check runs only if that probe succeeded.
 * External tools, compute backends, the model cache and saved-data permissions follow. The exit
 * code is 1 if any entry is Fail and 0 otherwise.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TranscribeCppSharp.Models;

namespace TranscribeCppSharp.Cli;

/// <summary>One line of <see cref="Doctor.Run"/>'s report.</summary>
/// <param name="Name">The thing checked, on the report's left.</param>
/// <param name="Status">Ok, Warn or Fail.</param>
/// <param name="Detail">What was found, or what to do about it.</param>
internal readonly record struct DoctorCheck(
    string Name,
    DoctorStatus Status,
    string Detail);

/// <summary>
/// The doctor command: say what is wrong with a runtime, without loading a model.
/// </summary>
internal static class Doctor
{
    /// <summary>
    /// Indented output, used only by the JSON form of the report.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Run every check and write the report. Warnings never fail the run; only a failed check does.
    /// </summary>
    internal static int Run(
        TextWriter stdout,
        TextWriter stderr,
        bool json,
        bool verifyCache)
    {
        var checks = new List<DoctorCheck>();

        // Only errors and warnings reach stderr, so stdout carries nothing but the report; the
        // finally block resets the callback even when a check throws an exception it does not
        // catch.
        Log.Configure((level, message) =>
        {
            if (level is LogLevel.Error or LogLevel.Warn)
                stderr.WriteLine(message);
        });
        try
        {
        // Added first, so the list is never empty by the time Report takes the longest name with
        // Max.
        checks.Add(new DoctorCheck("tool", DoctorStatus.Ok, TranscribeCommand.ToolVersion));

        // Constructing the parameter builders needs the native library, so the ABI check would
        // only repeat the load failure.
        var nativeOk = CheckNative(checks);
        if (nativeOk)
            CheckAbi(checks);

        CheckTool(checks, "ffmpeg", "non-WAV input is decoded with it");
        CheckTool(checks, "ffplay", "only the desktop app plays excerpts");

        // Backends, cache and privacy run whatever the native result; CheckBackends catches a
        // missing library itself and turns it into a Fail line.
        CheckBackends(checks);
        CheckCache(checks, verifyCache);
        CheckSavedData(checks);
        }
        finally
        {
            Log.Configure(null);
        }

        return Report(checks, stdout, json);
    }

    /// <summary>
    /// Returns true whenever the library answered, even when it reported no version; only a load or
    /// entry-point failure returns false.
    /// </summary>
    private static bool CheckNative(List<DoctorCheck> checks)
    {
        try
        {
            // Reading the version is what triggers the native load, so a missing or
            // wrong-architecture library surfaces here as one of the caught exceptions.
            var version = Backends.Version;
            var commit = Backends.VersionCommit;
            checks.Add(string.IsNullOrEmpty(version)
                ? new DoctorCheck("native", DoctorStatus.Warn,
                    "the library loaded but reports no version")
                : new DoctorCheck("native", DoctorStatus.Ok,
                    string.IsNullOrEmpty(commit) ? $"transcribe.cpp {version}" : $"transcribe.cpp {version} ({commit})"));
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException
                                       or EntryPointNotFoundException)
        {
            checks.Add(new DoctorCheck("native", DoctorStatus.Fail,
                "not found; add the TranscribeCppSharp.Native package for this platform " +
                "(or set the native library on the loader's path)"));
            return false;
        }
    }

    private static void CheckAbi(List<DoctorCheck> checks)
    {
        try
        {
            // Building and disposing both parameter sets is the whole test; their constructors
            // throw InvalidOperationException or TranscribeException when the layouts disagree,
            // and the builders are not used further.
            using var runParams = new RunParamsBuilder();
            using var loadParams = new ModelLoadParamsBuilder();
            checks.Add(new DoctorCheck("abi", DoctorStatus.Ok,
                "RunParams and ModelLoadParams match the native library"));
        }
        catch (Exception e) when (e is InvalidOperationException or TranscribeException)
        {
            checks.Add(new DoctorCheck("abi", DoctorStatus.Fail,
                e.Message + " -- the wrapper and the native package are from different versions"));
        }
    }

    /// <summary>
    /// A missing tool is only a Warn, never a Fail, so it cannot change the exit code.
    /// </summary>
    private static void CheckTool(List<DoctorCheck> checks, string name, string why)
    {
        var path = FindOnPath(name);
        if (path is not null)
        {
            checks.Add(new DoctorCheck(name, DoctorStatus.Ok, path));
            return;
        }
        checks.Add(new DoctorCheck(name, DoctorStatus.Warn, $"not found on PATH; {why}"));
    }

    private static void CheckBackends(List<DoctorCheck> checks)
    {
        try
        {
            // Initialisation comes before enumeration so the device list reflects the default
            // backends.
            Backends.InitDefault();
            var devices = Backends.EnumerateDevices();
            if (devices.Count == 0)
            {
                checks.Add(new DoctorCheck("backends", DoctorStatus.Fail, "no compute device was reported"));
                return;
            }
            // "cpu" alone is a working configuration, not a broken one: a library built without
            // a GPU backend reports it, and the run still completes on the CPU.
            var names = new StringBuilder();
            foreach (var device in devices)
            {
                if (names.Length > 0)
                    names.Append(", ");
                names.Append(device.Name);
            }
            checks.Add(new DoctorCheck("backends", DoctorStatus.Ok, names.ToString()));
        }
        catch (Exception e) when (e is TranscribeException or DllNotFoundException
                                       or BadImageFormatException)
        {
            checks.Add(new DoctorCheck("backends", DoctorStatus.Fail, e.Message));
        }
    }

    /// <summary>
    /// Count and size the cached catalog models and, when asked, check each against its recorded sha256.
    /// </summary>
    private static void CheckCache(List<DoctorCheck> checks, bool verifyCache)
    {
        // Only catalog entries that ModelStore reports as cached are counted; any other files
        // under the cache root are not.
        var cached = ModelStore.Catalog.Where(ModelStore.IsCached).ToArray();
        long bytes = 0;
        foreach (var d in cached)
            bytes += ModelStore.CachedSize(d);

        checks.Add(new DoctorCheck(
            "cache", DoctorStatus.Ok,
            $"{ModelStore.CacheRoot()}: {cached.Length} model(s), {ModelSizeFormat.Format(bytes)}"));

        // Hashing reads every cached file in full, so it runs only on request.
        if (!verifyCache)
            return;

        if (cached.Length == 0)
        {
            // Say it ran and found nothing to do, rather than a silent omission.
            checks.Add(new DoctorCheck("cache-integrity", DoctorStatus.Ok, "nothing cached to verify"));
            return;
        }
        var mismatches = new List<string>();
        foreach (var d in cached)
        {
            // Sha256Of returns lowercase hex and the comparison ignores case, so a recorded hash
            // in either case matches.
            if (!string.Equals(Sha256Of(ModelStore.CachedPath(d)), d.Sha256, StringComparison.OrdinalIgnoreCase))
                mismatches.Add(d.Alias);
        }
        // Every mismatching alias is listed in the single cache-integrity line rather than one
        // line per model.
        checks.Add(mismatches.Count == 0
            ? new DoctorCheck("cache-integrity", DoctorStatus.Ok,
                $"{cached.Length} cached model(s) match their recorded sha256")
            : new DoctorCheck("cache-integrity", DoctorStatus.Fail,
                "these do not match their recorded sha256: " + string.Join(", ", mismatches) +
                " -- delete them with --remove-model and fetch again"));
    }

    /// <summary>
    /// Warn when the desktop app's settings, its transcript history or its log can be read by
    /// other local accounts.
    /// </summary>
    private static void CheckSavedData(List<DoctorCheck> checks)
    {
        if (OperatingSystem.IsWindows())
            return; // Unix mode bits do not describe a Windows ACL.

        // The settings, logs and history are taken to live beside the cache directory, under its
        // parent.
        var root = Path.GetDirectoryName(ModelStore.CacheRoot());
        var targets = new List<string>
        {
            Path.Combine(root, "ui-settings.json"),
            Path.Combine(root, "logs", "ui.log"),
        };
        var history = Path.Combine(root, "history");
        if (Directory.Exists(history))
        {
            targets.Add(history);
            targets.AddRange(Directory.EnumerateFiles(history, "*.json"));
        }
        // A file or folder that does not exist is dropped by IsReadableByOthers, so a fresh
        // install reports owner-only.
        var exposed = targets.Where(IsReadableByOthers).Select(Path.GetFileName).ToArray();
        checks.Add(exposed.Length == 0
            ? new DoctorCheck("privacy", DoctorStatus.Ok,
                "settings, history and log are owner-only")
            : new DoctorCheck("privacy", DoctorStatus.Warn,
                "readable by other local accounts: " + string.Join(", ", exposed)));
    }

    /// <summary>
    /// True only when the group-read or other-read bit is set; a missing path, Windows, or an I/O
    /// or access error all give false, so this check never fails the run.
    /// </summary>
    private static bool IsReadableByOthers(string path)
    {
        if (OperatingSystem.IsWindows())
            return false;
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;
            return (File.GetUnixFileMode(path) &
                    (UnixFileMode.OtherRead | UnixFileMode.GroupRead)) != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the process exit code: 1 when any check failed, else 0; warnings only change the
    /// closing sentence.
    /// </summary>
    private static int Report(List<DoctorCheck> checks, TextWriter stdout, bool json)
    {
        var failed = checks.Any(c => c.Status == DoctorStatus.Fail);
        var warnings = checks.Count(c => c.Status == DoctorStatus.Warn);

        if (json)
        {
            var document = new
            {
                tool = TranscribeCommand.ToolVersion,
                ok = !failed,
                checks = checks.Select(c => new
                {
                    name = c.Name,
                    status = c.Status.ToString().ToLowerInvariant(),
                    detail = c.Detail,
                }),
            };
            stdout.WriteLine(JsonSerializer.Serialize(document, Json));
        }
        else
        {
            // The longest name sets the column width; the mark is padded to five characters, so
            // with width 8 a line reads "warn  ffplay    not found on PATH; ...".
            var width = checks.Max(c => c.Name.Length);
            foreach (var check in checks)
            {
                // Any status other than Ok or Warn prints as fail.
                var mark = check.Status switch
                {
                    DoctorStatus.Ok => "ok",
                    DoctorStatus.Warn => "warn",
                    _ => "fail",
                };
                stdout.WriteLine($"{mark,-5} {check.Name.PadRight(width)}  {check.Detail}");
            }
            stdout.WriteLine();
            stdout.WriteLine(failed
                ? "at least one check failed; see the lines above"
                : warnings == 0
                    ? "all checks passed"
                    : $"{warnings.ToString(CultureInfo.InvariantCulture)} warning(s); nothing blocking");
        }

        return failed ? 1 : 0;
    }

    /// <summary>
    /// Directories are tried in PATH order and the first one holding the file wins; empty entries
    /// are skipped, and no execute permission is checked.
    /// </summary>
    private static string? FindOnPath(string name)
    {
        // Windows resolves ".exe"; the other platforms run the bare name on the PATH.
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, exe);
            if (File.Exists(candidate))
                return candidate;
        }
        return null;
    }

    private static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Lowercase hex, 64 characters for a SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
