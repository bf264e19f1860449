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
    /// it.
    /// </summary>
    public static void Configure(Action<LogLevel, string>? sink)
    {
        LogCallback? callback = sink is null ? null : (level, message, _) => sink((LogLevel)(int)level, message);
        NativeMethods.LogSet(callback!, 0);
        s_callback = callback;
    }
}
