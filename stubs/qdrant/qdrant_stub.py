#!/usr/bin/env python3
"""Stand-in for the Qdrant vector database (REST API), used here because no Qdrant server can be
had on this machine or in CI. It serves, with Python 3's standard library only, the REST calls that
002 Rag/QdrantVectorStore.cs makes, and keeps the points in memory (gone when it stops):

  GET    /collections                               list (availability probe)
  GET    /collections/{c}                           404 when missing
  PUT    /collections/{c}                           {"vectors":{"size":n,"distance":"Cosine"}}
  PUT    /collections/{c}/index                     {"field_name","field_schema"} (recorded only)
  PUT    /collections/{c}/points[?wait=true]        {"points":[{"id","vector","payload"}]}
  POST   /collections/{c}/points/search             {"vector","limit","with_payload","filter"}
  POST   /collections/{c}/points/delete[?wait=true] {"filter":...}

Filters: a "must" list of {"key", "match":{"value"}} and {"key", "range":{"gt","gte","lt","lte"}}
(numbers, or ISO date-time strings). Scores are cosine similarities (vectors normalised on upsert),
best first. Every operation completes before it answers.

Start:  python3 qdrant_stub.py [--host 127.0.0.1] [--port 6333]
  env QDRANT__SERVICE__HOST / QDRANT__SERVICE__HTTP_PORT as Qdrant reads them; port 0 = any free port.
  env QDRANT__SERVICE__API_KEY: when set, requests must carry it in the "api-key" header (or as Bearer).
The first stdout line is "Qdrant HTTP listening on <host>:<port>"; then one line per request.
"""
import json
import math
import os
import sys
import threading
import time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

COLLECTIONS = {}  # name -> {"size", "distance", "points": {id: (vector, payload)}, "index": {}}
LOCK = threading.Lock()
OP = [0]


def norm(v):
    n = math.sqrt(sum(x * x for x in v))
    return [x / n for x in v] if n > 0 else list(v)


def comparable(v):
    if isinstance(v, (int, float)) and not isinstance(v, bool):
        return float(v)
    if isinstance(v, str):
        try:
            return datetime.fromisoformat(v.replace("Z", "+00:00")).replace(tzinfo=None).timestamp()
        except ValueError:
            return None
    return None


def cond_ok(cond, payload):
    val = payload.get(cond.get("key"))
    if "match" in cond:
        return val == cond["match"].get("value")
    x = comparable(val)
    rng = cond.get("range") or {}
    if x is None or not rng:
        return False
    for op, test in (("gt", lambda a, b: a > b), ("gte", lambda a, b: a >= b),
                     ("lt", lambda a, b: a < b), ("lte", lambda a, b: a <= b)):
        if rng.get(op) is not None:
            b = comparable(rng[op])
            if b is None or not test(x, b):
                return False
    return True


