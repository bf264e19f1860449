using TranscribeCppSharp.Interop;

namespace TranscribeCppSharp;

/// <summary>
/// A loaded model. Its roles say which sessions it can create; each session must be disposed
/// before the model.
/// </summary>
public sealed class Model : IDisposable
{
    private readonly ModelHandle _handle;

    private Model(ModelHandle handle) => _handle = handle;

    public static Model Load(string path)
    {
        using var loadParams = new ModelLoadParamsBuilder();
        TranscribeException.Check(NativeMethods.ModelLoad(path, loadParams.Handle, out var model));
        return new Model(new ModelHandle(model));
    }

    /// <summary>The model's roles, OR-ed together.</summary>
    public Role Roles => (Role)NativeMethods.ModelRoles(_handle);

    public Session CreateSession() => new(new SessionHandle(Open(NativeMethods.SessionInit)));

    public DiarizeSession CreateDiarizeSession() => new(Open(NativeMethods.DiarizeSessionInit));

    public LangIdSession CreateLangIdSession() => new(Open(NativeMethods.LangidSessionInit));

    public unsafe VadSession CreateVadSession()
    {
        var info = new VadInfo { structSize = (ulong)sizeof(VadInfo) };
        TranscribeException.Check(NativeMethods.VadGetInfo(_handle, (nint)(&info)));
        return new VadSession(Open(NativeMethods.VadSessionInit), info.sampleRate);
    }

    /// <summary>Runs one of the *_session_init imports with default session parameters.</summary>
    private unsafe nint Open(Func<nint, nint, nint, Status> init)
    {
        nint session = 0;
        TranscribeException.Check(init(_handle, 0, (nint)(&session)));
        return session;
    }

    public void Dispose() => _handle.Dispose();
}
