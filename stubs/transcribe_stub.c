/*
 * STAND-IN for the native speech library (libtranscribe.so), which cannot be had here.
 *
 * It holds only the exports that TranscribeCppSharp's managed API calls, with the structs laid
 * out as src/TranscribeCppSharp/Interop/abi.cs and AbiLayout.cs say. It recognises no speech:
 * every result is computed from the PCM it is given. A frame is 20 ms; a frame is speech when its
 * energy passes the threshold, and a run of speech frames is one segment. ASR names each run by
 * its pitch ("tone 440 Hz"), diarization groups runs of like pitch into speakers, language
 * identification scores the model's labels against the audio's pitch, and VAD gives a
 * probability a frame and the runs. Models are the plain-text files in stubs/models/.
 */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#ifndef TRANSCRIBE_STUB_VERSION
#define TRANSCRIBE_STUB_VERSION "0.0.0-stub"
#endif

enum { ST_OK, ST_INVALID_ARGUMENT, ST_IO_ERROR, ST_INVALID_MODEL, ST_UNSUPPORTED, ST_OUT_OF_RANGE };
enum { ROLE_ASR = 1, ROLE_DIARIZE = 2, ROLE_LANGID = 4, ROLE_VAD = 8 };
enum { LOG_INFO = 1, LOG_ERROR = 3 };
enum { DIARIZE_ON = 2 };

#define RATE 16000
#define FRAME 320            /* 20 ms at 16 kHz */
#define ENERGY_FLOOR 0.01    /* RMS at which a frame's speech probability is 0.5 */

typedef struct { uint64_t struct_size; int32_t backend; void *device; bool no_mmap; } model_load_params;
typedef struct {
    uint64_t struct_size;
    int32_t task, timestamps, pnc, itn, diarize;
    const char *language, *target_language;
    bool keep_special_tags;
    const char *family;
    int32_t spec_k_drafts;
    const char *const *vocabulary;
    int32_t n_vocabulary;
    const char *prompt, *prefix;
} run_params;
typedef struct {
    uint64_t struct_size;
    int64_t t0_ms, t1_ms;
    int32_t first_word, n_words, first_token, n_tokens;
    const char *text;
    int32_t speaker_id;
} segment;
typedef struct {
    uint64_t struct_size;
    const char *name, *description, *kind, *device_id;
    uint64_t memory_total, memory_free;
    int32_t device_type;
} device_info;
typedef struct { uint64_t struct_size; int64_t t0_ms, t1_ms; int32_t speaker_id; float p; } speaker_segment;
typedef struct { uint64_t struct_size; const char *const *allowed; int32_t n_allowed; } langid_params;
typedef struct { uint64_t struct_size; int32_t n_candidates; float allowed_mass; } langid_result;
typedef struct { uint64_t struct_size; int32_t index; const char *code, *name; float p, logit; } langid_candidate;
typedef struct { uint64_t struct_size; int32_t sample_rate, frame_samples; } vad_info;
typedef struct {
    uint64_t struct_size;
    double threshold, neg_threshold;
    int32_t min_speech_ms, min_silence_ms, speech_pad_ms, max_speech_ms;
} vad_params;
typedef struct { uint64_t struct_size; int32_t n_probs; int64_t first_frame; int32_t n_segments; } vad_result;
typedef struct { uint64_t struct_size; int64_t start_sample, end_sample; } vad_segment;

typedef void (*log_callback)(int level, const char *msg, void *userdata);

static log_callback g_log;
static void *g_log_userdata;

static void say(int level, const char *fmt, const char *a, const char *b)
{
    char msg[512];
    if (!g_log)
        return;
    snprintf(msg, sizeof msg, fmt, a, b);
    g_log(level, msg, g_log_userdata);
}

/* Foundation */

EXPORT const char *transcribe_status_string(int status)
{
    static const char *const names[] = {
        "ok", "invalid argument", "the file cannot be read", "not a model file",
        "the model does not have this role", "index out of range",
    };
    return status >= 0 && status <= ST_OUT_OF_RANGE ? names[status] : "unknown status";
}

