/*
 * Owns a native model pointer as a SafeHandle, treating zero as invalid and passing any other
 * value to NativeMethods.ModelFree at most once when released.
 */
using System.Runtime.InteropServices;

namespace TranscribeCppSharp.Interop;

public sealed class ModelHandle : SafeHandle
{
    public ModelHandle() : base(IntPtr.Zero, ownsHandle: true) { }
    public ModelHandle(nint handle) : base(IntPtr.Zero, ownsHandle: true) => SetHandle(handle);

    public override bool IsInvalid => handle == IntPtr.Zero;

    protected override bool ReleaseHandle()
    {
        NativeMethods.ModelFree(handle);
        return true;
    }

    /// <summary>
    /// Wraps zero, so disposing it never reaches ModelFree.
    /// </summary>
    public static readonly ModelHandle Null = new (IntPtr.Zero);

    /// <summary>
    /// Reads the raw field without adding a reference, so the handle object must stay alive while
    /// the value is used.
    /// </summary>
    public static implicit operator nint(ModelHandle h) => h.handle;
    public static explicit operator ModelHandle(nint v) => new (v);

    public override string ToString() => $"ModelHandle(0x{handle:X})";
}
