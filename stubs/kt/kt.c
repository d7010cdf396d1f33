/* kt.c -- a plain stand-in for the program's native core, kt.dll.
 * It has no decoding backends, no real noise removal and no speech recognition. What it does:
 * keeps one note's audio as mono 48 kHz float (loaded parts are mixed down and resampled
 * linearly), measures peak/RMS/noise floor, plays it through kt_pull, "cleans" it with a simple
 * noise gate set from the measured noise floor, exports MP3 (libmp3lame, 192 kbit/s) or 24-bit
 * WAV, marks stretches of speech by their energy (no words), and writes 16 kHz WAV chunks for the
 * cloud step. The commands and events are the ones that src/ sends and reads, no others.
 * Build: gcc -shared -fPIC -O2 -o kt.dll stubs/kt/kt.c -lmp3lame -lpthread -lm */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <lame/lame.h>

#define SR 48000
typedef void (*evfn)(const char *json, void *ctx);
typedef struct { int refs; int64_t n; float d[]; } Buf;   /* refs guarded by the engine mutex */
typedef struct {
    pthread_mutex_t mu; evfn fn; void *ctx;
    Buf *audio, *render;            /* render is the gate output for the current audio, or NULL */
    unsigned gen, seq;              /* gen changes whenever the audio changes */
    char *name; double peak, rms, noise;
    int playing; int64_t pos; int exporting, transcribing;
} Eng;

/* ---- small string builder ---- */
typedef struct { char *s; size_t n, cap; } Sb;
static void sb_put(Sb *b, const char *p, size_t n) {
    if (b->n + n + 1 > b->cap) { b->cap = (b->n + n + 1) * 2; b->s = realloc(b->s, b->cap); }
    memcpy(b->s + b->n, p, n); b->n += n; b->s[b->n] = 0;
}
static void sb_f(Sb *b, const char *f, ...) {
    char t[512]; va_list a; va_start(a, f); int n = vsnprintf(t, sizeof t, f, a); va_end(a);
    sb_put(b, t, n < (int)sizeof t ? (size_t)n : sizeof t - 1);
}
static void sb_num(Sb *b, double v) {       /* a JSON number: 6 decimals, trailing zeros cut */
    char t[64]; if (!isfinite(v)) v = 0;
    snprintf(t, sizeof t, "%.6f", v);
    char *e = t + strlen(t); while (e[-1] == '0') *--e = 0; if (e[-1] == '.') *--e = 0;
    if (!strcmp(t, "-0")) strcpy(t, "0");
    sb_put(b, t, strlen(t));
}
static void sb_str(Sb *b, const char *s) {  /* a JSON string, escaped */
    sb_put(b, "\"", 1);
    for (; s && *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') { sb_put(b, "\\", 1); sb_put(b, s, 1); }
        else if (c == '\n') sb_put(b, "\\n", 2); else if (c == '\r') sb_put(b, "\\r", 2);
        else if (c == '\t') sb_put(b, "\\t", 2);
        else if (c < 0x20) sb_f(b, "\\u%04x", c); else sb_put(b, s, 1);
    }
    sb_put(b, "\"", 1);
}
static char *dupstr(const char *s) { Sb b = {0}; sb_put(&b, s ? s : "", s ? strlen(s) : 0); return b.s; }

