/*
 * Holds a fixed table describing the binary layout of structures shared with native code: for each
 * structure, a name, a total size in bytes, an alignment, and the byte offset of each named field.
 * The table is plain data, built once as a static array, and nothing in this class reads or checks
 * it. Every entry declares an alignment of 8, and every size is a multiple of 8. Most structures
 * begin with a structSize field at offset 0. Entries whose first field is ext instead start with a
 * header whose size matches the 16 bytes recorded for the Ext entry.
 */
namespace TranscribeCppSharp.Interop;
/// <summary>
/// Field sizes are not stored, but the gap between one field's offset and the next bounds each
/// size. For example, Capabilities puts four flags at offsets 28, 29, 30 and 31, so each takes at
/// most one byte before maxAudioMs at 32. Likewise, RunParams places task, timestamps, pnc and itn
/// four bytes apart starting at 8, so each of those is at most four bytes wide.
/// </summary>
internal static class AbiLayout
{
    /// <summary>
    /// Each tuple is (Name, Size, Align, Fields), with Fields listed in ascending offset order. A
    /// structure's size covers its last field plus tail padding up to the alignment. RunParams ends
    /// with prefix at 96 and a size of 104, while StreamUpdate's last flag sits at 41 yet its size
    /// rounds up to 48. Entries whose first field is ext place their own fields from 16 onward,
    /// which equals Ext's size here, so a change to Ext's size must be matched by those hard-coded
    /// offsets.
    /// </summary>
    public static readonly (string Name, ulong Size, ulong Align, (string Name, nuint Offset)[] Fields)[] All = new (string, ulong, ulong, (string, nuint)[])[]
    {
        ("Ext", 16, 8, new (string, nuint)[]
        {
            ("size", 0),
            ("kind", 8),
        }),
        ("BackendInitParams", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("artifactDir", 8),
            ("allowedBackends", 16),
        }),
        ("DeviceInfo", 64, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("name", 8),
            ("description", 16),
            ("kind", 24),
            ("deviceId", 32),
            ("memoryTotal", 40),
            ("memoryFree", 48),
            ("deviceType", 56),
        }),
        ("ModelLoadParams", 32, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("backend", 8),
            ("device", 16),
            ("noMmap", 24),
        }),
        ("SessionParams", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nThreads", 8),
            ("kvType", 12),
            ("nCtx", 16),
        }),
        ("RunParams", 104, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("task", 8),
            ("timestamps", 12),
            ("pnc", 16),
            ("itn", 20),
            ("diarize", 24),
            ("language", 32),
            ("targetLanguage", 40),
            ("keepSpecialTags", 48),
            ("family", 56),
            ("specKDrafts", 64),
            ("vocabulary", 72),
            ("nVocabulary", 80),
            ("prompt", 88),
            ("prefix", 96),
        }),
        ("Capabilities", 56, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nativeSampleRate", 8),
            ("nLanguages", 12),
            ("languages", 16),
            ("maxTimestampKind", 24),
            ("supportsLanguageDetect", 28),
            ("supportsTranslate", 29),
            ("supportsStreaming", 30),
            ("supportsSpecDecode", 31),
            ("maxAudioMs", 32),
            ("nTranslateTargetLanguages", 40),
            ("translateTargetLanguages", 48),
        }),
        ("SessionLimits", 32, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("effectiveNCtx", 8),
            ("effectiveMaxAudioMs", 16),
            ("maxKvBytes", 24),
        }),
        ("StreamParams", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("family", 8),
            ("commitPolicy", 16),
            ("stablePrefixAgreementN", 20),
        }),
        ("StreamUpdate", 48, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("resultChanged", 8),
            ("isFinal", 9),
            ("revision", 12),
            ("inputReceivedMs", 16),
            ("audioCommittedMs", 24),
            ("bufferedMs", 32),
            ("committedChanged", 40),
            ("tentativeChanged", 41),
        }),
        ("StreamText", 64, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("fullText", 8),
            ("fullTextBytes", 16),
            ("committedText", 24),
            ("committedTextBytes", 32),
            ("tentativeText", 40),
            ("tentativeTextBytes", 48),
            ("rawTentativeStartBytes", 56),
        }),
        ("Timings", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("loadMs", 8),
            ("melMs", 12),
            ("encodeMs", 16),
            ("decodeMs", 20),
        }),
        ("Segment", 56, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("t0Ms", 8),
            ("t1Ms", 16),
            ("firstWord", 24),
            ("nWords", 28),
            ("firstToken", 32),
            ("nTokens", 36),
            ("text", 40),
            ("speakerId", 48),
        }),
        ("Word", 48, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("t0Ms", 8),
            ("t1Ms", 16),
            ("segIndex", 24),
            ("firstToken", 28),
            ("nTokens", 32),
            ("text", 40),
        }),
        ("Token", 48, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("id", 8),
            ("p", 12),
            ("t0Ms", 16),
            ("t1Ms", 24),
            ("segIndex", 32),
            ("wordIndex", 36),
            ("text", 40),
        }),
        ("SpeakerSegment", 32, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("t0Ms", 8),
            ("t1Ms", 16),
            ("speakerId", 24),
            ("p", 28),
        }),
        ("DiarizeInfo", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("sampleRate", 8),
            ("maxSpeakers", 12),
        }),
        ("DiarizeSessionParams", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nThreads", 8),
        }),
        ("DiarizeParams", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("family", 8),
        }),
        ("LangidInfo", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("sampleRate", 8),
            ("nLabels", 12),
            ("minAudioMs", 16),
            ("maxAudioMs", 20),
        }),
        ("LangidSessionParams", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nThreads", 8),
        }),
        ("LangidParams", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("allowed", 8),
            ("nAllowed", 16),
        }),
        ("LangidResult", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nCandidates", 8),
            ("allowedMass", 12),
        }),
        ("LangidCandidate", 40, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("index", 8),
            ("code", 16),
            ("name", 24),
            ("p", 32),
            ("logit", 36),
        }),
        ("MoonshineStreamingStreamExt", 24, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("minDecodeIntervalMs", 16),
        }),
        ("ParakeetStreamExt", 24, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("attContextRight", 16),
        }),
        ("ParakeetBufferedStreamExt", 32, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("leftMs", 16),
            ("chunkMs", 20),
            ("rightMs", 24),
        }),
        ("SortformerDiarizeExt", 24, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("preset", 16),
        }),
        ("VadInfo", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("sampleRate", 8),
            ("frameSamples", 12),
        }),
        ("VadSessionParams", 16, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nThreads", 8),
        }),
        ("VadParams", 40, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("threshold", 8),
            ("negThreshold", 16),
            ("minSpeechMs", 24),
            ("minSilenceMs", 28),
            ("speechPadMs", 32),
            ("maxSpeechMs", 36),
        }),
        ("VadResult", 32, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("nProbs", 8),
            ("firstFrame", 16),
            ("nSegments", 24),
        }),
        ("VadSegment", 24, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("startSample", 8),
            ("endSample", 16),
        }),
        ("VoxtralRealtimeStreamExt", 24, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("numDelayTokens", 16),
            ("minDecodeIntervalMs", 20),
        }),
        ("WhisperRunExt", 80, 8, new (string, nuint)[]
        {
            ("ext", 0),
            ("initialPrompt", 16),
            ("promptTokens", 24),
            ("nPromptTokens", 32),
            ("promptCondition", 40),
            ("conditionOnPrevTokens", 44),
            ("maxPrevContextTokens", 48),
            ("temperature", 52),
            ("temperatureInc", 56),
            ("compressionRatioThold", 60),
            ("logprobThold", 64),
            ("noSpeechThold", 68),
            ("seed", 72),
            ("maxInitialTimestamp", 76),
        }),
        ("WhisperChunkTrace", 48, 8, new (string, nuint)[]
        {
            ("structSize", 0),
            ("t0Ms", 8),
            ("t1Ms", 16),
            ("temperatureUsed", 24),
            ("compressionRatio", 28),
            ("avgLogprob", 32),
            ("noSpeechProb", 36),
            ("noSpeechTriggered", 40),
            ("nFallbacks", 44),
        }),
    };
}
