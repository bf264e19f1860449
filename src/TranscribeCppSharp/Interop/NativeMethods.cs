/*
 * Declares the native transcription API as source-generated [LibraryImport] stubs and controls
 * which copy of the native library those stubs bind to. The first access to any static member runs
 * the field initializers, which read the expected version and the host RID, and then the static
 * constructor, which registers ResolveNativeLibrary for this assembly. The first native call then
 * asks that resolver for "transcribe". The resolver walks EnumerateCandidates in order, hands each
 * path to TryLoadAccepted, and returns the first accepted handle or throws with text from
 * BuildNotFoundMessage. Most imports pass raw pointers to caller-owned structs and return native
 * strings as pointers, so allocation and conversion are left to the callers.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace TranscribeCppSharp.Interop;

// P/Invoke surface of the transcribe native library: foundation functions first, then the model,
// session, batch, stream, diarize, language-ID, VAD and model-specific extension sections.
//
// `ResolveNativeLibrary` (below, wired in by the static constructor) pins which `transcribe` native
// library loads. It probes candidates beside the app, under its runtimes/<rid>/native folders and in
// the NuGet packages folder, loads each by absolute path, and accepts it only if its reported version
// matches the one this assembly expects.
internal static partial class NativeMethods
{
    /// <summary>
    /// The same constant is both the import target of every stub below and the name
    /// ResolveNativeLibrary filters on, so the two always agree; only ModelLoad takes a string
    /// argument, so the UTF-8 marshalling setting repeated on each import only changes how that one
    /// path is passed.
    /// </summary>
    private const string LibName = "transcribe";

    // Expected native library version, read from the assembly's "TranscribeNativeVersion" metadata.
    // Empty when none is stamped. <see cref="ResolveNativeLibrary"/> compares this against each
    // candidate's reported version before accepting it.
    internal static readonly string ExpectedNativeVersion = ReadExpectedNativeVersion();

    // Runtime identifier for the current OS/architecture. Only used to make a failure message
    // actionable ("add package X for <RID>"); the probe itself matches against whatever RIDs exist on disk.
    internal static readonly string SupportedRid = GetSupportedRid();

    // The path ResolveNativeLibrary actually loaded.
    internal static string? LoadedNativeLibraryPath { get; private set; }

    // The loaded library's own version, read via its transcribe_version export. Only set when an
    // expected version is known.
    internal static string? LoadedNativeVersion { get; private set; }

    // Foundation

    [LibraryImport(LibName, EntryPoint = "transcribe_status_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint StatusString(int status);

    /// <summary>
    /// Returns a pointer to a UTF-8 string rather than a managed string, so callers convert it
    /// themselves, for example with Marshal.PtrToStringUTF8. ReadNativeVersion calls the same
    /// export without going through this stub.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_version", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint Version();

    [LibraryImport(LibName, EntryPoint = "transcribe_version_commit", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint VersionCommit();

    /// <summary>
    /// The delegate is turned into a native function pointer for the call, and userdata is an
    /// opaque value the library can hand back. If the library keeps the pointer after returning,
    /// the caller must keep the delegate referenced, or the garbage collector can reclaim it while
    /// native code still calls it.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_log_set", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LogSet(LogCallback cb, nint userdata);

    /// <summary>
    /// Reports the native size of the struct named by `which` as a pointer-sized unsigned value.
    /// The _init functions in this class write into caller-supplied memory, so it has to be large
    /// enough for the struct being filled.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_abi_struct_size", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nuint AbiStructSize(AbiStruct which);

    /// <summary>
    /// Companion to AbiStructSize, giving the native alignment of the same struct so that
    /// caller-allocated buffers can be aligned to match.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_abi_struct_align", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nuint AbiStructAlign(AbiStruct which);

    /// <summary>
    /// The minimum size is a 64-bit value on every platform, unlike the pointer-sized results of
    /// AbiStructSize and AbiStructAlign.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_ext_check", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status ExtCheck(nint ext, uint expectedKind, ulong minSize);

    /// <summary>
    /// UnmanagedType.U1 reads the native result as a single byte, where zero means false. The other
    /// bool-returning imports in this class use the same setting for the same reason.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_accepts_ext_kind", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ModelAcceptsExtKind(nint model, ExtSlot slot, uint kind);

    /// <summary>
    /// Sets up backends with default settings. InitBackendsEx is the variant that takes a params
    /// struct.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_init_backends_default", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status InitBackendsDefault();

    /// <summary>
    /// Writes default values into the struct at p. The caller allocates that memory, adjusts fields
    /// as needed, and then passes the same pointer to InitBackendsEx.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_backend_init_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void BackendInitParamsInit(nint p);

    [LibraryImport(LibName, EntryPoint = "transcribe_init_backends_ex", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status InitBackendsEx(nint @params);

    /// <summary>
    /// The result comes back as a raw 32-bit value; this class gives it no further meaning.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_allowed_backends", StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint AllowedBackends();

    /// <summary>
    /// Asks about a single backend kind, unlike AllowedBackends, which returns one value for all of
    /// them.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_backend_available", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool BackendAvailable(BackendRequest kind);

    /// <summary>
    /// Gives the count that bounds the index accepted by DeviceGet.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_device_count", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int DeviceCount();

    /// <summary>
    /// Returns an opaque device handle that can be passed to DeviceGetInfo.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_device_get", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint DeviceGet(int index);

    /// <summary>
    /// Prepares the output struct that DeviceGetInfo then fills. The caller provides the memory, as
    /// with the other _init functions.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_device_info_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DeviceInfoInit(nint p);

    [LibraryImport(LibName, EntryPoint = "transcribe_device_get_info", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DeviceGetInfo(nint device, nint @out);

    // Model

    /// <summary>
    /// The path is marshalled as UTF-8. On success the caller owns the model and frees it through
    /// ModelFree.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_load", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status ModelLoad(string path, nint @params, out nint model);

    /// <summary>
    /// Returns the device handle for a loaded model, which can go to DeviceGetInfo just like a
    /// handle from DeviceGet.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_device", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ModelDevice(nint model);

    /// <summary>
    /// Fills the load-params struct that ModelLoad takes as its second argument.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_load_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void ModelLoadParamsInit(nint @params);

    /// <summary>
    /// Fills the params struct that SessionInit takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_session_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SessionParamsInit(nint @params);

    /// <summary>
    /// Fills the run params that Run, RunBatch and StreamBegin take.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_run_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void RunParamsInit(nint @params);

    /// <summary>
    /// Prepares the struct that ModelGetCapabilities writes into.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_capabilities_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void CapabilitiesInit(nint @out);

    /// <summary>
    /// Returns the model's roles as a raw 32-bit value that this class does not decode.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_roles", StringMarshalling = StringMarshalling.Utf8)]
    public static partial uint ModelRoles(nint model);

    /// <summary>
    /// Writes into caller memory that CapabilitiesInit has prepared, and reports the outcome as a
    /// Status.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_get_capabilities", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status ModelGetCapabilities(nint model, nint outCaps);

    /// <summary>
    /// Answers for a single Feature value, while ModelGetCapabilities fills a whole struct at once.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_supports", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool ModelSupports(nint model, Feature feature);

    /// <summary>
    /// This and the next two imports return native string pointers that the caller converts; this
    /// class never frees them.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_arch_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ModelArchString(nint model);

    /// <summary>
    /// Same pointer convention as ModelArchString.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_variant_string", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ModelVariantString(nint model);

    /// <summary>
    /// Returns a string pointer, not a BackendRequest value, so it is converted like the other name
    /// strings.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_backend", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint ModelBackend(nint model);

    /// <summary>
    /// Ends the ownership that a successful ModelLoad hands to the caller.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_model_free", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void ModelFree(nint model);

    // Session and synchronous inference

    [LibraryImport(LibName, EntryPoint = "transcribe_session_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status SessionInit(nint model, nint @params, nint outSession);

    /// <summary>
    /// Releases what SessionInit produced. SessionInit takes its output location as a raw pointer
    /// to caller memory rather than an out parameter as ModelLoad does, so the caller reads the
    /// session handle back from that memory.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_session_free", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SessionFree(nint session);

    /// <summary>
    /// Takes a session handle like SessionFree does; this class gives no further detail on how the
    /// two differ.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_close", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void Close(nint session);

    /// <summary>
    /// Goes from a session handle back to the model handle it was created with.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_get_model", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint GetModel(nint session);

    /// <summary>
    /// The generated stub pins the span for the duration of the call and passes only its address.
    /// The native side sees nSamples, not the span length, so nSamples must not exceed pcm.Length.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_run", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status Run(nint session, ReadOnlySpan<float> pcm, int nSamples, nint @params);

    /// <summary>
    /// Unlike Run, both pcm and nSamples are plain pointers, so the caller must allocate and pin
    /// whatever they point at; n is the number of entries.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_run_batch", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status RunBatch(nint session, nint pcm, nint nSamples, int n, nint @params);

    /// <summary>
    /// Lifetime works as in LogSet: if native code keeps the function pointer, the delegate has to
    /// stay referenced for as long as the session can call it. DiarizeSetAbortCallback,
    /// LangidSetAbortCallback and VadSetAbortCallback follow the same pattern.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_set_abort_callback", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SetAbortCallback(nint session, AbortCallback cb, nint userData);

    /// <summary>
    /// Queried after a run; the bool is read as one byte.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_was_aborted", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool WasAborted(nint session);

    /// <summary>
    /// Same one-byte bool convention as WasAborted.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_was_truncated", StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static partial bool WasTruncated(nint session);

    /// <summary>
    /// Prepares the struct that SessionGetLimits fills.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_session_limits_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SessionLimitsInit(nint @out);

    /// <summary>
    /// Writes limits into caller memory prepared by SessionLimitsInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_session_get_limits", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status SessionGetLimits(nint session, nint @out);

    // Streams

    [LibraryImport(LibName, EntryPoint = "transcribe_stream_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void StreamParamsInit(nint @params);

    /// <summary>
    /// Prepares the update struct that StreamFeed and StreamFinalize take as their last argument.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_update_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void StreamUpdateInit(nint @out);

    /// <summary>
    /// Prepares the struct that StreamGetText writes into.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_text_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void StreamTextInit(nint @out);

    /// <summary>
    /// Fills caller memory prepared by StreamTextInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_get_text", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status StreamGetText(nint session, nint @out);

    /// <summary>
    /// Takes two separate params structs, one filled by RunParamsInit and one by StreamParamsInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_begin", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status StreamBegin(nint session, nint runParams, nint streamParams);

    /// <summary>
    /// The same span rules as Run apply: the span is pinned only during the call, and the native
    /// side relies on nSamples.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_feed", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status StreamFeed(nint session, ReadOnlySpan<float> pcm, int nSamples, nint update);

    /// <summary>
    /// Writes its result into an update struct, just as StreamFeed does.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_finalize", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status StreamFinalize(nint session, nint update);

    /// <summary>
    /// Returns nothing, so success or failure cannot be observed from this call.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_reset", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void StreamReset(nint session);

    /// <summary>
    /// Returns a StreamState value directly instead of a Status.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_get_state", StringMarshalling = StringMarshalling.Utf8)]
    public static partial StreamState StreamGetState(nint session);

    /// <summary>
    /// Returns the revision as a plain int.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_revision", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int StreamRevision(nint session);

    /// <summary>
    /// The counts from this and the next two imports are plain ints read directly from the session.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_n_committed_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int StreamNCommittedSegments(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_stream_n_committed_words", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int StreamNCommittedWords(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_stream_n_committed_tokens", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int StreamNCommittedTokens(nint session);

    /// <summary>
    /// Returns a stored status for the session, not the outcome of this call, so it can be read
    /// after calls such as StreamReset that return nothing.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_stream_last_status", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status StreamLastStatus(nint session);

    // Timings and results

    [LibraryImport(LibName, EntryPoint = "transcribe_timings_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void TimingsInit(nint @out);

    /// <summary>
    /// Writes into caller memory prepared by TimingsInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_get_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetTimings(nint session, nint outTimings);

    /// <summary>
    /// Hands printing to the native library; nothing is returned to managed code.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_print_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void PrintTimings(nint session);

    /// <summary>
    /// Returns nothing, so the reset cannot be checked from here.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_reset_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void ResetTimings(nint session);

    /// <summary>
    /// This and RawText return native string pointers for the caller to convert, like the other
    /// text accessors.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_full_text", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint FullText(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_raw_text", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint RawText(nint session);

    /// <summary>
    /// Returns a TimestampKind directly instead of a Status.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_returned_timestamp_kind", StringMarshalling = StringMarshalling.Utf8)]
    public static partial TimestampKind ReturnedTimestampKind(nint session);

    /// <summary>
    /// Gives the count that bounds the index i passed to GetSegment; NWords and NTokens play the
    /// same role for GetWord and GetToken.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_n_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int NSegments(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_n_words", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int NWords(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_n_tokens", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int NTokens(nint session);

    /// <summary>
    /// Returns a string pointer that the caller converts.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_detected_language", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint DetectedLanguage(nint session);

    /// <summary>
    /// This and the next two imports prepare the output structs for GetSegment, GetWord and
    /// GetToken.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_segment_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SegmentInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_word_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void WordInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_token_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void TokenInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_get_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetSegment(nint session, int i, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_get_word", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetWord(nint session, int i, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_get_token", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetToken(nint session, int i, nint @out);

    /// <summary>
    /// Prepares the struct that GetSpeakerSegment fills.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_speaker_segment_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SpeakerSegmentInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_n_speaker_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int NSpeakerSegments(nint session);

    /// <summary>
    /// i is bounded by NSpeakerSegments.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_get_speaker_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetSpeakerSegment(nint session, int i, nint @out);

    // Batch results

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_n_results", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int BatchNResults(nint session);

    /// <summary>
    /// Throughout the batch section, i selects one batch result, bounded by BatchNResults. This
    /// call gives the status of that single item, separate from the Status that RunBatch itself
    /// returned.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_status", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchStatus(nint session, int i);

    /// <summary>
    /// Returns the same kind of string pointer as FullText, but for one batch item.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_full_text", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint BatchFullText(nint session, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_raw_text", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint BatchRawText(nint session, int i);

    /// <summary>
    /// Returns a per-item TimestampKind directly.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_returned_timestamp_kind", StringMarshalling = StringMarshalling.Utf8)]
    public static partial TimestampKind BatchReturnedTimestampKind(nint session, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_detected_language", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint BatchDetectedLanguage(nint session, int i);

    /// <summary>
    /// The per-item counts from this and the next two imports bound j in BatchGetSegment,
    /// BatchGetWord and BatchGetToken.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_n_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int BatchNSegments(nint session, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_n_words", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int BatchNWords(nint session, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_n_tokens", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int BatchNTokens(nint session, int i);

    /// <summary>
    /// Takes two indexes: i picks the batch item and j picks the segment within it.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_get_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchGetSegment(nint session, int i, int j, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_get_word", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchGetWord(nint session, int i, int j, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_get_token", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchGetToken(nint session, int i, int j, nint @out);

    /// <summary>
    /// Bounds j for BatchGetSpeakerSegment.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_n_speaker_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int BatchNSpeakerSegments(nint session, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_batch_get_speaker_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchGetSpeakerSegment(nint session, int i, int j, nint @out);

    /// <summary>
    /// Gives the timings for one batch item, written into caller memory.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_batch_get_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status BatchGetTimings(nint session, int i, nint @out);

    // Diarize

    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_info_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DiarizeInfoInit(nint @out);

    /// <summary>
    /// Prepares the params that DiarizeSessionInit takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_session_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DiarizeSessionParamsInit(nint @params);

    /// <summary>
    /// Prepares the params that DiarizeRun takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DiarizeParamsInit(nint @params);

    /// <summary>
    /// Takes the model handle, not a session handle.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_get_info", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DiarizeGetInfo(nint model, nint @out);

    /// <summary>
    /// Like SessionInit, the output session handle is written through a raw pointer to caller
    /// memory.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_session_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DiarizeSessionInit(nint model, nint @params, nint outSession);

    /// <summary>
    /// Releases what DiarizeSessionInit produced; SessionFree is not used for diarize sessions.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_session_free", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DiarizeSessionFree(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_set_abort_callback", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void DiarizeSetAbortCallback(nint session, AbortCallback cb, nint userData);

    /// <summary>
    /// The same span rules as Run apply here.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_run", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DiarizeRun(nint session, ReadOnlySpan<float> pcm, int nSamples, nint @params);

    /// <summary>
    /// Gives the count that bounds i in DiarizeGetSegment.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_n_segments", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int DiarizeNSegments(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_get_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DiarizeGetSegment(nint session, int i, nint @out);

    /// <summary>
    /// Writes diarize-session timings into caller memory.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_diarize_get_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status DiarizeGetTimings(nint session, nint @out);

    // Language ID

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_info_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidInfoInit(nint @out);

    /// <summary>
    /// Prepares the params that LangidSessionInit takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_session_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidSessionParamsInit(nint @params);

    /// <summary>
    /// Prepares the params that LangidRun takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidParamsInit(nint @params);

    /// <summary>
    /// This and LangidCandidateInit prepare the output structs for LangidGetResult and
    /// LangidGetCandidate.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_result_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidResultInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_candidate_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidCandidateInit(nint @out);

    /// <summary>
    /// Takes the model handle, as DiarizeGetInfo does.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_get_info", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidGetInfo(nint model, nint @out);

    /// <summary>
    /// Returns a native string pointer for the label at index i, read from the model rather than
    /// from a session.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_label_code", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint LangidLabelCode(nint model, int i);

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_label_name", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint LangidLabelName(nint model, int i);

    /// <summary>
    /// The output handle is written through a raw pointer, as with the other session initializers.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_session_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidSessionInit(nint model, nint @params, nint outSession);

    /// <summary>
    /// Releases what LangidSessionInit produced.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_session_free", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidSessionFree(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_set_abort_callback", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void LangidSetAbortCallback(nint session, AbortCallback cb, nint userData);

    /// <summary>
    /// The same span rules as Run apply here.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_run", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidRun(nint session, ReadOnlySpan<float> pcm, int nSamples, nint @params);

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_get_result", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidGetResult(nint session, nint @out);

    /// <summary>
    /// i selects one candidate from the last run.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_langid_get_candidate", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidGetCandidate(nint session, int i, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_langid_get_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status LangidGetTimings(nint session, nint @out);

    // Model-specific extension init

    [LibraryImport(LibName, EntryPoint = "transcribe_moonshine_streaming_stream_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void MoonshineStreamingStreamExtInit(nint ext);

    /// <summary>
    /// Each of these extension initializers fills caller memory with defaults for one specific
    /// model family and returns nothing.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_parakeet_stream_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void ParakeetStreamExtInit(nint ext);

    /// <summary>
    /// Initializes the buffered variant, which uses its own extension struct separate from
    /// ParakeetStreamExtInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_parakeet_buffered_stream_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void ParakeetBufferedStreamExtInit(nint ext);

    /// <summary>
    /// Fills the extension struct for diarization rather than for streaming.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_sortformer_diarize_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void SortformerDiarizeExtInit(nint ext);

    // VAD

    [LibraryImport(LibName, EntryPoint = "transcribe_vad_info_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadInfoInit(nint @out);

    /// <summary>
    /// Prepares the params that VadSessionInit takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_session_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadSessionParamsInit(nint @params);

    /// <summary>
    /// Prepares the params that VadRun takes.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_params_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadParamsInit(nint @params);

    /// <summary>
    /// This and VadSegmentInit prepare the output structs for VadGetResult and VadGetSegment.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_result_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadResultInit(nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_vad_segment_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadSegmentInit(nint @out);

    /// <summary>
    /// Takes the model handle, like the other get-info calls.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_get_info", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadGetInfo(nint model, nint @out);

    /// <summary>
    /// The output handle is written through a raw pointer, as with the other session initializers.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_session_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadSessionInit(nint model, nint @params, nint outSession);

    /// <summary>
    /// Releases what VadSessionInit produced.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_session_free", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadSessionFree(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_vad_set_abort_callback", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadSetAbortCallback(nint session, AbortCallback cb, nint userData);

    /// <summary>
    /// The same span rules as Run apply here.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_run", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadRun(nint session, ReadOnlySpan<float> pcm, int nSamples, nint @params);

    /// <summary>
    /// Unlike StreamFeed, it takes no update struct; the session keeps the results, which can then
    /// be read through VadGetResult and VadGetSegment.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_stream_feed", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadStreamFeed(nint session, ReadOnlySpan<float> pcm, int nSamples);

    /// <summary>
    /// Takes no buffer; only the session handle is passed.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_stream_flush", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadStreamFlush(nint session);

    /// <summary>
    /// Returns nothing, like StreamReset.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_stream_reset", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VadStreamReset(nint session);

    [LibraryImport(LibName, EntryPoint = "transcribe_vad_get_result", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadGetResult(nint session, nint @out);

    /// <summary>
    /// Returns a bare pointer with no length, so the caller needs a count from another source
    /// before reading through it.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_probs", StringMarshalling = StringMarshalling.Utf8)]
    public static partial nint VadProbs(nint session);

    /// <summary>
    /// i selects one segment, written into caller memory prepared by VadSegmentInit.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_vad_get_segment", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadGetSegment(nint session, int i, nint @out);

    [LibraryImport(LibName, EntryPoint = "transcribe_vad_get_timings", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status VadGetTimings(nint session, nint @out);

    // Voxtral / Whisper extensions

    [LibraryImport(LibName, EntryPoint = "transcribe_voxtral_realtime_stream_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void VoxtralRealtimeStreamExtInit(nint ext);

    /// <summary>
    /// Fills an extension struct specific to Whisper runs, following the same pattern as the other
    /// extension initializers.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_whisper_run_ext_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void WhisperRunExtInit(nint ext);

    /// <summary>
    /// Prepares the struct that GetWhisperChunkTrace fills.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_whisper_chunk_trace_init", StringMarshalling = StringMarshalling.Utf8)]
    public static partial void WhisperChunkTraceInit(nint @out);

    /// <summary>
    /// Gives the count that bounds i in GetWhisperChunkTrace.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_get_whisper_chunk_count", StringMarshalling = StringMarshalling.Utf8)]
    public static partial int GetWhisperChunkCount(nint session);

    /// <summary>
    /// Writes the trace for chunk i into caller memory.
    /// </summary>
    [LibraryImport(LibName, EntryPoint = "transcribe_get_whisper_chunk_trace", StringMarshalling = StringMarshalling.Utf8)]
    public static partial Status GetWhisperChunkTrace(nint session, int i, nint outTrace);

    /// <summary>
    /// With an explicit static constructor, it runs before the first use of any static member of
    /// the class, including the generated stubs. The resolver is therefore registered before any
    /// native call, and the field initializers have already run.
    /// </summary>
    static NativeMethods()
    {
        // SetDllImportResolver allows only one resolver per assembly and throws if a second one is
        // registered, so nothing else in this assembly can install its own.
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, ResolveNativeLibrary);
    }

    /// <summary>
    /// The runtime calls this with the library name from an import. Returning IntPtr.Zero hands
    /// that name back to the default probing, while a returned handle or a thrown exception decides
    /// the outcome for the transcribe imports.
    /// </summary>
    private static nint ResolveNativeLibrary(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Only ever pin the library this binding actually consumes; defer any other [LibraryImport] target.
        if (libraryName != LibName)
            return IntPtr.Zero;

        // The candidates are collected once so the same list can drive the loop and also be
        // printed in the error message, without enumerating the directories a second time.
        List<string> candidates = EnumerateCandidates().ToList();
        // Only candidates that loaded but failed the version check end up here; missing or
        // unloadable files are skipped without a record.
        List<(string Path, string Reason)> rejected = [];
        foreach (string candidate in candidates)
        {
            // The first accepted candidate wins, so the probe order sets the priority: the base
            // directory first, then its runtimes folders, then the NuGet packages folder.
            if (TryLoadAccepted(candidate, rejected, out nint handle))
                return handle;
        }

        // The exception is raised from inside the resolver, so the caller of the first native
        // import receives it.
        throw new DllNotFoundException(BuildNotFoundMessage(candidates, rejected));
    }

    /// <summary>
    /// Builds a multi-line message naming the RID, the expected version, the paths searched, the
    /// rejected paths with reasons, and a suggested package command. rejected defaults to null,
    /// which leaves out the rejected section.
    /// </summary>
    internal static string BuildNotFoundMessage(
        List<string> candidates,
        IReadOnlyList<(string Path, string Reason)>? rejected = null)
    {
        // Uses the mapped host RID, not the RID folders actually found on disk.
        string rid = SupportedRid;
        // The placeholder line appears only when the list passed in is empty. A list from
        // EnumerateCandidates always contains at least the base-directory path.
        string searched = candidates.Count == 0
            ? "  (no candidates — app output dir and NuGet packages folder not resolvable)"
            : string.Join(Environment.NewLine, candidates.Select(c => "  " + c));

        var sb = new System.Text.StringBuilder();
        // Formatting uses the invariant culture so the message text does not depend on the current
        // culture.
        sb.Append(System.Globalization.CultureInfo.InvariantCulture, $"The native 'transcribe' library was not found for RID '{rid}'.");
        // The version sentence is added only when the assembly carries an expected version.
        if (ExpectedNativeVersion.Length > 0)
            sb.Append(System.Globalization.CultureInfo.InvariantCulture, $" These bindings target transcribe.cpp {ExpectedNativeVersion}.");

        sb.AppendLine();
        sb.AppendLine("Searched:");
        sb.AppendLine(searched);
        // The property pattern is false for both null and an empty list.
        if (rejected is { Count: > 0 })
        {
            // A native library was found but reported a different version than expected, or none at all.
            sb.AppendLine("Rejected candidates:");
            // Each entry shows its path and the reason recorded by TryLoadAccepted, for example
            // "(reports transcribe.cpp V)".
            foreach ((string path, string reason) in rejected)
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  {path} ({reason})");
        }

        sb.AppendLine("To fix, add the native package for your platform:");
        // For example, with RID linux-x64 and expected version V, the next line becomes "dotnet
        // add package TranscribeCppSharp.Native.linux-x64 --version V"; with no expected version,
        // the flag is left off.
        string version = ExpectedNativeVersion.Length > 0 ? " --version " + ExpectedNativeVersion : string.Empty;
        sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"  dotnet add package TranscribeCppSharp.Native.{rid}{version}");
        // This hint is printed only when some candidate was rejected.
        if (rejected is { Count: > 0 })
            sb.AppendLine("A rejected path under the NuGet packages folder is a stale package: remove that version, or let the package manager restore the one named above.");
        // Append rather than AppendLine, so the message ends without a trailing newline.
        sb.Append("For musl/Alpine Linux or custom native builds, see the 'Building from source' section of the README.");
        return sb.ToString();
    }

    // Candidate paths for this host, in probe order, using the app base directory and the NuGet
    // packages folder.
    internal static IEnumerable<string> EnumerateCandidates()
        => EnumerateCandidates(AppContext.BaseDirectory, ResolvePackagesFolder());

    // Same as above with both roots passed in explicitly.
    internal static IEnumerable<string> EnumerateCandidates(string baseDirectory, string? packagesFolder)
    {
        // The method is a lazy iterator, so the directory checks below run only as the caller
        // enumerates it, and no path is removed as a duplicate.
        string fileName = GetNativeFileName();

        // 1. Directly in the base directory — covers a flat deployment that put the native library
        //    beside the managed binary.
        yield return Path.Combine(baseDirectory, fileName);

        // 2. <baseDirectory>/runtimes/<rid>/native/<file>. Every RID directory is offered; the version
        //    check downstream arbitrates which one is accepted.
        string runtimesRoot = Path.Combine(baseDirectory, "runtimes");
        // If the runtimes folder is missing, this step yields nothing and the method moves on to
        // the packages folder.
        if (Directory.Exists(runtimesRoot))
        {
            foreach (string nativeDir in EnumerateNativeDirs(runtimesRoot))
                yield return Path.Combine(nativeDir, fileName);
        }

        // 3. Native packages in the NuGet packages folder:
        //    transcribecppsharp.native.*/<version>/runtimes/<rid>/native/<file>, probed after the
        //    app's own folders.
        if (!string.IsNullOrEmpty(packagesFolder))
        {
            // Because this is the last step, yield break here ends only the packages probe; paths
            // from steps 1 and 2 have already been yielded.
            if (!Directory.Exists(packagesFolder))
                yield break;

            // The lowercase pattern matches the lowercased package IDs NuGet uses for folders in
            // its global packages folder. Directory order is whatever the file system returns, not
            // sorted by version.
            foreach (string packageRoot in Directory.EnumerateDirectories(packagesFolder, "transcribecppsharp.native.*", SearchOption.TopDirectoryOnly))
            {
                // Every version folder of a package is offered, so a stale version may be tried
                // before the current one. The version check in TryLoadAccepted is what rejects the
                // stale one.
                foreach (string versionDir in GetVersionDirs(packageRoot))
                {
                    string packageRuntimesRoot = Path.Combine(versionDir, "runtimes");
                    // A version folder without runtimes is skipped without adding any path.
                    if (!Directory.Exists(packageRuntimesRoot))
                        continue;

                    foreach (string nativeDir in EnumerateNativeDirs(packageRuntimesRoot))
                        yield return Path.Combine(nativeDir, fileName);
                }
            }
        }
    }

    // The NuGet packages folder: $NUGET_PACKAGES if set, else <user profile>/.nuget/packages.
    private static string? ResolvePackagesFolder()
    {
        // An empty variable counts as unset, so the user-profile default applies.
        string? envPackages = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
        if (!string.IsNullOrEmpty(envPackages))
            return envPackages;
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // When the profile path is empty, the method returns the null or empty environment value,
        // which makes EnumerateCandidates skip the packages step.
        return string.IsNullOrEmpty(userProfile) ? envPackages : Path.Combine(userProfile, ".nuget", "packages");
    }

    // Each immediate subdirectory of `<...>/runtimes` that has a nested "native" directory.
    private static IEnumerable<string> EnumerateNativeDirs(string runtimesRoot)
    {
        // Folders for every RID are listed, including other architectures. Loading one of those
        // fails in TryLoadAccepted, which then moves on to the next candidate.
        foreach (string dir in Directory.EnumerateDirectories(runtimesRoot, "*", SearchOption.TopDirectoryOnly))
        {
            string nativeDir = Path.Combine(dir, "native");
            // RID folders without a native subfolder produce no candidate.
            if (Directory.Exists(nativeDir))
                yield return nativeDir;
        }
    }

    // Each version directory under a package root — everything except dot-named/underscore-named
    // metadata folders.
    private static IEnumerable<string> GetVersionDirs(string packageRoot)
    {
        // Only direct children are listed, and no version ordering is applied.
        foreach (string dir in Directory.EnumerateDirectories(packageRoot))
        {
            string name = Path.GetFileName(dir);
            // A name such as .tmp or _meta is skipped; any other name is treated as a version
            // folder even if it is not a version string.
            if (name.StartsWith('.') || name.StartsWith('_'))
                continue;
            yield return dir;
        }
    }

    // The native library file name for the host OS.
    private static string GetNativeFileName()
    {
        // The file name depends only on the OS, not the architecture; the architecture is decided
        // by the RID folder a candidate sits in.
        if (OperatingSystem.IsWindows())
            return "transcribe.dll";
        if (OperatingSystem.IsMacOS())
            return "libtranscribe.dylib";
        return "libtranscribe.so";
    }

    // Maps the host to one of win-x64, osx-x64, osx-arm64, linux-x64, linux-arm64; any other OS falls
    // through to the process's own runtime identifier.
    private static string GetSupportedRid()
    {
        // Every Windows host maps to win-x64, whatever its architecture.
        if (OperatingSystem.IsWindows())
            return "win-x64";
        // On macOS and Linux, any architecture other than Arm64 maps to the x64 RID.
        if (OperatingSystem.IsMacOS())
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        if (OperatingSystem.IsLinux())
            return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
        // For other OSes the runtime's own identifier is used, which may name a RID with no
        // matching package.
        return RuntimeInformation.RuntimeIdentifier;
    }

    // Load the candidate and, when an expected transcribe native version is known, verify the
    // library's own embedded version (via its transcribe_version() export) before accepting it.
    // A missing or unloadable candidate is simply skipped and the next one tried.
    private static bool TryLoadAccepted(string candidate, List<(string Path, string Reason)> rejected, out nint handle)
    {
        // handle is zero on every path that returns false, so the resolver never receives a handle
        // from a failed attempt.
        handle = IntPtr.Zero;
        // A missing file is skipped silently and does not count as a rejection.
        if (!File.Exists(candidate))
            return false;

        try
        {
            // Loads by the absolute candidate path, so the OS search order does not choose some
            // other copy.
            handle = NativeLibrary.Load(candidate);
        }
        catch (Exception)
        {
            // A malformed/unloadable candidate (wrong architecture, corrupt) isn't a winner — fall back
            // to the next candidate rather than surfacing the raw loader error.
            return false;
        }

        // With no expected version, any loadable candidate is accepted and LoadedNativeVersion
        // stays null.
        if (ExpectedNativeVersion.Length > 0)
        {
            // Returns null when the export is missing, throws, or returns a null pointer; all
            // three are treated the same way here.
            string? actualVersion = ReadNativeVersion(handle);
            if (actualVersion is null)
            {
                // The reason text goes into the not-found message.
                rejected.Add((candidate, "has no readable transcribe_version()"));
                // Releases the rejected library before the next candidate is loaded.
                Unload(handle);
                handle = IntPtr.Zero;
                return false;
            }

            // Ordinal comparison is exact and case-sensitive; the native string is compared as
            // returned, with no trimming.
            if (!string.Equals(actualVersion, ExpectedNativeVersion, StringComparison.Ordinal))
            {
                // The reported version is included so the message shows what the stale file
                // contains.
                rejected.Add((candidate, "reports transcribe.cpp " + actualVersion));
                Unload(handle);
                handle = IntPtr.Zero;
                return false;
            }

            // Recorded only for an accepted candidate, so a rejected load never overwrites it.
            LoadedNativeVersion = actualVersion;
        }

        // Reached only on acceptance; earlier returns leave both recorded properties untouched.
        LoadedNativeLibraryPath = candidate;
        return true;
    }

    // Calls the transcribe_version export through a function pointer rather than a [LibraryImport]
    // stub: this probe runs inside the resolver callback, before the import is bound.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NativeVersionFn();

    /// <summary>
    /// The handle belongs to a library that is not yet bound to the imports, so the export is
    /// resolved by name on that handle.
    /// </summary>
    private static string? ReadNativeVersion(nint handle)
    {
        try
        {
            // GetExport throws when the export is missing; the catch turns that into null.
            nint fn = NativeLibrary.GetExport(handle, "transcribe_version");
            // PtrToStringUTF8 returns null for a zero pointer, which TryLoadAccepted then treats
            // as unreadable.
            return Marshal.PtrToStringUTF8(Marshal.GetDelegateForFunctionPointer<NativeVersionFn>(fn)());
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Best-effort release of a rejected candidate.
    private static void Unload(nint handle)
    {
        // Errors from Free are ignored so that probing can continue with the next candidate.
        try { NativeLibrary.Free(handle); }
        catch (Exception) { }
    }

    /// <summary>
    /// Runs once during static initialization; an empty result turns off the version check in
    /// TryLoadAccepted and leaves the version out of the not-found message.
    /// </summary>
    private static string ReadExpectedNativeVersion()
    {
        // Reads all AssemblyMetadata attributes on this assembly; more than one can carry the key.
        AssemblyMetadataAttribute[] attributes = typeof(NativeMethods).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
        foreach (AssemblyMetadataAttribute attr in attributes)
        {
            // The key is compared with ordinal string equality. Blank values are skipped so that a
            // later attribute can supply the version, and the first non-blank one wins after
            // trimming.
            if (attr.Key == "TranscribeNativeVersion" && !string.IsNullOrWhiteSpace(attr.Value))
                return attr.Value.Trim();
        }
        // An empty string, not null, so the Length checks elsewhere need no null test.
        return string.Empty;
    }
}
