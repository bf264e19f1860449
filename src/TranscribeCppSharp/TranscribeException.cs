using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// A native call returned a status other than StatusOk; the message is the library's own text for
/// that status.
/// </summary>
public sealed class TranscribeException : Exception
{
    public TranscribeException(Status status)
        : base(Marshal.PtrToStringUTF8(NativeMethods.StatusString((int)status)) ?? status.ToString())
    {
    }

    internal static void Check(Status status)
    {
        if (status != Status.StatusOk)
            throw new TranscribeException(status);
    }
}