/* ---- minimal JSON reader: one flat object; nested values are skipped ---- */
enum { J_STR, J_NUM, J_BOOL, J_NULL, J_OTHER };
typedef struct { char *key, *str; double num; int type; } Kv;
typedef struct { Kv kv[32]; int n; } Obj;
static void ws(const char **p) { while (**p == ' ' || **p == '\t' || **p == '\n' || **p == '\r') (*p)++; }
static int hex4(const char *p, unsigned *u) {
    *u = 0;
    for (int i = 0; i < 4; i++) {
        char c = p[i]; int v = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (v < 0) return 0;
        *u = *u * 16 + (unsigned)v;
    }
    return 1;
}
static char *jstr(const char **p) {          /* at '"'; returns malloc'd UTF-8 or NULL */
    Sb b = {0}; sb_put(&b, "", 0); (*p)++;
    for (;;) {
        unsigned char c = (unsigned char)*(*p)++;
        if (!c || c < 0x20) { free(b.s); return NULL; }
        if (c == '"') return b.s;
        if (c != '\\') { sb_put(&b, (const char *)&c, 1); continue; }
        char e = *(*p)++, o;
        switch (e) {
        case '"': case '\\': case '/': o = e; break;
        case 'b': o = '\b'; break; case 'f': o = '\f'; break; case 'n': o = '\n'; break;
        case 'r': o = '\r'; break; case 't': o = '\t'; break;
        case 'u': {
            unsigned u, l; char t[4]; int n;
            if (!hex4(*p, &u)) { free(b.s); return NULL; }
            *p += 4;
            if (u >= 0xD800 && u < 0xDC00 && (*p)[0] == '\\' && (*p)[1] == 'u' && hex4(*p + 2, &l) && l >= 0xDC00 && l < 0xE000) {
                u = 0x10000 + ((u - 0xD800) << 10) + (l - 0xDC00); *p += 6;
            } else if (u >= 0xD800 && u < 0xE000) u = 0xFFFD;
            if (u < 0x80) { t[0] = (char)u; n = 1; }
            else if (u < 0x800) { t[0] = (char)(0xC0 | u >> 6); t[1] = (char)(0x80 | (u & 63)); n = 2; }
            else if (u < 0x10000) { t[0] = (char)(0xE0 | u >> 12); t[1] = (char)(0x80 | (u >> 6 & 63)); t[2] = (char)(0x80 | (u & 63)); n = 3; }
            else { t[0] = (char)(0xF0 | u >> 18); t[1] = (char)(0x80 | (u >> 12 & 63)); t[2] = (char)(0x80 | (u >> 6 & 63)); t[3] = (char)(0x80 | (u & 63)); n = 4; }
            sb_put(&b, t, (size_t)n); continue;
        }
        default: free(b.s); return NULL;
        }
        sb_put(&b, &o, 1);
    }
}
static int jskip(const char **p, int depth) {  /* skips any value; 1 if well formed */
    ws(p);
    if (**p == '"') { char *s = jstr(p); free(s); return s != NULL; }
    if (**p == '{' || **p == '[') {
        char close = **p == '{' ? '}' : ']'; (*p)++; ws(p);
        if (depth > 64) return 0;
        if (**p == close) { (*p)++; return 1; }
        for (;;) {
            if (close == '}') { ws(p); if (**p != '"' || !jskip(p, depth + 1)) return 0; ws(p); if (*(*p)++ != ':') return 0; }
            if (!jskip(p, depth + 1)) return 0;
            ws(p);
            if (**p == ',') { (*p)++; continue; }
            if (**p == close) { (*p)++; return 1; }
            return 0;
        }
    }
    if (!strncmp(*p, "true", 4) || !strncmp(*p, "null", 4)) { *p += 4; return 1; }
    if (!strncmp(*p, "false", 5)) { *p += 5; return 1; }
    char *end; strtod(*p, &end);
    if (end == *p) return 0;
    *p = end; return 1;
}
static void obj_free(Obj *o) { for (int i = 0; i < o->n; i++) { free(o->kv[i].key); free(o->kv[i].str); } o->n = 0; }
static int jparse(const char *p, Obj *o) {
    o->n = 0; if (!p) return 0;
    ws(&p); if (*p++ != '{') return 0;
    ws(&p);
    if (*p == '}') { p++; goto end; }
    for (;;) {
        ws(&p); if (*p != '"') goto bad;
        char *k = jstr(&p); if (!k) goto bad;
        ws(&p); if (*p++ != ':') { free(k); goto bad; }
        ws(&p);
        Kv kv = { k, NULL, 0, J_OTHER };
        const char *v = p;
        if (*p == '"') { kv.str = jstr(&p); kv.type = J_STR; if (!kv.str) { free(k); goto bad; } }
        else if (!jskip(&p, 0)) { free(k); goto bad; }
        else if (!strncmp(v, "true", 4)) { kv.type = J_BOOL; kv.num = 1; }
        else if (!strncmp(v, "false", 5)) kv.type = J_BOOL;
        else if (!strncmp(v, "null", 4)) kv.type = J_NULL;
        else if (*v != '{' && *v != '[') { kv.type = J_NUM; kv.num = strtod(v, NULL); }
        if (o->n < 32) o->kv[o->n++] = kv; else { free(kv.key); free(kv.str); }
        ws(&p);
        if (*p == ',') { p++; continue; }
        if (*p++ == '}') break;
        goto bad;
    }
end:
    ws(&p); if (!*p) return 1;
bad:
    obj_free(o); return 0;
}
static Kv *get(Obj *o, const char *k) { for (int i = o->n - 1; i >= 0; i--) if (!strcmp(o->kv[i].key, k)) return &o->kv[i]; return NULL; }
static const char *gstr(Obj *o, const char *k) { Kv *v = get(o, k); return v && v->type == J_STR ? v->str : NULL; }
static int gnum(Obj *o, const char *k, double *d) { Kv *v = get(o, k); if (!v || v->type != J_NUM) return 0; *d = v->num; return 1; }

