/*
 * Runs a line-based worker: it loads the model named after --worker, opens one session and prints
 * READY, then answers each stdin line "ASR\tREQ\t" plus base64 PCM with one OK or ERR line. Exit
 * codes are 2 for bad arguments, 3 for startup failure and 0 at end of input.
 */
using System;
using System.IO;
using System.Text;
using TranscribeCppSharp;
internal static class Program {
    static void Reply(string kind, string text) {
        Console.Out.Write("ASR\t" + kind);
        // READY has no payload; other replies base64 their UTF-8 text, so tabs or newlines in it
        // cannot break the line framing.
        if (kind != "READY") Console.Out.Write('\t' + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        Console.Out.WriteLine();
        Console.Out.Flush();
    }
    public static int Main(string[] args) {
        if (args.Length != 2 || args[0] != "--worker" || !File.Exists(args[1])) { Console.Error.WriteLine("Model path missing"); return 2; }
        try {
            Backends.InitDefault();
            using Model m = Model.Load(args[1]);
            using Session s = m.CreateSession();
            Reply("READY", "");
            string? x; while ((x = Console.ReadLine()) != null) {
                if (!x.StartsWith("ASR\tREQ\t", StringComparison.Ordinal)) { Reply("ERR", "bad_request"); continue; }
                try {
                    // Offset 8 skips the request prefix. Each sample is two bytes, so odd lengths
                    // are rejected and the size limits allow 3200 to 320000 samples.
                    byte[] b = Convert.FromBase64String(x.Substring(8)); if (b.Length < 6400 || b.Length > 640000 || b.Length % 2 != 0) { Reply("ERR", "bad_pcm"); continue; }
                    // Reads signed 16-bit little-endian samples; bytes 0x00 0x80 give -32768,
                    // which scales to -1.0f.
                    float[] p = new float[b.Length / 2]; for (int i = 0; i < p.Length; i++) { short v = (short)(b[2*i] | b[2*i+1] << 8); p[i] = v / 32768f; }
                    var r = s.Run(p); Reply("OK", r.FullText ?? "");
                } catch (Exception hidden) { Console.Error.WriteLine(hidden.GetType().Name); Reply("ERR", "decode_failed"); }
            }
            return 0;
        } catch (Exception e) { Console.Error.WriteLine("Model startup failed: " + e.GetType().Name + " " + e.Message); return 3; }
    }
}
