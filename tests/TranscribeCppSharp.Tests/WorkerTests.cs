/*
 * Starts the worker executable with a model path and talks to it over standard streams. Each
 * request is one tab-separated line of ASR, REQ and the base64 of 16-bit PCM bytes, and each reply
 * carries base64 UTF-8 text in its third field. RunWorker writes every request, closes stdin, and
 * reads all the output before waiting for the exit.
 */
using System.Diagnostics;
using System.Text;

namespace TranscribeCppSharp.Tests;

public class WorkerTests
{
    private static (int Exit, string[] Out, string Err) RunWorker(string model, params string[] requests)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TranscribeCppSharp.Worker"), ["--worker", model])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var worker = Process.Start(start)!;
        foreach (var request in requests)
            worker.StandardInput.WriteLine(request);
        worker.StandardInput.Close();
        var stdout = worker.StandardOutput.ReadToEnd();
        var stderr = worker.StandardError.ReadToEnd();
        worker.WaitForExit();
        return (worker.ExitCode, stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries), stderr);
    }

    private static string Request(short[] samples) => "ASR\tREQ\t" + Convert.ToBase64String(Tones.Bytes(samples));

    private static string Text(string reply) => Encoding.UTF8.GetString(Convert.FromBase64String(reply.Split('\t')[2]));

    [Fact]
    public void Worker_answers_each_request_line()
    {
        // Four requests give five replies: READY first, then two transcripts, bad_request for a
        // line that is no request, and bad_pcm for the 3199-sample request.
        var (exit, replies, _) = RunWorker(Tones.Model("asr"),
            Request(Tones.Samples(440)), Request(Tones.Samples(880)), "hello", Request(new short[3199]));

        Assert.Equal(0, exit);
        Assert.Equal(5, replies.Length);
        Assert.Equal("ASR\tREADY", replies[0]);
        Assert.StartsWith("ASR\tOK\t", replies[1]);
        Assert.Equal("tone 440 Hz", Text(replies[1]));
        Assert.Equal("tone 880 Hz", Text(replies[2]));
        Assert.StartsWith("ASR\tERR\t", replies[3]);
        Assert.Equal("bad_request", Text(replies[3]));
        Assert.Equal("bad_pcm", Text(replies[4]));
    }

    [Fact]
    public void Worker_refuses_a_missing_model_and_a_file_that_is_no_model()
    {
        // A missing model exits 2. A file without roles exits 3 with no reply lines, not even
        // READY.
        Assert.Equal(2, RunWorker(Path.Combine(AppContext.BaseDirectory, "missing.model")).Exit);

        var notModel = Path.GetTempFileName();
        File.WriteAllText(notModel, "no roles here\n");
        var (exit, replies, stderr) = RunWorker(notModel);
        Assert.Equal(3, exit);
        Assert.Empty(replies);
        Assert.Contains("Model startup failed", stderr);
    }
}
