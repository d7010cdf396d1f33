#!/usr/bin/env python3
"""Stands in for the cloud transcription service (Groq's OpenAI-compatible Whisper API) for
runs and tests on this machine. It recognises no words: in the upload (PCM WAV, or what Debian's
ffmpeg decodes) it finds stretches of speech by loudness and answers each as
"[speech N s, not recognised]".

Start: python3 stubs/cloud_server.py PORT KEY [BASE]   (BASE defaults to /openai/v1)
PORT 0 picks a free port; the first stdout line is "listening 127.0.0.1:PORT".
Point the app at it with KT_CLOUD_API=http://127.0.0.1:PORT/openai/v1
"""
import array, json, math, operator, re, struct, subprocess, sys, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, KEY = int(sys.argv[1]), sys.argv[2]
BASE = ("/" + (sys.argv[3] if len(sys.argv) > 3 else "/openai/v1").strip("/")).rstrip("/")
MAX_FILE = 25 * 1000 * 1000  # 25 MB in decimal megabytes (25,000,000 bytes)
FRAME = 0.02                 # seconds per loudness frame
GAP, BLIP = 0.3, 0.15        # merge pauses under GAP s, drop stretches under BLIP s


def read_wav(b):
    """(interleaved samples, full scale, rate, channels), or None if not a readable WAV."""
    if b[:4] != b"RIFF" or b[8:12] != b"WAVE":
        return None
    i, fmt = 12, None
    while i + 8 <= len(b):
        cid, n = b[i:i + 4], struct.unpack_from("<I", b, i + 4)[0]
        d = b[i + 8:i + 8 + n]
        if cid == b"fmt " and len(d) >= 16:
            tag, ch, rate, _, align, bits = struct.unpack_from("<HHIIHH", d)
            if tag == 0xFFFE and len(d) >= 26:  # WAVE_FORMAT_EXTENSIBLE
                tag = struct.unpack_from("<H", d, 24)[0]
            fmt = tag, ch, rate, align, bits
        elif cid == b"data" and fmt:
            tag, ch, rate, align, bits = fmt
            if not ch or not rate or align != ch * bits // 8:
                return None
            d = d[:len(d) // align * align]
            if (tag, bits) == (1, 24):  # widen to 32-bit: zero low byte
                w = bytearray(len(d) // 3 * 4)
                w[1::4], w[2::4], w[3::4] = d[0::3], d[1::3], d[2::3]
                d, tag, bits = bytes(w), 1, 32
            kind = {(1, 16): ("h", 32768.0), (1, 32): ("i", 2.0 ** 31), (3, 32): ("f", 1.0)}.get((tag, bits))
            return kind and (array.array(kind[0], d), kind[1], rate, ch)  # little-endian host
        i += 8 + n + (n & 1)
    return None


def read_other(b):
    """What ffmpeg decodes (OGG, MP3, M4A, FLAC, WebM...) as 16 kHz mono 16-bit, or None."""
    with tempfile.NamedTemporaryFile() as f:  # a file, not a pipe: M4A may keep its index at the end
        f.write(b)
        f.flush()
        r = subprocess.run(["ffmpeg", "-v", "error", "-i", f.name, "-f", "s16le", "-ac", "1", "-ar", "16000", "-"],
                           capture_output=True)
    return (array.array("h", r.stdout), 32768.0, 16000, 1) if r.returncode == 0 and r.stdout else None


def transcribe(wav, language):
    a, scale, rate, ch = wav
    step = max(1, int(rate * FRAME)) * ch
    db = []
    for j in range(0, len(a), step):
        s = a[j:j + step]
        rms = math.sqrt(sum(map(operator.mul, s, s)) / len(s)) / scale
        db.append(20 * math.log10(rms) if rms > 1e-10 else -200.0)
    floor = sorted(db)[len(db) // 10] if db else 0.0
    thr = max(floor + 10, -50.0)  # 10 dB over the noise floor, at least -50 dBFS
    dt = step / ch / rate
    runs = []
    for k, v in enumerate(db):
        if v > thr:
            if runs and k - runs[-1][1] <= GAP / dt:
                runs[-1][1] = k + 1
            else:
                runs.append([k, k + 1])
    dur = len(a) // ch / rate
    segs = []
    for s, e in runs:
        t0, t1 = round(s * dt, 2), round(min(e * dt, dur), 2)
        if t1 - t0 >= BLIP:
            segs.append({"id": len(segs), "start": t0, "end": t1,
                         "text": f"[speech {t1 - t0:.1f} s, not recognised]",
                         "no_speech_prob": 0.05, "avg_logprob": -0.5})
    return {"language": language or None, "duration": round(dur, 3),
            "text": " ".join(x["text"] for x in segs), "segments": segs}


def multipart(ctype, body):
    """{field name: bytes} from a multipart/form-data body, or None."""
    m = re.match(r'multipart/form-data;.*boundary="?([^";]+)', ctype or "", re.I)
    if not m:
        return None
    out = {}
    for p in body.split(b"--" + m.group(1).encode())[1:-1]:
        head, _, data = p.partition(b"\r\n\r\n")
        name = re.search(rb'\bname="?([^";\r\n]*)', head)
        if name:
            out[name.group(1).decode()] = data[:-2] if data.endswith(b"\r\n") else data
    return out


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):  # quiet
        pass

    def send(self, code, obj):
        body = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def fail(self, code, msg):
        self.send(code, {"error": {"message": msg}})

    def refused(self):
        bad = self.headers.get("Authorization") != "Bearer " + KEY
        bad and self.fail(401, "Invalid API Key")
        return bad

    def do_GET(self):
        if self.path.split("?")[0] != BASE + "/models":
            return self.fail(404, "Unknown request URL")
        if not self.refused():
            models = ("whisper-large-v3", "whisper-large-v3-turbo")
            self.send(200, {"object": "list", "data": [{"id": m, "object": "model"} for m in models]})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0] != BASE + "/audio/transcriptions":
            return self.fail(404, "Unknown request URL")
        if self.refused():
            return
        form = multipart(self.headers.get("Content-Type"), body)
        if form is None or "file" not in form:
            return self.fail(400, "no file in multipart form")
        data = form["file"]
        if len(data) > MAX_FILE:
            return self.fail(413, "file exceeds 25 MB")
        wav = read_wav(data) or read_other(data)
        if wav is None:
            return self.fail(400, "unreadable audio")
        lang = form.get("language", b"").decode("utf-8", "replace").strip()
        self.send(200, transcribe(wav, lang))


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print(f"listening 127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
