/*
 * Declares the managed mirror of a native C ABI. Int-backed enums carry their numbers across as
 * they are, and sequential structs packed at 8 bytes are marshalled to and from native memory.
 * Most structs begin with a ulong structSize, while the extension structs begin with an embedded
 * Ext header instead. Strings and arrays travel as nint addresses, often next to an int or ulong
 * count, so managed code reads their contents from native memory itself. The two cdecl delegates
 * at the end are the shapes native code calls back into: one receives a level and a UTF-8 message,
 * the other returns a one-byte bool.
 */
using System;
using System.Runtime.InteropServices;

namespace TranscribeCppSharp.Interop;

/// <summary>
/// What every fallible native call returns. Only StatusOk is success; transcribe_status_string
/// gives the message for each value.
/// </summary>
public enum Status : int
{
    StatusOk = 0,
    StatusInvalidArgument = 1,
    StatusIoError = 2,
    StatusInvalidModel = 3,
    StatusUnsupported = 4,
    StatusOutOfRange = 5,
}

/// <summary>
/// Like every enum here, the explicit numbers are what crosses the boundary, so renumbering or
/// reordering members changes the ABI even if the C# still compiles.
/// </summary>
public enum TimestampKind : int
{
    TimestampsNone = 0,
    TimestampsAuto = 1,
    TimestampsSegment = 2,
    TimestampsWord = 3,
    TimestampsToken = 4,
}

public enum Task : int
{
    TaskTranscribe = 0,
    TaskTranslate = 1,
    TaskInstruct = 2,
}

public enum PncMode : int
{
    PncModeDefault = 0,
    PncModeOff = 1,
    PncModeOn = 2,
}

public enum ItnMode : int
{
    ItnModeDefault = 0,
    ItnModeOff = 1,
    ItnModeOn = 2,
}

public enum DiarizeMode : int
{
    DiarizeModeDefault = 0,
    DiarizeModeOff = 1,
    DiarizeModeOn = 2,
}

public enum StreamCommitPolicy : int
{
    StreamCommitAuto = 0,
    StreamCommitOnFinalize = 1,
    StreamCommitStablePrefix = 2,
}

public enum StreamState : int
{
    StreamIdle = 0,
    StreamActive = 1,
    StreamFinished = 2,
    StreamFailed = 3,
}

public enum KvType : int
{
    KvTypeAuto = 0,
    KvTypeF32 = 1,
    KvTypeF16 = 2,
}

public enum WhisperPromptCondition : int
{
    WhisperPromptFirstSegment = 0,
    WhisperPromptAllSegments = 1,
}

public enum LogLevel : int
{
    LogLevelNone = 0,
    LogLevelInfo = 1,
    LogLevelWarn = 2,
    LogLevelError = 3,
    LogLevelDebug = 4,
    LogLevelCont = 5,
}

public enum ExtSlot : int
{
    ExtSlotRun = 0,
    ExtSlotStream = 1,
    ExtSlotDiarizeRun = 2,
}

public enum SortformerPreset : int
{
    SortformerPresetDefault = 0,
    SortformerPresetVeryHighLatency = 1,
    SortformerPresetHighLatency = 2,
    SortformerPresetLowLatency = 3,
}

/// <summary>
/// Assigns a stable number to many of the struct types below, so new entries can only be appended
/// without shifting existing values.
/// </summary>
public enum AbiStruct : int
{
    AbiModelLoadParams = 0,
    AbiSessionParams = 1,
    AbiRunParams = 2,
    AbiStreamParams = 3,
    AbiCapabilities = 4,
    AbiTimings = 5,
    AbiSegment = 6,
    AbiWord = 7,
    AbiToken = 8,
    AbiStreamUpdate = 9,
    AbiStreamText = 10,
    AbiSessionLimits = 11,
    AbiExt = 12,
    AbiDeviceInfo = 13,
    AbiSpeakerSegment = 14,
    AbiBackendInitParams = 15,
    AbiDiarizeInfo = 16,
    AbiDiarizeSessionParams = 17,
    AbiDiarizeParams = 18,
    AbiLangidInfo = 19,
    AbiLangidSessionParams = 20,
    AbiLangidParams = 21,
    AbiLangidResult = 22,
    AbiLangidCandidate = 23,
    AbiVadInfo = 24,
    AbiVadSessionParams = 25,
    AbiVadParams = 26,
    AbiVadResult = 27,
    AbiVadSegment = 28,
}