def filter_ok(flt, payload):
    return all(cond_ok(c, payload) for c in (flt or {}).get("must") or [])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "qdrant-stub"

    def log_message(self, *_):
        pass

    def reply(self, code, result=None, error=None):
        body = {"time": round(time.time() - self.t0, 6)}
        if error:
            body["status"] = {"error": error}
        else:
            body["status"], body["result"] = "ok", result
        raw = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)
        print("%s %s %s %d" % (self.client_address[0], self.command, self.path, code), flush=True)

    def route(self):
        self.t0 = time.time()
        key = os.environ.get("QDRANT__SERVICE__API_KEY")
        given = self.headers.get("api-key") or self.headers.get("Authorization", "").replace("Bearer ", "", 1)
        if key and given != key:
            return self.reply(401, error="Must provide an API key or an Authorization bearer token")
        data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            req = json.loads(data or b"{}")
        except ValueError:
            return self.reply(400, error="Format error in JSON body")
        parts = [p for p in self.path.split("?")[0].split("/") if p]
        if not parts or parts[0] != "collections":
            return self.reply(404, error="Not found")
        with LOCK:
            if len(parts) == 1 and self.command == "GET":
                return self.reply(200, {"collections": [{"name": n} for n in sorted(COLLECTIONS)]})
            name = parts[1] if len(parts) > 1 else ""
            col = COLLECTIONS.get(name)
            rest = "/".join(parts[2:])
            if not rest:
                return self.collection(name, col, req)
            if col is None:
                return self.reply(404, error="Not found: Collection `%s` doesn't exist!" % name)
            if rest == "index" and self.command == "PUT":
                col["index"][req.get("field_name")] = req.get("field_schema")
                return self.done()
            if rest == "points" and self.command == "PUT":
                return self.upsert(col, req)
            if rest == "points/search" and self.command == "POST":
                return self.search(col, req)
            if rest == "points/delete" and self.command == "POST":
                return self.delete(col, req)
        self.reply(404, error="Not found")

    do_GET = do_PUT = do_POST = route

    def done(self):
        OP[0] += 1
        return self.reply(200, {"operation_id": OP[0], "status": "completed"})

    def collection(self, name, col, req):
        if self.command == "GET":
            if col is None:
                return self.reply(404, error="Not found: Collection `%s` doesn't exist!" % name)
            return self.reply(200, {"status": "green", "points_count": len(col["points"]),
                                    "config": {"params": {"vectors": {"size": col["size"], "distance": col["distance"]}}},
                                    "payload_schema": {k: {"data_type": v} for k, v in col["index"].items()}})
        if self.command == "PUT":
            if col is not None:
                return self.reply(409, error="Wrong input: Collection `%s` already exists!" % name)
            vec = req.get("vectors") or {}
            if not isinstance(vec.get("size"), int) or vec["size"] <= 0:
                return self.reply(400, error="Wrong input: vectors.size must be a positive integer")
            COLLECTIONS[name] = {"size": vec["size"], "distance": "Cosine", "points": {}, "index": {}}
            return self.reply(200, True)
        self.reply(404, error="Not found")

    def upsert(self, col, req):
        pts = req.get("points") or []
        for p in pts:
            v = p.get("vector") or []
            if len(v) != col["size"]:
                return self.reply(400, error="Wrong input: Vector dimension error: expected dim: %d, got %d" % (col["size"], len(v)))
        for p in pts:
            v = [float(x) for x in p["vector"]]
            col["points"][str(p.get("id"))] = (norm(v), p.get("payload") or {})
        return self.done()

    def search(self, col, req):
        v = [float(x) for x in req.get("vector") or []]
        if len(v) != col["size"]:
            return self.reply(400, error="Wrong input: Vector dimension error: expected dim: %d, got %d" % (col["size"], len(v)))
        v = norm(v)
        hits = [(sum(x * y for x, y in zip(v, pv)), pid, pl) for pid, (pv, pl) in col["points"].items()
                if filter_ok(req.get("filter"), pl)]
        hits.sort(key=lambda h: h[0], reverse=True)
        out = []
        for s, pid, pl in hits[: int(req.get("limit") or 10)]:
            item = {"id": pid, "version": 0, "score": s}
            if req.get("with_payload"):
                item["payload"] = pl
            out.append(item)
        return self.reply(200, out)

    def delete(self, col, req):
        for pid in [k for k, (_, pl) in col["points"].items() if filter_ok(req.get("filter"), pl)]:
            del col["points"][pid]
        return self.done()


def main():
    args = sys.argv[1:]
    host = os.environ.get("QDRANT__SERVICE__HOST", "127.0.0.1")
    port = int(os.environ.get("QDRANT__SERVICE__HTTP_PORT", "6333"))
    if "--host" in args:
        host = args[args.index("--host") + 1]
    if "--port" in args:
        port = int(args[args.index("--port") + 1])
    srv = ThreadingHTTPServer((host, port), Handler)
    srv.daemon_threads = True
    print("Qdrant HTTP listening on %s:%d" % srv.server_address[:2], flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