EXPORT const char *transcribe_version(void) { return TRANSCRIBE_STUB_VERSION; }
EXPORT const char *transcribe_version_commit(void) { return "stand-in"; }

EXPORT void transcribe_log_set(log_callback cb, void *userdata)
{
    g_log = cb;
    g_log_userdata = userdata;
}

EXPORT size_t transcribe_abi_struct_size(int which)
{
    switch (which) {
    case 0: return sizeof(model_load_params);
    case 2: return sizeof(run_params);
    default: return 0;
    }
}

/* Every struct here starts with a 64-bit field, so each aligns to 8. */
EXPORT size_t transcribe_abi_struct_align(int which)
{
    return transcribe_abi_struct_size(which) ? _Alignof(uint64_t) : 0;
}

EXPORT int transcribe_init_backends_default(void) { return ST_OK; }

static const int g_cpu_device = 1;

EXPORT int transcribe_device_count(void) { return 1; }
EXPORT const void *transcribe_device_get(int index) { return index == 0 ? &g_cpu_device : NULL; }

EXPORT int transcribe_device_get_info(const void *device, device_info *out)
{
    if (device != &g_cpu_device || !out)
        return ST_INVALID_ARGUMENT;
    memset(out, 0, sizeof *out);
    out->struct_size = sizeof *out;
    out->name = "cpu";
    out->description = "stand-in CPU device";
    out->kind = "cpu";
    out->device_id = "0";
    return ST_OK;
}

/* Models: "roles <role>..." and, for langid, "label <code> <name> <pitch Hz>" lines. */

typedef struct { char code[16], name[48]; double pitch; } label;
typedef struct { unsigned roles; int n_labels; label labels[32]; } model;

EXPORT void transcribe_model_load_params_init(model_load_params *p)
{
    memset(p, 0, sizeof *p);
    p->struct_size = sizeof *p;
}

EXPORT int transcribe_model_load(const char *path, const model_load_params *params, model **out)
{
    (void)params;
    if (!path || !out)
        return ST_INVALID_ARGUMENT;
    *out = NULL;
    FILE *f = fopen(path, "r");
    if (!f) {
        say(LOG_ERROR, "cannot open model %s%s", path, "");
        return ST_IO_ERROR;
    }
    model *m = calloc(1, sizeof *m);
    char line[256], roles[256] = "";
    while (m && fgets(line, sizeof line, f)) {
        label *l = &m->labels[m->n_labels];
        if (strncmp(line, "roles ", 6) == 0) {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(roles, sizeof roles, "%s", line + 6);
            for (char *w = strtok(line + 6, " \t"); w; w = strtok(NULL, " \t"))
                m->roles |= !strcmp(w, "asr") ? ROLE_ASR : !strcmp(w, "diarize") ? ROLE_DIARIZE
                          : !strcmp(w, "langid") ? ROLE_LANGID : !strcmp(w, "vad") ? ROLE_VAD : 0;
        } else if (m->n_labels < 32 && sscanf(line, "label %15s %47s %lf", l->code, l->name, &l->pitch) == 3 && l->pitch > 0) {
            m->n_labels++;
        }
    }
    fclose(f);
    if (!m || !m->roles || ((m->roles & ROLE_LANGID) && m->n_labels == 0)) {
        free(m);
        say(LOG_ERROR, "%s is not a model file%s", path, "");
        return ST_INVALID_MODEL;
    }
    say(LOG_INFO, "loaded stand-in model %s (roles: %s)", path, roles);
    *out = m;
    return ST_OK;
}

EXPORT unsigned transcribe_model_roles(const model *m) { return m ? m->roles : 0; }
EXPORT void transcribe_model_free(model *m) { free(m); }

/* Analysis shared by every role */

typedef struct { int f0, f1; double pitch; int speaker; } run;

