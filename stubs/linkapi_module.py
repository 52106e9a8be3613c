#!/usr/bin/env python3
# Stand-in for the web shop's "link module".
# The shop itself is a host program that is not rebuilt here; this script answers
# the HTTP calls that the C# client (src/PrestaShop/LinkApi/LinkApi.cs and
# LinkApiSender*.cs) makes to the module, and keeps what it receives in a folder.
#
# It answers, on any path ending in index.php with
# ?fc=module&module=prestashoppolarislink&controller=<name>:
#   GET api_version                  -> {"api_installed":true,"api_enabled":true,"version":..,"max_upload":..}
#   GET api_photos&filterId=1,2,     -> [{"id_polaris":1,"etag":".."}] for the photos already held
#   PUT api_photos&id=N&etag=E       -> stores the image bytes as DIR/photos/N.bin
#   PUT api_process&execute=no&zip=1 -> gunzips an <import> XML batch, saves it, queues its children
#   GET api_process                  -> applies up to 50 queued items: {"done":..,"todo":..,"err":..}
#   GET api_checkprogress            -> the same counters, answered while api_process runs
# Every request must carry HTTP Basic credentials linkapi:<key>; a request without
# them gets 401 + WWW-Authenticate (the client only sends the key after that).
# Errors are {"error":<int>,"msg":"..","temporary":<bool>} with "error" first.
# Applied data goes to DIR/state.json; the pending queue lives in memory only.
#
# Start it with:
#   python3 stubs/linkapi_module.py --port 8099 --key SECRET --store DIR \
#       [--host 127.0.0.1] [--max-upload 4000000] [--version 1.0.0]
# then set the site URL to http://127.0.0.1:8099/ and the API key to SECRET.

import argparse, base64, collections, gzip, hmac, json, os, re, sys, threading
import urllib.parse
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODULE = "prestashoppolarislink"
SLICE = 50
ARGS = None
STATE = {"warehouses": {}, "brands": {}, "products": {}, "stocks": {}, "promos": {},
         "photos": {}, "batches": [], "processed": 0, "errors": 0}
RUN = {"done": 0, "todo": 0, "err": 0}       # counters of the current api_process run
QUEUE = collections.deque()                  # pending XML elements
LOCK = threading.Lock()                      # guards STATE, RUN, QUEUE, batch counter
PROCESS_LOCK = threading.Lock()              # one api_process GET at a time
NEXT_BATCH = 1


def dumps(obj):
    return json.dumps(obj, separators=(",", ":"), ensure_ascii=False)


def err(code, msg, temporary=False):
    # dicts keep insertion order, so "error" stays the first key
    return {"error": code, "msg": msg, "temporary": temporary}


