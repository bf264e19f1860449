using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// The native library's version and its compute backends.
/// </summary>
public static class Backends
{
    /// <summary>
    /// A null pointer from the native side gives an empty string.
    /// </summary>
    public static string Version => Marshal.PtrToStringUTF8(NativeMethods.Version()) ?? string.Empty;

    public static string VersionCommit => Marshal.PtrToStringUTF8(NativeMethods.VersionCommit()) ?? string.Empty;

    public static void InitDefault() => TranscribeException.Check(NativeMethods.InitBackendsDefault());

    /// <summary>
    /// The compute devices that the initialised backends report.
    /// </summary>
    public static unsafe IReadOnlyList<Device> EnumerateDevices()
    {
        var devices = new List<Device>();
        // Devices are indexed from 0 to count - 1.
        var count = NativeMethods.DeviceCount();
        for (var i = 0; i < count; i++)
        {
            // The size field holds the managed struct's size and is set before the native call
            // fills in the rest.
            var info = new DeviceInfo { structSize = (ulong)sizeof(DeviceInfo) };
            TranscribeException.Check(NativeMethods.DeviceGetInfo(NativeMethods.DeviceGet(i), (nint)(&info)));
            devices.Add(new Device(Marshal.PtrToStringUTF8(info.name) ?? string.Empty));
        }
        return devices;
    }

    public sealed record Device(string Name);
}