static double frame_probability(const float *pcm, int n, int frame)
{
    int start = frame * FRAME, len = n - start < FRAME ? n - start : FRAME;
    double sum = 0;
    for (int i = start; i < start + len; i++)
        sum += (double)pcm[i] * pcm[i];
    double rms = sqrt(sum / len);
    return rms / (rms + ENERGY_FLOOR);
}

/* Zero crossings over the run's samples, rounded to 10 Hz. */
static double run_pitch(const float *pcm, int n, const run *r)
{
    int start = r->f0 * FRAME, end = r->f1 * FRAME < n ? r->f1 * FRAME : n, crossings = 0;
    for (int i = start + 1; i < end; i++)
        crossings += (pcm[i - 1] < 0) != (pcm[i] < 0);
    double hz = crossings / 2.0 / ((double)(end - start) / RATE);
    return 10.0 * round(hz / 10.0);
}

/* Splits pcm into speech runs, each with its pitch; probs, if given, receives one probability a
 * frame. */
static int find_runs(const float *pcm, int n, double threshold, float *probs, run **out)
{
    int frames = (n + FRAME - 1) / FRAME, count = 0;
    run *runs = calloc(frames / 2 + 1, sizeof *runs);
    for (int f = 0; runs && f < frames; f++) {
        double p = frame_probability(pcm, n, f);
        if (probs)
            probs[f] = (float)p;
        bool speech = p > threshold;
        if (speech && (count == 0 || runs[count - 1].f1 != f))
            runs[count++] = (run){ f, f + 1, 0, 0 };
        else if (speech)
            runs[count - 1].f1 = f + 1;
    }
    for (int i = 0; i < count; i++)
        runs[i].pitch = run_pitch(pcm, n, &runs[i]);
    *out = runs;
    return count;
}

static int64_t frame_ms(int frame, int n)
{
    int64_t sample = (int64_t)frame * FRAME < n ? (int64_t)frame * FRAME : n;
    return sample * 1000 / RATE;
}

/* Sessions: one shape for every role, holding the last run's results. */

typedef struct {
    const model *model;
    int n_samples, n_runs, n_frames;
    run *runs;
    float *probs;
    char **texts;
    char *full_text;
    int n_candidates;
    langid_candidate candidates[32];
    float allowed_mass;
    int n_voices;
    double voices[256];      /* the pitch of each speaker met over the session's life */
} session;

static void session_clear(session *s)
{
    for (int i = 0; s->texts && i < s->n_runs; i++)
        free(s->texts[i]);
    free(s->texts);
    free(s->runs);
    free(s->probs);
    free(s->full_text);
    s->texts = NULL;
    s->runs = NULL;
    s->probs = NULL;
    s->full_text = NULL;
    s->n_runs = s->n_frames = s->n_candidates = 0;
}

static int session_open(const model *m, unsigned role, session **out)
{
    if (!m || !out)
        return ST_INVALID_ARGUMENT;
    *out = NULL;
    if (!(m->roles & role))
        return ST_UNSUPPORTED;
    session *s = calloc(1, sizeof *s);
    if (!s)
        return ST_INVALID_ARGUMENT;
    s->model = m;
    *out = s;
    return ST_OK;
}

static void session_close(session *s)
{
    if (!s)
        return;
    session_clear(s);
    free(s);
}

static int analyse(session *s, const float *pcm, int n, double threshold, bool keep_probs)
{
    if (!s || !pcm || n <= 0)
        return ST_INVALID_ARGUMENT;
    session_clear(s);
    s->n_samples = n;
    s->n_frames = (n + FRAME - 1) / FRAME;
    s->probs = keep_probs ? calloc(s->n_frames, sizeof *s->probs) : NULL;
    s->n_runs = find_runs(pcm, n, threshold, s->probs, &s->runs);
    /* Runs of like pitch (within 10%) share a speaker id, numbered from 0 in order of first
     * appearance in the session, so that ids hold across the windows of one file. */
    for (int i = 0; i < s->n_runs; i++) {
        double pitch = s->runs[i].pitch;
        int k = 0;
        while (k < s->n_voices && fabs(pitch - s->voices[k]) > 0.1 * fmax(pitch, s->voices[k]))
            k++;
        if (k == s->n_voices && k < 256)
            s->voices[s->n_voices++] = pitch;
        s->runs[i].speaker = k;
    }
    return ST_OK;
}