/// <summary>
/// The numbers do not follow any grouping of backend kinds (BackendCpuAccel is 4, between Vulkan
/// and Cuda), so code should compare against named members rather than ranges.
/// </summary>
public enum BackendRequest : int
{
    BackendAuto = 0,
    BackendCpu = 1,
    BackendMetal = 2,
    BackendVulkan = 3,
    BackendCpuAccel = 4,
    BackendCuda = 5,
    BackendRocm = 6,
}

public enum DeviceType : int
{
    DeviceTypeCpu = 0,
    DeviceTypeGpu = 1,
    DeviceTypeIgpu = 2,
    DeviceTypeAccel = 3,
}

/// <summary>
/// Each role is a separate bit, so roles combine into a mask with OR and are tested with AND; for
/// example RoleAsr | RoleLangid is 1 + 4 = 5, and 5 &amp; RoleVad is 0.
/// </summary>
public enum Role : int
{
    RoleAsr = 1,
    RoleDiarize = 2,
    RoleLangid = 4,
    RoleVad = 8,
}

/// <summary>
/// Unlike Role, these run consecutively from 0 to 10, so they cannot be OR-ed into a mask;
/// FeatureItn is 5, which as a bit pattern would overlap FeatureInitialPrompt (0) and
/// FeatureFeaturePnc's neighbours.
/// </summary>
public enum Feature : int
{
    FeatureInitialPrompt = 0,
    FeatureTemperatureFallback = 1,
    FeatureLongForm = 2,
    FeatureCancellation = 3,
    FeaturePnc = 4,
    FeatureItn = 5,
    FeatureDiarization = 6,
    FeatureVocabulary = 7,
    FeatureContextPrompt = 8,
    FeatureInstruct = 9,
    FeatureTranscriptPrefix = 10,
}

