/*
 * Test helpers that run the command in-process with captured output, plus a loopback HTTP host
 * that serves model files. A module initializer points XDG_DATA_HOME at a fresh temporary folder
 * before any test runs. Parallel tests are turned off for the whole assembly, so tests that change
 * the model-host variable, the current directory or PATH never overlap.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TranscribeCppSharp.Cli;
using TranscribeCppSharp.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TranscribeCppSharp.Tests;

/// <summary>
/// Runs the program as Program.cs does, with the per-user data folder in a temporary folder of
/// its own.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Runs once when the test assembly loads, so the per-user data folder starts out empty for the
    /// whole run.
    /// </summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("transcribe-data").FullName);

    internal static (int Exit, string Out, string Err) Run(params string[] args)
    {
        var stdout = new StringWriter();
        var stderr = new StringWriter();
        var exit = TranscribeCommand.Run(args, stdout, stderr);
        return (exit, stdout.ToString(), stderr.ToString());
    }

    internal static void EmptyCache()
    {
        if (Directory.Exists(ModelStore.CacheRoot()))
            Directory.Delete(ModelStore.CacheRoot(), recursive: true);
    }

    internal static string TwoTonesWav() => Tones.Wav(Path.Combine(Path.GetTempPath(), "two-tones.wav"), 1, 440, 880);
}

/// <summary>
/// A model host on loopback serving the files of one folder, named by the environment variable
/// for as long as it lives.
/// </summary>
internal sealed class ModelHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    internal ModelHost(string folder)
    {
        _folder = folder;
        // Binding to port 0 lets the OS choose a free port, which is released and then given to
        // HttpListener as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Serve();
        Environment.SetEnvironmentVariable(ModelStore.HostVariable, $"http://127.0.0.1:{port}");
    }

    internal int Requests { get; private set; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            Requests++;
            // Only the last segment of the request path is kept, so /a/b/x.model is served from
            // folder/x.model.
            var file = Path.Combine(_folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
            if (File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Clearing the variable means that later runs without a host cannot fetch an alias.
        Environment.SetEnvironmentVariable(ModelStore.HostVariable, null);
        _listener.Close();
    }
}