/* ASR */

EXPORT void transcribe_run_params_init(run_params *p)
{
    memset(p, 0, sizeof *p);
    p->struct_size = sizeof *p;
    p->timestamps = 1;
}

EXPORT int transcribe_session_init(const model *m, const void *params, session **out)
{
    (void)params;
    return session_open(m, ROLE_ASR, out);
}

EXPORT void transcribe_session_free(session *s) { session_close(s); }

EXPORT int transcribe_run(session *s, const float *pcm, int n, const run_params *params)
{
    int status = analyse(s, pcm, n, 0.5, false);
    if (status != ST_OK)
        return status;
    bool diarize = params && params->diarize == DIARIZE_ON;
    s->texts = calloc(s->n_runs + 1, sizeof *s->texts);
    s->full_text = calloc((size_t)s->n_runs * 24 + 1, 1);
    for (int i = 0; s->texts && s->full_text && i < s->n_runs; i++) {
        s->texts[i] = malloc(24);
        if (!s->texts[i])
            break;
        snprintf(s->texts[i], 24, "tone %d Hz", (int)s->runs[i].pitch);
        if (!diarize)
            s->runs[i].speaker = 0;
        if (i > 0)
            strcat(s->full_text, " ");
        strcat(s->full_text, s->texts[i]);
    }
    return ST_OK;
}

EXPORT const char *transcribe_full_text(const session *s) { return s && s->full_text ? s->full_text : ""; }
EXPORT int transcribe_n_segments(const session *s) { return s && s->texts ? s->n_runs : 0; }

EXPORT int transcribe_get_segment(const session *s, int i, segment *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    if (i < 0 || i >= transcribe_n_segments(s))
        return ST_OUT_OF_RANGE;
    memset(out, 0, sizeof *out);
    out->struct_size = sizeof *out;
    out->t0_ms = frame_ms(s->runs[i].f0, s->n_samples);
    out->t1_ms = frame_ms(s->runs[i].f1, s->n_samples);
    out->text = s->texts[i];
    out->speaker_id = s->runs[i].speaker;
    return ST_OK;
}

/* Diarize */

EXPORT int transcribe_diarize_session_init(const model *m, const void *params, session **out)
{
    (void)params;
    return session_open(m, ROLE_DIARIZE, out);
}

EXPORT void transcribe_diarize_session_free(session *s) { session_close(s); }

EXPORT int transcribe_diarize_run(session *s, const float *pcm, int n, const void *params)
{
    (void)params;
    return analyse(s, pcm, n, 0.5, false);
}

EXPORT int transcribe_diarize_n_segments(const session *s) { return s ? s->n_runs : 0; }

EXPORT int transcribe_diarize_get_segment(const session *s, int i, speaker_segment *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    if (i < 0 || i >= s->n_runs)
        return ST_OUT_OF_RANGE;
    *out = (speaker_segment){ sizeof *out, frame_ms(s->runs[i].f0, s->n_samples),
                              frame_ms(s->runs[i].f1, s->n_samples), s->runs[i].speaker, 1.0f };
    return ST_OK;
}

/* Language ID: each label's logit falls with the distance, in octaves, between its pitch and the
 * audio's mean speech pitch; probabilities are their softmax. */

EXPORT int transcribe_langid_session_init(const model *m, const void *params, session **out)
{
    (void)params;
    return session_open(m, ROLE_LANGID, out);
}

EXPORT void transcribe_langid_session_free(session *s) { session_close(s); }