/* ---- buffers and state ---- */
static Buf *buf_new(int64_t n) { Buf *b = malloc(sizeof(Buf) + (size_t)(n > 0 ? n : 1) * sizeof(float)); if (b) { b->refs = 1; b->n = n; } return b; }
static void unref(Eng *e, Buf *b) {         /* caller does NOT hold the mutex */
    if (!b) return;
    pthread_mutex_lock(&e->mu); int last = --b->refs == 0; pthread_mutex_unlock(&e->mu);
    if (last) free(b);
}
static void emit(Eng *e, Sb *b) { if (e->fn) e->fn(b->s, e->ctx); free(b->s); }
static double db(double v) { return v < 1e-6 ? -120.0 : 20.0 * log10(v); }

/* 20 ms frame RMS of x (n samples); returns count, *out malloc'd */
static int64_t frame_rms(const float *x, int64_t n, double **out) {
    int64_t nf = n / 960; *out = malloc((size_t)(nf > 0 ? nf : 1) * sizeof(double));
    for (int64_t f = 0; f < nf; f++) {
        double s = 0; for (int i = 0; i < 960; i++) { double v = x[f * 960 + i]; s += v * v; }
        (*out)[f] = sqrt(s / 960);
    }
    return nf;
}
static int cmpd(const void *a, const void *b) { double x = *(const double *)a, y = *(const double *)b; return x < y ? -1 : x > y; }
static void analyse(const Buf *b, double *peak, double *rms, double *noise) {
    double pk = 0, s = 0, *fr;
    for (int64_t i = 0; i < b->n; i++) { double v = fabs(b->d[i]); if (v > pk) pk = v; s += v * v; }
    double r = b->n ? sqrt(s / (double)b->n) : 0;
    int64_t nf = frame_rms(b->d, b->n, &fr);
    if (nf > 0) { qsort(fr, (size_t)nf, sizeof *fr, cmpd); *noise = db(fr[nf / 10]); }   /* 10th percentile */
    else *noise = db(r);
    free(fr); *peak = db(pk); *rms = db(r);
}
/* mono mix + linear resample to 48 kHz, written to dst (count from out_len) */
static int64_t out_len(int64_t frames, double rate) { int64_t n = (int64_t)floor((double)frames * SR / rate + 0.5); return n < 1 ? 1 : n; }
static void to48(const float *pcm, int64_t frames, int ch, double rate, float *dst, int64_t n) {
    for (int64_t i = 0; i < n; i++) {
        double t = (double)i * rate / SR; int64_t i0 = (int64_t)t; double f = t - (double)i0;
        if (i0 >= frames - 1) { i0 = frames - 1; f = 0; }
        double a = 0, b = 0;
        for (int c = 0; c < ch; c++) { a += pcm[i0 * ch + c]; if (f > 0) b += pcm[(i0 + 1) * ch + c]; }
        dst[i] = (float)((a * (1 - f) + b * f) / ch);
    }
}
/* Replace (replace=1) or extend the audio; built outside the lock, swapped in under it. */
static int put_audio(Eng *e, const float *pcm, int64_t frames, int ch, double rate, const char *name, int replace) {
    if (!e || !pcm || frames <= 0 || ch <= 0 || !(rate > 0) || !isfinite(rate)) return 0;
    int64_t add = out_len(frames, rate);
    for (;;) {
        pthread_mutex_lock(&e->mu);
        Buf *old = replace ? NULL : e->audio; unsigned g = e->gen;
        if (old) old->refs++;
        pthread_mutex_unlock(&e->mu);
        int64_t have = old ? old->n : 0;
        Buf *nb = buf_new(have + add);
        if (!nb) { unref(e, old); return 0; }
        if (old) memcpy(nb->d, old->d, (size_t)have * sizeof(float));
        to48(pcm, frames, ch, rate, nb->d + have, add);
        double pk, rm, no; analyse(nb, &pk, &rm, &no);
        unref(e, old);
        pthread_mutex_lock(&e->mu);
        if (!replace && e->gen != g) { pthread_mutex_unlock(&e->mu); free(nb); continue; }  /* audio changed meanwhile */
        Buf *drop1 = e->audio, *drop2 = e->render; char *oldname = NULL;
        e->audio = nb; e->render = NULL; e->gen++;
        e->peak = pk; e->rms = rm; e->noise = no;
        if (replace) { oldname = e->name; e->name = dupstr(name); e->playing = 0; e->pos = 0; }
        pthread_mutex_unlock(&e->mu);
        free(oldname); unref(e, drop1); unref(e, drop2);
        return 1;
    }
}

