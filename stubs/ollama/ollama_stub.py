#!/usr/bin/env python3
"""Stand-in for the Ollama server (the local LLM engine) and for Anthropic's Messages API.

Used here because neither can be had on this machine or in CI: the real engine needs multi-GB
model files and api.anthropic.com needs the internet and a paid key. This is NOT a language model:
every answer is computed from the request (Python 3 standard library only, no canned replies):
  * chat text = the sentences of the conversation that share the most word stems with the question,
    each followed by its source marker [n] when it comes from a block that starts with "[n]";
  * for a JSON schema (Ollama "format", Anthropic output_config.format, or a schema quoted in a system
    prompt that asks for JSON) = an object that satisfies the schema, filled from the input: strings
    from the input's sentences (e-mail, domain, quoted phrase, date, time picked out when the field's
    name or description asks for one), enums = the value whose name or described words occur most in
    the input (else the first value), integers = the first number of the sentence, other numbers =
    the share of the input's words the sentence covers, booleans true when the field's words occur,
    arrays get one item when a sentence shares words with the system prompt's paragraph about the
    field, every property present;
  * embeddings = hashed bag of word stems (Polish diacritics folded), L2-normalised, DIM dimensions,
    so texts sharing words score higher under cosine.

Ollama endpoints: GET / , GET /api/version, GET /api/tags, POST /api/pull (NDJSON progress when
"stream" is not false), DELETE /api/delete, POST /api/chat (NDJSON stream or one object), POST /api/embed.
Models must be pulled first (chat/embed of an unknown model answer 404 as Ollama does); pulled
models are kept in <OLLAMA_MODELS>/stub-models.json.
Anthropic endpoint: POST /v1/messages (also ?beta=true), streamed as SSE (message_start,
content_block_start, content_block_delta/text_delta, content_block_stop, message_delta, message_stop)
or one message object; needs an x-api-key (or Bearer) header, model names must start with "claude-".

Start:  python3 ollama_stub.py serve    (the file is executable, so it can stand in for the engine
binary too: AIWA_ENGINE_EXE=<path>/ollama_stub.py for the 003 service, which runs "<exe> serve")
  OLLAMA_HOST          host:port to listen on (default 127.0.0.1:11434; port 0 = any free port)
  OLLAMA_MODELS        models directory (default ~/.ollama/models)
  OLLAMA_STUB_LOG_DIR  directory of access.log (default: the parent directory of OLLAMA_MODELS, i.e.
                       the data root; not its logs/ dir, where the service already writes this stdout)
The first stdout line is "Listening on <host>:<port> (version <v>)".

Access log: one line per request, to stdout and appended to <log dir>/access.log, in Ollama's
(Gin's) format; split on "|": field 0 "[GIN] yyyy/MM/dd - HH:mm:ss" (local time), 1 status,
2 latency, 3 client IP, 4 method and quoted path:
  [GIN] 2025/01/31 - 14:05:09 | 200 |    1.234567ms |       127.0.0.1 | POST     "/api/chat"
Point the Anthropic SDK here with ANTHROPIC_BASE_URL=http://<host>:<port> (SDK 12.60.0 reads it).
"""
import hashlib
import json
import math
import os
import re
import sys
import threading
import time
import unicodedata
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

VERSION = "0.0.0-stub"
DIM = 256
LOCK = threading.Lock()

# ------------------------------------------------------------------ text


def fold(s):
    s = (s or "").lower().replace("ł", "l")
    return "".join(c for c in unicodedata.normalize("NFKD", s) if not unicodedata.combining(c))


def words(s):
    return re.findall(r"[a-z0-9]+", fold(s))


def stem(w):
    return w[:5]


def stems(s):
    return {stem(w) for w in words(s) if len(w) >= 3 and not w.isdigit()}


def sentences(text):
    out = []
    for line in (text or "").splitlines():
        for part in re.split(r"(?<=[.!?])\s+", line.strip()):
            if len(part.strip()) > 1:
                out.append(part.strip())
    return out