static bool allowed(const langid_params *p, const char *code)
{
    if (!p || p->n_allowed <= 0)
        return true;
    for (int i = 0; i < p->n_allowed; i++)
        if (p->allowed[i] && strcmp(p->allowed[i], code) == 0)
            return true;
    return false;
}

EXPORT int transcribe_langid_run(session *s, const float *pcm, int n, const langid_params *params)
{
    int status = analyse(s, pcm, n, 0.5, false);
    if (status != ST_OK)
        return status;
    double weighted = 0, frames = 0, total = 0, mass = 0, p[32];
    for (int i = 0; i < s->n_runs; i++) {
        weighted += s->runs[i].pitch * (s->runs[i].f1 - s->runs[i].f0);
        frames += s->runs[i].f1 - s->runs[i].f0;
    }
    double pitch = frames > 0 ? weighted / frames : 0;
    const model *m = s->model;
    for (int i = 0; i < m->n_labels; i++) {
        double logit = pitch > 0 ? -4.0 * fabs(log2(pitch / m->labels[i].pitch)) : 0;
        p[i] = exp(logit);
        total += p[i];
        s->candidates[i] = (langid_candidate){ sizeof(langid_candidate), i, m->labels[i].code,
                                               m->labels[i].name, 0, (float)logit };
    }
    for (int i = 0; i < m->n_labels; i++)
        if (allowed(params, m->labels[i].code))
            mass += p[i] / total;
    for (int i = 0; i < m->n_labels; i++)
        if (allowed(params, m->labels[i].code)) {
            langid_candidate c = s->candidates[i];
            c.p = (float)(p[i] / total / mass);
            int j = s->n_candidates++;
            for (; j > 0 && s->candidates[j - 1].p < c.p; j--)
                s->candidates[j] = s->candidates[j - 1];
            s->candidates[j] = c;
        }
    s->allowed_mass = (float)mass;
    return ST_OK;
}

EXPORT int transcribe_langid_get_result(const session *s, langid_result *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    *out = (langid_result){ sizeof *out, s->n_candidates, s->allowed_mass };
    return ST_OK;
}

EXPORT int transcribe_langid_get_candidate(const session *s, int i, langid_candidate *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    if (i < 0 || i >= s->n_candidates)
        return ST_OUT_OF_RANGE;
    *out = s->candidates[i];
    return ST_OK;
}

/* VAD */

EXPORT int transcribe_vad_session_init(const model *m, const void *params, session **out)
{
    (void)params;
    return session_open(m, ROLE_VAD, out);
}

EXPORT void transcribe_vad_session_free(session *s) { session_close(s); }

EXPORT int transcribe_vad_get_info(const model *m, vad_info *out)
{
    if (!m || !out)
        return ST_INVALID_ARGUMENT;
    if (!(m->roles & ROLE_VAD))
        return ST_UNSUPPORTED;
    *out = (vad_info){ sizeof *out, RATE, FRAME };
    return ST_OK;
}

EXPORT int transcribe_vad_run(session *s, const float *pcm, int n, const vad_params *params)
{
    return analyse(s, pcm, n, params ? params->threshold : 0.5, true);
}

EXPORT int transcribe_vad_get_result(const session *s, vad_result *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    *out = (vad_result){ sizeof *out, s->n_frames, 0, s->n_runs };
    return ST_OK;
}

EXPORT const float *transcribe_vad_probs(const session *s) { return s ? s->probs : NULL; }

EXPORT int transcribe_vad_get_segment(const session *s, int i, vad_segment *out)
{
    if (!s || !out)
        return ST_INVALID_ARGUMENT;
    if (i < 0 || i >= s->n_runs)
        return ST_OUT_OF_RANGE;
    int64_t end = (int64_t)s->runs[i].f1 * FRAME;
    *out = (vad_segment){ sizeof *out, (int64_t)s->runs[i].f0 * FRAME, end < s->n_samples ? end : s->n_samples };
    return ST_OK;
}