void kt_load_backends(const char *dir) { (void)dir; }   /* the stand-in has no backends */
void *kt_create(evfn fn, void *ctx) {
    Eng *e = calloc(1, sizeof *e); if (!e) return NULL;
    pthread_mutex_init(&e->mu, NULL); e->fn = fn; e->ctx = ctx; e->name = dupstr("");
    return e;
}
int kt_load(void *e, const float *pcm, int64_t frames, int channels, double rate, const char *name, const char *details) {
    (void)details; return put_audio(e, pcm, frames, channels, rate, name, 1);
}
int kt_append(void *e, const float *pcm, int64_t frames, int channels, double rate) {
    return put_audio(e, pcm, frames, channels, rate, NULL, 0);
}
void kt_free(char *s) { free(s); }

void kt_pull(void *ev, float *out, int frames) {
    Eng *e = ev; int n = 0, ended = 0;
    if (!out || frames <= 0) return;
    if (e) {
        pthread_mutex_lock(&e->mu);   /* commands hold this only for short bookkeeping */
        Buf *b = e->render ? e->render : e->audio;
        if (e->playing && b) {
            int64_t left = b->n - e->pos; n = left < frames ? (int)(left > 0 ? left : 0) : frames;
            memcpy(out, b->d + e->pos, (size_t)n * sizeof(float)); e->pos += n;
            if (e->pos >= b->n) { e->playing = 0; ended = 1; }
        }
        pthread_mutex_unlock(&e->mu);
    }
    memset(out + n, 0, (size_t)(frames - n) * sizeof(float));
    if (ended) { Sb s = {0}; sb_f(&s, "{\"event\":\"ended\"}"); emit(e, &s); }
}