def embed(text):
    v = [0.0] * DIM
    for w in words(text):
        if len(w) < 2:
            continue
        h = hashlib.md5(stem(w).encode()).digest()
        v[int.from_bytes(h[:4], "little") % DIM] += 1.0 if h[4] & 1 else -1.0
    n = math.sqrt(sum(x * x for x in v))
    return [x / n for x in v] if n > 0 else v


# ------------------------------------------------------------------ answers


class Ctx:
    """What the reply is computed from: the system text, the last user message, its focus part."""

    def __init__(self, system, user):
        self.system = system or ""
        self.user = user or ""
        m = re.search(r"<<<\n?(.*?)\n?>>>", self.user, re.S)
        paras = [p for p in re.split(r"\n\s*\n", self.user.strip()) if p.strip()]
        self.focus = m.group(1) if m else (paras[-1] if paras else "")
        self.sents = sentences(self.focus) or sentences(self.user) or [self.user.strip() or "-"]
        # In how many paragraphs of the system text a stem occurs: words used all over it say nothing.
        self.paras = [p for p in re.split(r"\n\s*\n", self.system) if p.strip()]
        self.df = {}
        for p in self.paras:
            for s in stems(p):
                self.df[s] = self.df.get(s, 0) + 1

    def described(self, name):
        """Words the system text uses for a field or a value: its paragraph "... (name) ...",
        the "(...)" right after it, or its "name: ..." / "name = ..." line."""
        if not name:
            return ""
        q = re.escape(name)
        out = [p for p in self.paras if re.search(r"\(%s\)" % q, p)]
        for pat in (r'["„]?\b%s\b["”]?\s*\(([^)]*)\)' % q, r"(?im)^\s*%s\s*:\s*(.+)$" % q, r"\b%s\s*=\s*([^;\n]+)" % q):
            out += [m.group(1) for m in re.finditer(pat, self.system)]
        return " ".join(out)

    def hits(self, cue, text):
        """Count of the cue's specific stems (4+ letters) that words of the text share."""
        cs = {stem(w) for w in words(cue) if len(w) >= 4 and self.df.get(stem(w), 0) <= 3}
        ts = {stem(w) for w in words(text) if len(w) >= 4}
        return sum(1 for c in cs if any(t.startswith(c) or c.startswith(t) for t in ts))

    def score(self, value):
        """How well an enum value fits the input: its own words (counted double) and the words the
        system text describes it with."""
        f = " " + " ".join(words(self.focus)) + " "
        return 2 * ((" " + " ".join(words(value)) + " ") in f) + self.hits(value + " " + self.described(value), self.focus)

    def best(self, values):
        """The values with the top score above 0, in schema order."""
        sc = [(self.score(v), v) for v in values if isinstance(v, str)]
        top = max((s for s, _ in sc), default=0)
        return [v for s, v in sc if s == top and s > 0]


def pick_type(t):
    if isinstance(t, list):
        real = [x for x in t if x != "null"]
        return (real[0] if real else "null"), "null" in t
    return t, False


