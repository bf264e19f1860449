/*
 * Owns a native session pointer as a SafeHandle; zero is invalid, and any other value goes to
 * NativeMethods.SessionFree at most once.
 */
using System.Runtime.InteropServices;

namespace TranscribeCppSharp.Interop;

public sealed class SessionHandle : SafeHandle
{
    public SessionHandle() : base(IntPtr.Zero, ownsHandle: true) { }
    public SessionHandle(nint handle) : base(IntPtr.Zero, ownsHandle: true) => SetHandle(handle);

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        NativeMethods.SessionFree(handle);
        return true;
    }

    public static readonly SessionHandle Null = new (IntPtr.Zero);

    public static implicit operator nint(SessionHandle h) => h.handle;
    /// <summary>
    /// Each cast creates a new owner, so casting one pointer twice yields two handles that both
    /// free it.
    /// </summary>
    public static explicit operator SessionHandle(nint v) => new (v);

    public override string ToString() => $"SessionHandle(0x{handle:X})";
}