/* ---- long work on worker threads ---- */
typedef struct { Eng *e; Buf *b; unsigned gen; double noise; char *path, *fmt, *lang; } Job;
static Job *job(Eng *e, int prefer_render) {   /* under the mutex: snapshot the audio */
    Job *j = calloc(1, sizeof *j); j->e = e;
    j->b = prefer_render && e->render ? e->render : e->audio; j->b->refs++;
    j->gen = e->gen; j->noise = e->noise; return j;
}
static void job_end(Job *j) { unref(j->e, j->b); free(j->path); free(j->fmt); free(j->lang); free(j); }
static void spawn(void *(*f)(void *), Job *j) {
    pthread_t t; pthread_attr_t a; pthread_attr_init(&a); pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &a, f, j)) f(j);   /* no thread: do it here */
    pthread_attr_destroy(&a);
}

static void *apply_work(void *arg) {          /* noise gate: open above noise floor + 6 dB */
    Job *j = arg; Eng *e = j->e; const Buf *in = j->b;
    Buf *o = buf_new(in->n);
    double thr = pow(10, (j->noise + 6) / 20), floor_g = pow(10, -24 / 20.0);   /* closed: -24 dB */
    double ke = exp(-1.0 / (0.010 * SR)), ka = exp(-1.0 / (0.002 * SR)), kr = exp(-1.0 / (0.080 * SR));
    double env = 0, g = floor_g;
    for (int64_t i = 0; o && i < in->n; i++) {
        double x = in->d[i]; env = ke * env + (1 - ke) * x * x;                /* 10 ms power envelope */
        double target = sqrt(env) > thr ? 1.0 : floor_g, k = target > g ? ka : kr;
        g = k * g + (1 - k) * target; o->d[i] = (float)(x * g);
    }
    int ok = 0;
    pthread_mutex_lock(&e->mu);
    if (o && e->gen == j->gen) { Buf *t = e->render; e->render = o; o = t; ok = 1; }
    pthread_mutex_unlock(&e->mu);
    if (o) unref(e, o);   /* the replaced render, or ours when the audio changed */
    if (ok) { Sb s = {0}; sb_f(&s, "{\"event\":\"rendered\"}"); emit(e, &s); }
    job_end(j); return NULL;
}

static void le(FILE *f, uint32_t v, int n) { for (int i = 0; i < n; i++) fputc((int)(v >> (8 * i) & 255), f); }
static void wav_head(FILE *f, int64_t n, int rate, int bytes) {
    uint32_t data = (uint32_t)(n * bytes);
    fwrite("RIFF", 1, 4, f); le(f, 36 + data, 4); fwrite("WAVEfmt ", 1, 8, f); le(f, 16, 4); le(f, 1, 2); le(f, 1, 2);
    le(f, (uint32_t)rate, 4); le(f, (uint32_t)(rate * bytes), 4); le(f, (uint32_t)bytes, 2); le(f, (uint32_t)(8 * bytes), 2);
    fwrite("data", 1, 4, f); le(f, data, 4);
}
static const char *write_wav24(FILE *f, const Buf *b) {
    if ((uint64_t)b->n * 3 > 0xFFFFFF00u) return "too long for WAV";
    wav_head(f, b->n, SR, 3);
    unsigned char t[3 * 4096];
    for (int64_t i = 0; i < b->n;) {
        int k = 0;
        for (; k < 4096 && i < b->n; k++, i++) {
            double v = b->d[i] * 8388607.0; v = v > 8388607 ? 8388607 : v < -8388608 ? -8388608 : v;
            int32_t s = (int32_t)lrint(v); t[3 * k] = (unsigned char)s; t[3 * k + 1] = (unsigned char)(s >> 8); t[3 * k + 2] = (unsigned char)(s >> 16);
        }
        if (fwrite(t, 3, (size_t)k, f) != (size_t)k) return "write failed";
    }
    return NULL;
}
static const char *write_mp3(FILE *f, const Buf *b) {
    lame_global_flags *g = lame_init(); if (!g) return "lame_init failed";
    lame_set_in_samplerate(g, SR); lame_set_out_samplerate(g, SR); lame_set_num_channels(g, 1);
    lame_set_mode(g, MONO); lame_set_brate(g, 192); lame_set_VBR(g, vbr_off);
    const char *err = lame_init_params(g) < 0 ? "lame_init_params failed" : NULL;
    enum { CH = 8192, MB = CH * 5 / 4 + 7200 };
    unsigned char *mp = malloc(MB);
    for (int64_t i = 0; !err && i < b->n; i += CH) {
        int k = (int)(b->n - i < CH ? b->n - i : CH);
        int r = lame_encode_buffer_ieee_float(g, b->d + i, b->d + i, k, mp, MB);
        if (r < 0 || fwrite(mp, 1, (size_t)r, f) != (size_t)r) err = "encode failed";
    }
    if (!err) { int r = lame_encode_flush(g, mp, MB); if (r < 0 || fwrite(mp, 1, (size_t)r, f) != (size_t)r) err = "encode failed"; }
    if (!err) {   /* the Info/LAME tag frame, so players know the exact length */
        size_t r = lame_get_lametag_frame(g, mp, MB);
        if (r > 0 && r <= MB && fseek(f, 0, SEEK_SET) == 0) fwrite(mp, 1, r, f);
    }
    free(mp); lame_close(g); return err;
}
static void *export_work(void *arg) {
    Job *j = arg; Eng *e = j->e; const char *err = NULL;
    FILE *f = fopen(j->path, "wb");
    if (!f) err = strerror(errno);
    else {
        err = !strcmp(j->fmt, "wav24") ? write_wav24(f, j->b) : write_mp3(f, j->b);
        if (fclose(f) && !err) err = "write failed";
        if (err) remove(j->path);
    }
    pthread_mutex_lock(&e->mu); e->exporting--; pthread_mutex_unlock(&e->mu);
    Sb s = {0}; sb_f(&s, "{\"event\":\"%s\",\"path\":", err ? "exportFailed" : "exported"); sb_str(&s, j->path);
    if (err) { sb_put(&s, ",\"reason\":", 10); sb_str(&s, err); }
    sb_put(&s, "}", 1); emit(e, &s);
    job_end(j); return NULL;
}

