using System.Runtime.InteropServices;
using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// Native parameter structs, allocated at the size that the loaded library reports and checked
/// against their AbiLayout entry first.
/// </summary>
internal static class AbiStructs
{
    internal static unsafe nint Allocate(AbiStruct which, string layoutName)
    {
        ulong size = NativeMethods.AbiStructSize(which);
        ulong align = NativeMethods.AbiStructAlign(which);
        var expected = AbiLayout.All.First(e => e.Name == layoutName);
        if (size != expected.Size || align != expected.Align)
        {
            throw new InvalidOperationException(
                $"{layoutName} is {size} bytes aligned to {align} in the native library, " +
                $"{expected.Size} bytes aligned to {expected.Align} in this binding");
        }
        return (nint)NativeMemory.AllocZeroed((nuint)size);
    }
}

/// <summary>
/// The native ModelLoadParams, at the library's defaults.
/// </summary>
public sealed class ModelLoadParamsBuilder : IDisposable
{
    public ModelLoadParamsBuilder()
    {
        Handle = AbiStructs.Allocate(AbiStruct.AbiModelLoadParams, nameof(ModelLoadParams));
        NativeMethods.ModelLoadParamsInit(Handle);
    }

    internal nint Handle { get; private set; }

    public unsafe void Dispose()
    {
        NativeMemory.Free((void*)Handle);
        Handle = 0;
    }
}

/// <summary>
/// The native RunParams for an ASR run. Strings set here are copied to UTF-8 and kept alive until
/// the builder is disposed.
/// </summary>
public sealed class RunParamsBuilder : IDisposable
{
    private readonly List<nint> _strings = [];

    public RunParamsBuilder()
    {
        Handle = AbiStructs.Allocate(AbiStruct.AbiRunParams, nameof(RunParams));
        NativeMethods.RunParamsInit(Handle);
    }

    internal nint Handle { get; private set; }

    /// <summary>The language code to transcribe in, or "auto" to let the model detect it.</summary>
    public unsafe RunParamsBuilder SetLanguage(string language)
    {
        var text = Marshal.StringToCoTaskMemUTF8(language);
        _strings.Add(text);
        ((RunParams*)Handle)->language = text;
        return this;
    }

    public unsafe RunParamsBuilder SetDiarize(DiarizeMode mode)
    {
        ((RunParams*)Handle)->diarize = mode;
        return this;
    }

    public unsafe void Dispose()
    {
        foreach (var text in _strings)
            Marshal.FreeCoTaskMem(text);
        _strings.Clear();
        NativeMemory.Free((void*)Handle);
        Handle = 0;
    }
}
