using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// The severity of a native log message. The values are the native ones, so a level passes
/// through by a cast.
/// </summary>
public enum LogLevel
{
    Info = 1,
    Warn = 2,
    Error = 3,
    Debug = 4,
}

/// <summary>
/// Routes the native library's log messages to a managed sink.
/// </summary>
public static class Log
{
    /// <summary>
    /// The installed callback, held here so the garbage collector keeps it alive for as long as
    /// the native side may call it.
    /// </summary>
    private static LogCallback? s_callback;

    /// <summary>
    /// Installs <paramref name="sink"/> as the receiver of every native log message; null clears
    /// it. Without a loadable library there is nothing to log, so nothing is installed and the
    /// library's next call reports why.
    /// </summary>
    public static void Configure(Action<LogLevel, string>? sink)
    {
        LogCallback? callback = sink is null ? null : (level, message, _) => sink((LogLevel)(int)level, message);
        try
        {
            NativeMethods.LogSet(callback!, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            return;
        }
        s_callback = callback;
    }
}