static void *transcribe_work(void *arg) {     /* speech = 20 ms frames above noise + 10 dB */
    Job *j = arg; Eng *e = j->e; double *fr;
    int64_t nf = frame_rms(j->b->d, j->b->n, &fr);
    double thr = pow(10, (j->noise + 10) / 20);
    Sb s = {0}; sb_f(&s, "{\"event\":\"transcript\",\"segments\":[");
    int first = 1; int64_t a = -1, z = -1;   /* current stretch: frames [a, z) */
    for (int64_t f = 0; f <= nf; f++) {
        int on = f < nf && fr[f] > thr;
        if (on && a >= 0 && f - z <= 15) { z = f + 1; continue; }   /* gaps up to 300 ms merge */
        if (on && a < 0) { a = f; z = f + 1; continue; }
        if ((on || f == nf) && a >= 0) {
            if (z - a >= 13) {   /* at least 260 ms */
                double t0 = a * 0.02, t1 = z * 0.02; char txt[64];
                snprintf(txt, sizeof txt, "[speech, %.1f s]", t1 - t0);
                sb_f(&s, "%s{\"start\":", first ? "" : ","); sb_num(&s, t0); sb_f(&s, ",\"end\":"); sb_num(&s, t1);
                sb_f(&s, ",\"text\":"); sb_str(&s, txt); sb_put(&s, "}", 1); first = 0;
            }
            a = on ? f : -1; z = on ? f + 1 : -1;
        }
    }
    free(fr);
    sb_f(&s, "],\"language\":"); sb_str(&s, j->lang); sb_put(&s, "}", 1);
    pthread_mutex_lock(&e->mu); e->transcribing--; pthread_mutex_unlock(&e->mu);
    emit(e, &s); job_end(j); return NULL;
}