/// <summary>
/// In a 64-bit process the marshalled layout is structSize at 0, backend at 8, four bytes of
/// padding, device at 16 and noMmap at 24, rounded up to 32 bytes by the 8-byte packing.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct ModelLoadParams
{
    /// <summary>
    /// Every non-extension struct in this file starts with structSize, so either side can always
    /// find it at offset 0 before reading anything else.
    /// </summary>
    public ulong structSize;
    public BackendRequest backend;
    public nint device;
    /// <summary>
    /// Marshalled as a single byte to match a C bool instead of the default four-byte Win32 BOOL;
    /// without the attribute every later field would shift.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)] public bool noMmap;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct SessionParams
{
    public ulong structSize;
    public int nThreads;
    public KvType kvType;
    public int nCtx;
}

/// <summary>
/// The nint fields are raw addresses, so whatever they point to must stay at a fixed native address
/// until the call that reads this struct returns.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct RunParams
{
    public ulong structSize;
    public Task task;
    public TimestampKind timestamps;
    public PncMode pnc;
    public ItnMode itn;
    public DiarizeMode diarize;
    public nint language;
    public nint targetLanguage;
    [MarshalAs(UnmanagedType.I1)] public bool keepSpecialTags;
    public nint family;
    public int specKDrafts;
    /// <summary>
    /// vocabulary is an address and nVocabulary its element count; the two must be set together.
    /// </summary>
    public nint vocabulary;
    public int nVocabulary;
    public nint prompt;
    public nint prefix;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct StreamParams
{
    public ulong structSize;
    public nint family;
    public StreamCommitPolicy commitPolicy;
    public uint stablePrefixAgreementN;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Capabilities
{
    public ulong structSize;
    public int nativeSampleRate;
    public int nLanguages;
    /// <summary>
    /// languages is an address read together with nLanguages, just as translateTargetLanguages
    /// pairs with nTranslateTargetLanguages.
    /// </summary>
    public nint languages;
    public TimestampKind maxTimestampKind;
    [MarshalAs(UnmanagedType.I1)] public bool supportsLanguageDetect;
    [MarshalAs(UnmanagedType.I1)] public bool supportsTranslate;
    [MarshalAs(UnmanagedType.I1)] public bool supportsStreaming;
    [MarshalAs(UnmanagedType.I1)] public bool supportsSpecDecode;
    public long maxAudioMs;
    public int nTranslateTargetLanguages;
    public nint translateTargetLanguages;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Timings
{
    public ulong structSize;
    public float loadMs;
    public float melMs;
    public float encodeMs;
    public float decodeMs;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Segment
{
    public ulong structSize;
    public long t0Ms;
    public long t1Ms;
    public int firstWord;
    public int nWords;
    public int firstToken;
    public int nTokens;
    public nint text;
    public int speakerId;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Word
{
    public ulong structSize;
    public long t0Ms;
    public long t1Ms;
    public int segIndex;
    public int firstToken;
    public int nTokens;
    public nint text;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Token
{
    public ulong structSize;
    public int id;
    public float p;
    public long t0Ms;
    public long t1Ms;
    public int segIndex;
    public int wordIndex;
    public nint text;
}

/// <summary>
/// With the one-byte bools the 64-bit layout is structSize 0, resultChanged 8, isFinal 9, two
/// padding bytes, revision 12, the three longs at 16, 24 and 32, then committedChanged 40 and
/// tentativeChanged 41, padded to 48 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct StreamUpdate
{
    public ulong structSize;
    [MarshalAs(UnmanagedType.I1)] public bool resultChanged;
    [MarshalAs(UnmanagedType.I1)] public bool isFinal;
    public int revision;
    public long inputReceivedMs;
    public long audioCommittedMs;
    public long bufferedMs;
    [MarshalAs(UnmanagedType.I1)] public bool committedChanged;
    [MarshalAs(UnmanagedType.I1)] public bool tentativeChanged;
}

/// <summary>
/// Each text address is paired with a ulong byte length, so each text is read with its stated byte
/// count rather than by scanning for a terminator.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct StreamText
{
    public ulong structSize;
    public nint fullText;
    public ulong fullTextBytes;
    public nint committedText;
    public ulong committedTextBytes;
    public nint tentativeText;
    public ulong tentativeTextBytes;
    public ulong rawTentativeStartBytes;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct SessionLimits
{
    public ulong structSize;
    public int effectiveNCtx;
    public long effectiveMaxAudioMs;
    public long maxKvBytes;
}

/// <summary>
/// Extension structs embed this as their first field, so the address of any of them is also the
/// address of its header; its size field is named size, not structSize.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct Ext
{
    public ulong size;
    public uint kind;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct WhisperChunkTrace
{
    public ulong structSize;
    public long t0Ms;
    public long t1Ms;
    public float temperatureUsed;
    public float compressionRatio;
    public float avgLogprob;
    public float noSpeechProb;
    [MarshalAs(UnmanagedType.I1)] public bool noSpeechTriggered;
    public int nFallbacks;
}

/// <summary>
/// nPromptTokens is nuint, pointer-sized, unlike the int counts elsewhere, so it takes 8 bytes in a
/// 64-bit process and 4 in a 32-bit one, and the layout of later fields depends on the process
/// bitness.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct WhisperRunExt
{
    public Ext ext;
    public nint initialPrompt;
    public nint promptTokens;
    public nuint nPromptTokens;
    public WhisperPromptCondition promptCondition;
    [MarshalAs(UnmanagedType.I1)] public bool conditionOnPrevTokens;
    public int maxPrevContextTokens;
    public float temperature;
    public float temperatureInc;
    public float compressionRatioThold;
    public float logprobThold;
    public float noSpeechThold;
    public uint seed;
    public float maxInitialTimestamp;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VoxtralRealtimeStreamExt
{
    public Ext ext;
    public int numDelayTokens;
    public int minDecodeIntervalMs;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct ParakeetStreamExt
{
    public Ext ext;
    public int attContextRight;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct ParakeetBufferedStreamExt
{
    public Ext ext;
    public int leftMs;
    public int chunkMs;
    public int rightMs;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct MoonshineStreamingStreamExt
{
    public Ext ext;
    public int minDecodeIntervalMs;
}

/// <summary>
/// name, description, kind and deviceId are all addresses read from native memory, while the two
/// memory sizes are ulong values held inline.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct DeviceInfo
{
    public ulong structSize;
    public nint name;
    public nint description;
    public nint kind;
    public nint deviceId;
    public ulong memoryTotal;
    public ulong memoryFree;
    public DeviceType deviceType;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct BackendInitParams
{
    public ulong structSize;
    public nint artifactDir;
    public uint allowedBackends;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct SortformerDiarizeExt
{
    public Ext ext;
    public SortformerPreset preset;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct SpeakerSegment
{
    public ulong structSize;
    public long t0Ms;
    public long t1Ms;
    public int speakerId;
    public float p;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct DiarizeInfo
{
    public ulong structSize;
    public int sampleRate;
    public int maxSpeakers;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct DiarizeSessionParams
{
    public ulong structSize;
    public int nThreads;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct DiarizeParams
{
    public ulong structSize;
    public nint family;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct LangidInfo
{
    public ulong structSize;
    public int sampleRate;
    public int nLabels;
    public int minAudioMs;
    public int maxAudioMs;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct LangidSessionParams
{
    public ulong structSize;
    public int nThreads;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct LangidParams
{
    public ulong structSize;
    public nint allowed;
    public int nAllowed;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct LangidResult
{
    public ulong structSize;
    public int nCandidates;
    public float allowedMass;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct LangidCandidate
{
    public ulong structSize;
    public int index;
    public nint code;
    public nint name;
    public float p;
    public float logit;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VadInfo
{
    public ulong structSize;
    public int sampleRate;
    public int frameSamples;
}

[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VadSessionParams
{
    public ulong structSize;
    public int nThreads;
}

/// <summary>
/// The two thresholds are doubles, not floats as in the other structs, so each takes 8 bytes and
/// sits on an 8-byte boundary right after structSize.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VadParams
{
    public ulong structSize;
    public double threshold;
    public double negThreshold;
    public int minSpeechMs;
    public int minSilenceMs;
    public int speechPadMs;
    public int maxSpeechMs;
}

/// <summary>
/// 64-bit layout: structSize 0, nProbs 8, four bytes of padding, firstFrame 16, nSegments 24,
/// padded to 32 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VadResult
{
    public ulong structSize;
    public int nProbs;
    public long firstFrame;
    public int nSegments;
}

/// <summary>
/// Both bounds are 64-bit values, so positions in long audio do not overflow as an int would.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct VadSegment
{
    public ulong structSize;
    public long startSample;
    public long endSample;
}

/// <summary>
/// Native code calls this through a function pointer, so the delegate instance must stay referenced
/// from managed code for as long as native code may call it, or the garbage collector can reclaim
/// it; msg arrives as a UTF-8 native string converted to a managed string.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void LogCallback(
    LogLevel level,
    [MarshalAs(UnmanagedType.LPUTF8Str)] string msg,
    nint userdata);

/// <summary>
/// The return value is marshalled as one byte to match a C bool, the same convention the struct
/// bool fields use.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.U1)]
public delegate bool AbortCallback(nint userdata);