def save_state():  # caller holds LOCK
    path = os.path.join(ARGS.store, "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(STATE, f, indent=1, ensure_ascii=False)
    os.replace(path + ".tmp", path)


def kind_of(e):
    if e.tag == "manufacturer":
        if e.get("ref") is not None:
            return "brand"
        if e.find("ref") is not None:
            return "warehouse"
    return e.tag


def texts(e):
    """Text of each child element that has no children of its own."""
    return {c.tag: c.text or "" for c in e if len(c) == 0}


def apply_item(e):
    """Upserts one queued element into STATE; returns False when it is an error."""
    kind = kind_of(e)
    if kind == "warehouse":
        key = (e.findtext("ref") or "").strip()
        if key:
            STATE["warehouses"][key] = texts(e)
    elif kind == "brand":
        key = e.get("ref", "").strip()
        if key:
            STATE["brands"][key] = texts(e)
    elif kind == "product":
        key = e.get("ref", "").strip()
        if key:
            codes = {c.strip() for c in key.split(",") if c.strip()}
            products, rec = STATE["products"], {}
            for k in [k for k in products if k == key or codes & {c.strip() for c in k.split(",")}]:
                rec.update(products.pop(k))       # unpublishing keeps the known data
            rec["published"] = e.get("published", "")
            rec.update(texts(e))
            if e.find("collections") is not None:
                rec["collections"] = [c.text or "" for c in e.find("collections")]
            if e.find("combinations") is not None:
                rec["combinations"] = [{"ref": c.get("ref", ""), **texts(c)}
                                       for c in e.find("combinations").findall("combination")]
            products[key] = rec
    elif kind == "stock":
        key = e.get("ref", "").strip()
        if key:
            wh = {w.get("id", ""): int((w.text or "0").strip()) for w in e.findall("wh")}
            rec = STATE["stocks"].setdefault(key, {})
            rec.update({a: e.get(a) for a in ("ean", "w_price", "s_price") if e.get(a) is not None})
            if wh:
                rec["wh"] = wh
    elif kind == "promos":
        key = e.get("for", "").strip()
        if key:
            STATE["promos"][key] = [dict({a: p.get(a, "") for a in ("from", "to", "solde", "type", "tax")},
                                         value=(p.text or "").strip()) for p in e.findall("promo")]
    else:
        return False
    return bool(key)


def api_version(q, body):
    return 200, {"api_installed": True, "api_enabled": True, "version": ARGS.version,
                 "max_upload": ARGS.max_upload}


def get_photos(q, body):
    ids = [i.strip() for i in q.get("filterId", "").split(",") if i.strip().isdigit()]
    with LOCK:
        return 200, [{"id_polaris": int(i), "etag": STATE["photos"][str(int(i))]}
                     for i in ids if str(int(i)) in STATE["photos"]]


def put_photo(q, body):
    pid = q.get("id", "").strip()
    if not pid.isdigit():
        return 400, err(400, "paramètre id manquant ou invalide")
    pid = str(int(pid))
    with LOCK:
        with open(os.path.join(ARGS.store, "photos", pid + ".bin"), "wb") as f:
            f.write(body)
        STATE["photos"][pid] = q.get("etag", "")
        save_state()
    return 200, {"ok": True}


def put_process(q, body):
    global NEXT_BATCH
    if q.get("zip", "0") not in ("", "0"):
        try:
            body = gzip.decompress(body)
        except Exception as x:
            return 400, err(400, "corps gzip illisible: %s" % x)
    try:
        root = ET.fromstring(body)
    except ET.ParseError as x:
        return 400, err(400, "XML illisible: %s" % x)
    if root.tag != "import":
        return 400, err(400, "élément racine <%s> inattendu, <import> attendu" % root.tag)
    items = list(root)
    with LOCK:
        name = "batch_%03d_%s.xml" % (NEXT_BATCH, kind_of(items[0]) if items else "empty")
        NEXT_BATCH += 1
        with open(os.path.join(ARGS.store, "batches", name), "wb") as f:
            f.write(body)
        STATE["batches"].append(name)
        QUEUE.extend(items)
        RUN["todo"] += len(items)
        save_state()
    return 200, {"queued": len(items)}


def get_process(q, body):
    if not PROCESS_LOCK.acquire(blocking=False):
        return 503, err(503, "traitement déjà en cours", True)
    try:
        errors = 0
        for _ in range(SLICE):
            with LOCK:
                if not QUEUE:
                    break
                e = QUEUE.popleft()
                try:
                    ok = apply_item(e)
                except (ValueError, TypeError):
                    ok = False
                RUN["done"] += 1
                STATE["processed" if ok else "errors"] += 1
                if not ok:
                    errors += 1
                    RUN["err"] += 1
        with LOCK:
            save_state()
            reply = {"done": RUN["done"], "todo": RUN["todo"], "err": errors}
            if RUN["done"] >= RUN["todo"]:
                RUN.update(done=0, todo=0, err=0)
        return 200, reply
    finally:
        PROCESS_LOCK.release()


def check_progress(q, body):
    with LOCK:
        return 200, dict(RUN)


ROUTES = {("GET", "api_version"): api_version, ("GET", "api_photos"): get_photos,
          ("PUT", "api_photos"): put_photo, ("PUT", "api_process"): put_process,
          ("GET", "api_process"): get_process, ("GET", "api_checkprogress"): check_progress}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        self.serve("GET")

    def do_PUT(self):
        self.serve("PUT")

    def read_body(self):
        n = int(self.headers.get("Content-Length") or 0)   # the client always sets it
        return self.rfile.read(n) if n > 0 else b""

    def send(self, code, data, ctype, headers=()):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def send_json(self, code, obj, headers=()):
        self.send(code, dumps(obj).encode("utf-8"), "application/json; charset=utf-8", headers)

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        if not auth.lower().startswith("basic "):
            return False
        try:
            user, _, pwd = base64.b64decode(auth[6:].strip()).decode("utf-8").partition(":")
        except Exception:
            return False
        return user == "linkapi" and hmac.compare_digest(pwd.encode(), ARGS.key.encode())

    def serve(self, method):
        body = self.read_body()        # always drained, even when refused
        url = urllib.parse.urlsplit(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        if not url.path.endswith("index.php") or q.get("fc") != "module" or q.get("module") != MODULE:
            return self.send(404, b"not found\n", "text/plain; charset=utf-8")
        if not self.authorized():
            return self.send_json(401, err(401, "authentification requise"),
                                  [("WWW-Authenticate", 'Basic realm="linkapi"')])
        ctrl = q.get("controller", "")
        fn = ROUTES.get((method, ctrl))
        if fn is None:
            return self.send_json(404, err(404, "contrôleur inconnu: %s %s" % (method, ctrl)))
        self.send_json(*fn(q, body))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))


def main():
    global ARGS, NEXT_BATCH
    p = argparse.ArgumentParser(description="Stand-in for the web shop's link module.")
    p.add_argument("--port", type=int, required=True)
    p.add_argument("--key", required=True, help="API key (Basic password of user linkapi)")
    p.add_argument("--store", required=True, help="folder for state.json, batches/ and photos/")
    p.add_argument("--host", default="127.0.0.1")
    p.add_argument("--max-upload", type=int, default=4000000)
    p.add_argument("--version", default="1.0.0")
    ARGS = p.parse_args()
    for d in ("", "batches", "photos"):
        os.makedirs(os.path.join(ARGS.store, d), exist_ok=True)
    path = os.path.join(ARGS.store, "state.json")
    if os.path.exists(path):
        with open(path, encoding="utf-8") as f:
            STATE.update(json.load(f))
    nums = [int(m.group(1)) for m in (re.match(r"batch_(\d+)_", n)
                                      for n in os.listdir(os.path.join(ARGS.store, "batches"))) if m]
    NEXT_BATCH = max(nums, default=0) + 1
    srv = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    print("listening on http://%s:%d/" % (ARGS.host, srv.server_address[1]), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