static int mkdirs(const char *dir) {
    char *p = dupstr(dir); int ok = 1;
    for (char *c = p + 1; ok && *c; c++)
        if (*c == '/') { *c = 0; if (mkdir(p, 0777) && errno != EEXIST) ok = 0; *c = '/'; }
    if (ok && mkdir(p, 0777) && errno != EEXIST) ok = 0;
    free(p); return ok;
}
/* [from,to) at 16 kHz: windowed-sinc low-pass (cutoff 7.2 kHz, 63 taps) before taking every 3rd sample */
static const char *cloud_audio(Buf *b, Obj *o, Sb *r, unsigned seq) {
    const char *dir = gstr(o, "dir"); double from = 0, to = (double)b->n / SR, ms;
    if (!dir || !*dir) return "dir";
    if (!gnum(o, "maxSec", &ms) || !(ms > 0)) return "maxSec";
    gnum(o, "from", &from); gnum(o, "to", &to);
    int64_t s0 = (int64_t)floor(fmax(from, 0) * SR), s1 = (int64_t)ceil(fmin(to, (double)b->n / SR) * SR);
    if (s1 > b->n) s1 = b->n;
    if (s1 - s0 < 3) return "span";
    if (!mkdirs(dir)) return "dir";
    enum { T = 63 }; float h[T]; double hs = 0;
    for (int i = 0; i < T; i++) {
        double m = i - (T - 1) / 2.0, x = 2 * 7200.0 / SR;
        double v = m == 0 ? x : sin(M_PI * x * m) / (M_PI * m);
        v *= 0.42 - 0.5 * cos(2 * M_PI * i / (T - 1)) + 0.08 * cos(4 * M_PI * i / (T - 1));   /* Blackman */
        h[i] = (float)v; hs += v;
    }
    for (int i = 0; i < T; i++) h[i] = (float)(h[i] / hs);
    int64_t total = (s1 - s0) / 3, per = (int64_t)floor(ms * 16000); if (per < 1) per = 1;
    sb_f(r, "{\"ok\":true,\"chunks\":[");
    size_t dl = strlen(dir); int slash = dir[dl - 1] == '/';
    for (int64_t k0 = 0, idx = 0; k0 < total; k0 += per, idx++) {
        int64_t cnt = total - k0 < per ? total - k0 : per;
        Sb path = {0}; sb_put(&path, dir, dl); sb_f(&path, "%skt-cloud-%u-%03lld.wav", slash ? "" : "/", seq, (long long)idx);
        FILE *f = fopen(path.s, "wb");
        if (!f) { free(path.s); return "write"; }
        wav_head(f, cnt, 16000, 2);
        for (int64_t k = k0; k < k0 + cnt; k++) {
            int64_t c = s0 + 3 * k; double acc = 0;
            for (int i = 0; i < T; i++) { int64_t q = c + i - (T - 1) / 2; if (q >= 0 && q < b->n) acc += h[i] * b->d[q]; }
            long v = lrint(acc * 32767); v = v > 32767 ? 32767 : v < -32768 ? -32768 : v;
            fputc((int)(v & 255), f); fputc((int)(v >> 8 & 255), f);
        }
        int bad = ferror(f); if (fclose(f) || bad) { remove(path.s); free(path.s); return "write"; }
        sb_f(r, "%s{\"path\":", idx ? "," : ""); sb_str(r, path.s); free(path.s);
        sb_f(r, ",\"offset\":"); sb_num(r, (double)(s0 + 3 * k0) / SR); sb_put(r, "}", 1);
    }
    sb_put(r, "]}", 2); return NULL;
}