def build(schema, ctx, name, sent, required):
    t, nullable = pick_type(schema.get("type", "object" if "properties" in schema else "string"))
    about = " ".join(words(name)) + " " + ctx.described(name)
    if "enum" in schema:
        vals = schema["enum"]
        return (ctx.best(vals) or vals or [None])[0]
    if t == "object":
        props = schema.get("properties", {})
        req = set(schema.get("required", []))
        return {k: build(s, ctx, k, sent, k in req) for k, s in props.items()}
    if t == "array":
        items = schema.get("items", {})
        if "enum" in items:
            return ctx.best(items["enum"])
        best = max(((ctx.hits(about, s), -i, s) for i, s in enumerate(ctx.sents)), default=(0, 0, ""))
        return [build(items, ctx, name, best[2], True)] if best[0] > 0 else []
    if t == "boolean":
        return ctx.hits(about, ctx.focus) > 0
    if t in ("integer", "number"):
        nums = [float(x) for x in re.findall(r"\d+", sent)]
        if t == "number":
            val = round(len(stems(sent) & stems(ctx.focus)) / max(1, len(stems(ctx.focus))), 2)
        else:
            val = nums[0] if nums else float(len(ctx.sents))
        val = max(schema.get("minimum", val), min(schema.get("maximum", val), val))
        return int(val) if t == "integer" else val
    if t == "string":
        nf, df = fold(name), fold(ctx.described(name))
        finders = []
        if "mail" in nf or "mail" in df or "adres" in df:
            finders.append(r"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")
        if "domain" in nf or "domen" in nf + df:
            finders.append(r"(?<![@\w.-])[a-z][\w-]*(?:\.[a-z][\w-]*)*\.[a-z]{2,}\b")
        if "phrase" in nf or "fraz" in df:
            finders.append(r"[„\"']([^\"”'\n]+)[\"”']")
        found = next((m.group(m.lastindex or 0) for src in (sent, ctx.focus, ctx.user) for rx in finders
                      for m in [re.search(rx, src)] if m), None)
        if "time" in nf and "text" not in nf:
            m = re.search(r"\b([01]?\d|2[0-3]):([0-5]\d)\b", sent)
            found = m and "%02d:%s" % (int(m.group(1)), m.group(2))
        if ("date" in nf or "deadline" in nf) and "text" not in nf and "time" not in nf:
            m = re.search(r"\b(\d{4})-(\d{2})-(\d{2})\b", sent) or re.search(r"\b(\d{1,2})\.(\d{1,2})\.(\d{4})\b", sent)
            if m:
                g = m.groups()
                found = "%s-%s-%s" % g if len(g[0]) == 4 else "%s-%02d-%02d" % (g[2], int(g[1]), int(g[0]))
        if found or (nullable and not required):
            return found or None
        return (sent or ctx.sents[0])[:300]
    return None


def find_schema(text):
    """A JSON schema quoted in a prompt: the first parseable {...} with "type":"object" or "properties"."""
    dec = json.JSONDecoder()
    for m in re.finditer(r"\{", text or ""):
        try:
            obj, _ = dec.raw_decode(text[m.start():])
        except ValueError:
            continue
        if isinstance(obj, dict) and (obj.get("type") == "object" or "properties" in obj):
            return obj
    return None


def chat_text(ctx):
    """Extractive reply: the sentences sharing most stems with the question ("LABEL: question" as
    the last paragraph), each with the [n] of the source block it stands in; without a question the
    headings and bullet lines of the input, else its sentences richest in repeated words."""
    paras = [p for p in re.split(r"\n\s*\n", ctx.user.strip()) if p.strip()]
    if len(paras) <= 1:
        one = ctx.user.strip()
        return one.rsplit(":", 1)[1].strip() if ":" in one else one
    label = re.match(r"^\s*[A-ZĄĆĘŁŃÓŚŹŻ ]{3,}:\s*(.+)", paras[-1], re.S)
    cands, n = [], None
    for line in "\n\n".join(paras[:-1] if label else paras).splitlines():
        mark = re.match(r"^\s*\[(\d+)\]\s*", line)
        if mark:
            n, line = mark.group(1), line[mark.end():]
        elif not line.strip() or re.match(r"^\s*[A-ZĄĆĘŁŃÓŚŹŻ ]{3,}:\s*$", line):
            n = None
        cands += [(s, n) for s in sentences(re.sub(r"^\s*[-*]\s+", "", line))]
    # The same sentence twice (context list and source block) is kept once, with its source marker.
    uniq = {}
    for s, mark in cands:
        uniq[s] = uniq.get(s) or mark
    cands = list(uniq.items())
    if label:
        q = stems(label.group(1))
        scored = sorted(((len(q & stems(s)), -i) for i, (s, _) in enumerate(cands)), reverse=True)
        keep = sorted(-i for sc, i in scored[:3] if sc > 0)
        if not keep:
            return "Brak w przekazanych danych informacji o: " + label.group(1).strip()
        return "\n".join("- " + cands[i][0] + (" [%s]" % cands[i][1] if cands[i][1] else "") for i in keep)
    lines = [ln.strip() for ln in ctx.user.splitlines() if re.match(r"^\s*(#|- )", ln)]
    if lines:
        return "\n".join(lines[:40])
    freq = {}
    for s, _ in cands:
        for w in stems(s):
            freq[w] = freq.get(w, 0) + 1
    top = sorted(range(len(cands)), key=lambda i: -sum(freq[w] for w in stems(cands[i][0])))[:4]
    return "\n".join(cands[i][0] for i in sorted(top))