/* ---- commands ---- */
char *kt_call(void *ev, const char *json) {
    Eng *e = ev; Obj o; Sb r = {0};
    if (!jparse(json, &o)) return dupstr("{\"ok\":false,\"error\":\"json\"}");
    const char *cmd = gstr(&o, "cmd"); if (!cmd) cmd = "";
    int known = !strcmp(cmd, "state") || !strcmp(cmd, "playState") || !strcmp(cmd, "play") || !strcmp(cmd, "pause") || !strcmp(cmd, "apply")
        || !strcmp(cmd, "export") || !strcmp(cmd, "transcribe") || !strcmp(cmd, "release") || !strcmp(cmd, "cloudAudio");
    if (!known || !e) { obj_free(&o); return dupstr("{\"ok\":false,\"error\":\"unknown\"}"); }
    const char *path = gstr(&o, "path"), *fmt = gstr(&o, "format"), *model = gstr(&o, "model");
    const char *err = NULL; struct stat st; double from; Job *j = NULL; void *(*work)(void *) = NULL;
    pthread_mutex_lock(&e->mu);
    Buf *a = e->audio;
    if (!a && (!strcmp(cmd, "play") || !strcmp(cmd, "apply") || !strcmp(cmd, "export") || !strcmp(cmd, "transcribe") || !strcmp(cmd, "cloudAudio")))
        err = "noaudio";
    else if (!strcmp(cmd, "state")) {
        sb_f(&r, "{\"loaded\":%s,\"fileName\":", a ? "true" : "false"); sb_str(&r, a ? e->name : "");
        sb_f(&r, ",\"duration\":"); sb_num(&r, a ? (double)a->n / SR : 0); sb_f(&r, ",\"position\":"); sb_num(&r, (double)e->pos / SR);
        sb_f(&r, ",\"playing\":%s,\"analysis\":", e->playing ? "true" : "false");
        if (a) { sb_f(&r, "{\"peakDb\":"); sb_num(&r, e->peak); sb_f(&r, ",\"rmsDb\":"); sb_num(&r, e->rms); sb_f(&r, ",\"noiseDb\":"); sb_num(&r, e->noise); sb_put(&r, "}", 1); }
        else sb_f(&r, "null");
        sb_f(&r, ",\"fullRenderIsCurrent\":%s,\"exporting\":%s,\"transcribing\":%s}", e->render ? "true" : "false",
             e->exporting ? "true" : "false", e->transcribing ? "true" : "false");
    } else if (!strcmp(cmd, "playState")) {
        sb_f(&r, "{\"playing\":%s,\"position\":", e->playing ? "true" : "false"); sb_num(&r, (double)e->pos / SR); sb_put(&r, "}", 1);
    } else if (!strcmp(cmd, "play")) {
        if (gnum(&o, "from", &from)) { int64_t p = (int64_t)llround(fmax(from, 0) * SR); e->pos = p < a->n ? p : a->n; }
        if (e->pos >= a->n) e->pos = 0;   /* playing from the end starts over */
        e->playing = 1;
    } else if (!strcmp(cmd, "pause")) e->playing = 0;
    else if (!strcmp(cmd, "apply")) { j = job(e, 0); work = apply_work; }
    else if (!strcmp(cmd, "export")) {
        if (!path || !*path) err = "path";
        else if (!fmt || (strcmp(fmt, "mp3_192") && strcmp(fmt, "wav24"))) err = "format";
        else { j = job(e, 1); j->path = dupstr(path); j->fmt = dupstr(fmt); e->exporting++; work = export_work; }
    } else if (!strcmp(cmd, "transcribe")) {
        if (!model || stat(model, &st)) err = "model";
        else { j = job(e, 0); const char *l = gstr(&o, "language"); j->lang = dupstr(l ? l : "auto"); e->transcribing++; work = transcribe_work; }
    } else if (!strcmp(cmd, "cloudAudio")) {
        a->refs++; unsigned seq = ++e->seq;
        pthread_mutex_unlock(&e->mu);           /* file writing happens outside the lock */
        err = cloud_audio(a, &o, &r, seq);
        unref(e, a);
        pthread_mutex_lock(&e->mu);
    }   /* release: no model is ever in use */
    pthread_mutex_unlock(&e->mu);
    if (work) spawn(work, j);   /* outside the lock: the work takes it itself */
    obj_free(&o);
    if (err) { free(r.s); r.s = NULL; r.n = r.cap = 0; sb_f(&r, "{\"ok\":false,\"error\":"); sb_str(&r, err); sb_put(&r, "}", 1); }
    else if (!r.s) sb_f(&r, "{\"ok\":true}");
    return r.s;
}