def reply(system, turns, fmt):
    user = next((c for r, c in reversed(turns) if r == "user"), turns[-1][1] if turns else "")
    ctx = Ctx(system, user)
    schema = fmt if isinstance(fmt, dict) else None
    if schema is None and (fmt == "json" or "JSON" in system):
        schema = find_schema(system) or find_schema(user)
        if schema is None and fmt == "json":
            return json.dumps({"odpowiedz": chat_text(ctx)}, ensure_ascii=False)
    if schema is not None:
        return json.dumps(build(schema, ctx, "", ctx.sents[0], True), ensure_ascii=False)
    return chat_text(ctx)


def pieces(text):
    return re.findall(r"\S+\s*|\s+", text) or [""]


# ------------------------------------------------------------------ models on disk


def models_dir():
    return os.environ.get("OLLAMA_MODELS") or os.path.join(os.path.expanduser("~"), ".ollama", "models")


def models_file():
    return os.path.join(models_dir(), "stub-models.json")


def load_models():
    try:
        with open(models_file(), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {}


def save_models(m):
    os.makedirs(models_dir(), exist_ok=True)
    tmp = models_file() + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(m, f, indent=1)
    os.replace(tmp, models_file())


def full_name(name):
    name = (name or "").strip()
    return name if ":" in name.rsplit("/", 1)[-1] else name + ":latest"


def model_info(name):
    """Size and parameter label read off the tag ("qwen2.5:7b" = 7B, ~0.6 GB per billion)."""
    m = re.search(r"(\d+(?:\.\d+)?)b\b", name.split(":", 1)[-1]) or re.search(r"(\d+(?:\.\d+)?)b\b", name)
    billions = float(m.group(1)) if m else 0.57
    return int(billions * 0.6e9), ("%gB" % billions if m else "567M")


def now_iso():
    return datetime.now(timezone.utc).astimezone().isoformat()


# ------------------------------------------------------------------ HTTP


def log_dir():
    return os.environ.get("OLLAMA_STUB_LOG_DIR") or os.path.dirname(os.path.abspath(models_dir()))


def latency(sec):
    if sec < 1e-3:
        return "%.3fµs" % (sec * 1e6)
    if sec < 1:
        return "%.6fms" % (sec * 1e3)
    return "%.6fs" % sec


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ollama-stub"

    def log_message(self, *_):
        pass

    # ---- plumbing
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    break
                data += self.rfile.read(size)
                self.rfile.readline()
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(data or b"{}")
        except ValueError:
            return None

    def send(self, code, obj, ctype="application/json; charset=utf-8"):
        raw = (obj if isinstance(obj, str) else json.dumps(obj, ensure_ascii=False)).encode()
        self.status = code
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def start_stream(self, ctype):
        self.status = 200
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()

    def chunk(self, text):
        raw = text.encode()
        self.wfile.write(b"%x\r\n%s\r\n" % (len(raw), raw))
        self.wfile.flush()

    def end_stream(self):
        self.wfile.write(b"0\r\n\r\n")
        self.wfile.flush()

    def parse_request(self):
        self.t0 = time.time()   # from the request line on, not from the idle wait of a kept-alive connection
        return super().parse_request()

    def handle_one_request(self):
        self.t0, self.status = time.time(), 0
        super().handle_one_request()
        if self.status:
            line = "[GIN] %s | %3d | %13s | %15s | %-7s  \"%s\"" % (
                time.strftime("%Y/%m/%d - %H:%M:%S"), self.status, latency(time.time() - self.t0),
                self.client_address[0], self.command, self.path.split("?")[0])
            print(line, flush=True)
            try:
                os.makedirs(log_dir(), exist_ok=True)
                with LOCK, open(os.path.join(log_dir(), "access.log"), "a", encoding="utf-8") as f:
                    f.write(line + "\n")
            except OSError:
                pass

    def do_HEAD(self):
        self.status = 200
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_GET(self):
        p = self.path.split("?")[0]
        if p == "/":
            return self.send(200, "Ollama is running", "text/plain; charset=utf-8")
        if p == "/api/version":
            return self.send(200, {"version": VERSION})
        if p == "/api/tags":
            ms = load_models()
            return self.send(200, {"models": [dict(name=k, model=k, **v) for k, v in sorted(ms.items())]})
        self.send(404, "404 page not found", "text/plain")

    def do_DELETE(self):
        if self.path.split("?")[0] != "/api/delete":
            return self.send(404, "404 page not found", "text/plain")
        req = self.body() or {}
        name = full_name(req.get("model") or req.get("name"))
        with LOCK:
            ms = load_models()
            if name not in ms:
                return self.send(404, {"error": "model '%s' not found" % name})
            del ms[name]
            save_models(ms)
        self.send(200, "", "text/plain")

    def do_POST(self):
        p = self.path.split("?")[0]
        req = self.body()
        if req is None:
            return self.send(400, {"error": "invalid JSON in request body"})
        if p == "/api/pull":
            return self.pull(req)
        if p == "/api/chat":
            return self.chat(req)
        if p == "/api/embed":
            return self.embed(req)
        if p == "/v1/messages":
            return self.messages(req)
        self.send(404, "404 page not found", "text/plain")

    # ---- Ollama
    def pull(self, req):
        raw = (req.get("model") or req.get("name") or "").strip()
        if not re.fullmatch(r"[\w.\-/]+(:[\w.\-]+)?", raw):
            return self.send(400, {"error": "invalid model name"})
        name = full_name(raw)
        size, params = model_info(name)
        digest = hashlib.sha256(name.encode()).hexdigest()
        steps = [{"status": "pulling manifest"}]
        steps += [{"status": "pulling " + digest[:12], "digest": "sha256:" + digest, "total": size,
                   "completed": size * i // 8} for i in range(9)]
        steps += [{"status": "verifying sha256 digest"}, {"status": "writing manifest"}, {"status": "success"}]
        with LOCK:
            ms = load_models()
            ms[name] = {"modified_at": now_iso(), "size": size, "digest": digest,
                        "details": {"format": "gguf", "family": (re.match(r"[a-z]+", name) or re.match(r".*", name)).group(0),
                                    "parameter_size": params, "quantization_level": "Q4_K_M"}}
            save_models(ms)
        if req.get("stream") is False:
            return self.send(200, {"status": "success"})
        self.start_stream("application/x-ndjson")
        for s in steps:
            self.chunk(json.dumps(s) + "\n")
            time.sleep(0.01)
        self.end_stream()

    def known(self, model):
        if full_name(model) in load_models():
            return True
        self.send(404, {"error": "model \"%s\" not found, try pulling it first" % model})
        return False

    def chat(self, req):
        model = req.get("model") or ""
        if not self.known(model):
            return
        msgs = req.get("messages") or []
        system = "\n".join(m.get("content", "") for m in msgs if m.get("role") == "system")
        turns = [(m.get("role"), m.get("content", "")) for m in msgs if m.get("role") != "system"]
        text = reply(system, turns, req.get("format"))
        base = {"model": model, "created_at": now_iso()}
        done = dict(base, message={"role": "assistant", "content": ""}, done=True, done_reason="stop",
                    total_duration=int((time.time() - self.t0) * 1e9), prompt_eval_count=len(words(system + user_of(turns))),
                    eval_count=len(pieces(text)))
        if req.get("stream") is False:
            done["message"]["content"] = text
            return self.send(200, done)
        self.start_stream("application/x-ndjson")
        for piece in pieces(text):
            self.chunk(json.dumps(dict(base, message={"role": "assistant", "content": piece}, done=False), ensure_ascii=False) + "\n")
        self.chunk(json.dumps(done) + "\n")
        self.end_stream()

    def embed(self, req):
        model = req.get("model") or ""
        if not self.known(model):
            return
        inp = req.get("input")
        texts = [inp] if isinstance(inp, str) else list(inp or [])
        self.send(200, {"model": model, "embeddings": [embed(t) for t in texts],
                        "total_duration": int((time.time() - self.t0) * 1e9),
                        "prompt_eval_count": sum(len(words(t)) for t in texts)})

    # ---- Anthropic Messages API
    def messages(self, req):
        key = self.headers.get("x-api-key") or self.headers.get("Authorization", "").replace("Bearer ", "", 1)
        if not key.strip():
            return self.send(401, {"type": "error", "error": {"type": "authentication_error",
                                                              "message": "x-api-key header is required"}})
        model = req.get("model") or ""
        if not model.startswith("claude-"):
            return self.send(404, {"type": "error", "error": {"type": "not_found_error", "message": "model: " + model}})
        system = req.get("system") or ""
        if isinstance(system, list):
            system = "\n".join(b.get("text", "") for b in system)
        turns = []
        for m in req.get("messages") or []:
            c = m.get("content", "")
            turns.append((m.get("role"), c if isinstance(c, str) else "\n".join(b.get("text", "") for b in c if b.get("type") == "text")))
        fmt = ((req.get("output_config") or {}).get("format") or req.get("output_format") or {}).get("schema")
        text = reply(system, turns, fmt)
        usage = {"input_tokens": len(words(system + user_of(turns))), "output_tokens": len(pieces(text))}
        msg = {"id": "msg_stub_" + hashlib.sha1(("%s%f" % (text, time.time())).encode()).hexdigest()[:20],
               "type": "message", "role": "assistant", "model": model, "content": [{"type": "text", "text": text}],
               "stop_reason": "end_turn", "stop_sequence": None, "usage": usage}
        if not req.get("stream"):
            return self.send(200, msg)
        self.start_stream("text/event-stream")

        def ev(name, data):
            self.chunk("event: %s\ndata: %s\n\n" % (name, json.dumps(dict(type=name, **data), ensure_ascii=False)))
        ev("message_start", {"message": dict(msg, content=[], stop_reason=None, usage=dict(usage, output_tokens=1))})
        ev("content_block_start", {"index": 0, "content_block": {"type": "text", "text": ""}})
        for piece in pieces(text):
            ev("content_block_delta", {"index": 0, "delta": {"type": "text_delta", "text": piece}})
        ev("content_block_stop", {"index": 0})
        ev("message_delta", {"delta": {"stop_reason": "end_turn", "stop_sequence": None},
                             "usage": {"output_tokens": usage["output_tokens"]}})
        ev("message_stop", {})
        self.end_stream()


def user_of(turns):
    return " ".join(c for _, c in turns)


def main():
    if len(sys.argv) < 2 or sys.argv[1] != "serve":
        print("usage: ollama_stub.py serve   (env: OLLAMA_HOST, OLLAMA_MODELS, OLLAMA_STUB_LOG_DIR)", file=sys.stderr)
        return 2
    host = os.environ.get("OLLAMA_HOST") or "127.0.0.1:11434"
    host = re.sub(r"^https?://", "", host)
    h, _, port = host.rpartition(":") if ":" in host else (host, "", "11434")
    srv = ThreadingHTTPServer((h or "127.0.0.1", int(port or 11434)), Handler)
    srv.daemon_threads = True
    os.makedirs(models_dir(), exist_ok=True)
    print("Listening on %s:%d (version %s)" % (srv.server_address[0], srv.server_address[1], VERSION), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass
    return 0


if __name__ == "__main__":
    sys.exit(main())
