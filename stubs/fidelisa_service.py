#!/usr/bin/env python3
# Stand-in for the outside loyalty service that the client FidelisaApi
# (Backend/norroZo/Utilitaire/FidelisaApi.cs) talks to, for local runs and tests.
# It speaks the same HTTPS + JSON protocol and checks the same signed headers
# (FIDELISA_JETON, FIDELISA_PROVIDER[_KEY], FIDELISA_APIUSER[_KEY]).
#
# It keeps everything in memory, behind one lock, until it stops: shops (by user_email),
# customers (fields as sent, created_at/updated_at), one card per customer (created with the
# customer, title --card-title), gains (a "Bon de réduction" the first time a card reaches
# --gain-points through a correction), and logs of sales, corrections and notifications.
# GET /state (no authentication) returns all of it as JSON so tests can check it.
#
# Start it with:
#   python3 stubs/fidelisa_service.py --port 8443 --provider PROV --provider-key PKEY \
#       --cert CERT.pem --key KEY.pem [--host 127.0.0.1] [--card-title "Carte Fidélité"] \
#       [--gain-points 100]
# A throw-away certificate:
#   openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 \
#       -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem -days 30
# Then point FidelisaHost at 127.0.0.1:8443 (the client always uses https).

import argparse, base64, hashlib, hmac, json, math, re, ssl, sys, threading, time, uuid
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
ARGS = None
SHOPS = {}          # user_email -> {"uuid","key","title","user_email"}
CUSTOMERS = {}      # customer uuid -> stored fields (uuid, created_at, updated_at, ...)
CARDS = {}          # customer uuid -> [card]
GAINS = {}          # customer uuid -> [gain]
SALES, CORRECTIONS, NOTIFICATIONS = [], [], []
CATEGORIES = {"subtotal1": "Alimentaire", "subtotal2": "Boissons", "subtotal3": "Hygiène",
              "subtotal4": "Textile", "subtotal5": "Maison", "subtotal6": "Loisirs",
              "subtotal7": "Services", "subtotal8": "Divers", "subtotal9": "Remises"}


class Fail(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code, self.message = code, message


def sign(text, secret):
    """Same four steps as FidelisaApi.SignRequest."""
    data = base64.b64encode(text.encode("ascii"))
    digest = hmac.new(secret.encode("ascii"), data, hashlib.sha1).hexdigest()
    return base64.b64encode(digest.encode("ascii")).decode("ascii")


def compact(obj):
    return json.dumps(obj, ensure_ascii=False, separators=(",", ":")).encode("utf-8")


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S")


def new_id():
    return str(uuid.uuid4())


def program_uuid():
    return str(uuid.uuid5(uuid.NAMESPACE_URL, "loyalty-program:" + ARGS.card_title))


def find_shop(shop_uuid):
    return next((s for s in SHOPS.values() if s["uuid"] == shop_uuid), None)


def customer_view(cid):
    """The bare customer as answered: stored fields, its cards, points = sum of card points."""
    cards = [dict(c) for c in CARDS.get(cid, [])]
    return dict(CUSTOMERS[cid], cards=cards, points=sum(c["points"] or 0 for c in cards))


def get_customer(cid):
    if cid not in CUSTOMERS:
        raise Fail(404, "unknown customer " + cid)
    return CUSTOMERS[cid]


def store_fields(cid, fields):
    # Nulls are not stored: the client's reader refuses null for its plain bool members.
    for name, value in fields.items():
        if name not in ("uuid", "cards", "points", "created_at", "updated_at") and value is not None:
            CUSTOMERS[cid][name] = value
    CUSTOMERS[cid]["updated_at"] = now()


def create_customer(fields):
    cid, stamp = new_id(), now()
    CUSTOMERS[cid] = {"uuid": cid, "created_at": stamp, "updated_at": stamp}
    store_fields(cid, fields)
    CARDS[cid] = [{"uuid": new_id(), "card_id": new_id(), "title": ARGS.card_title, "points": 0,
                   "card_number": "", "expired_at": "", "status_name": "active"}]
    GAINS[cid] = []
    return customer_view(cid)


def parse_day(text):
    m = re.search(r"(\d{4})-(\d{1,2})-(\d{1,2})", text or "")
    if not m:
        raise Fail(400, "bad date " + str(text))
    return "%04d-%02d-%02d" % tuple(int(g) for g in m.groups())


def list_customers(query):
    q = {k: v[-1] for k, v in urllib.parse.parse_qs(query).items()}
    ids = list(CUSTOMERS)       # creation order
    if "date_update" in q:
        day = parse_day(q["date_update"])
        ids = [c for c in ids if CUSTOMERS[c]["updated_at"][:10] >= day]
    perpage = int(q.get("perpage") or 0) or len(ids) or 1
    if q.get("pages") == "t":
        return {"pages": math.ceil(len(ids) / perpage)}
    if "page" in q:
        page = int(q["page"])
        ids = ids[(page - 1) * perpage: page * perpage]
    return {"customers": [customer_view(c) for c in ids]}


def apply_correction(body):
    cid = body.get("customer_id") or ""
    get_customer(cid)
    card = next((c for c in CARDS[cid] if body.get("card_id") in (c["card_id"], c["uuid"])), None)
    if card is None:
        raise Fail(404, "unknown card " + str(body.get("card_id")))
    points = int(body.get("points") or 0)
    card["points"] = points if body.get("replace_points") else (card["points"] or 0) + points
    CORRECTIONS.append(dict(body, at=now()))
    CUSTOMERS[cid]["updated_at"] = now()
    earned = any(g["card_id"] == card["card_id"] for g in GAINS[cid])
    if card["points"] >= ARGS.gain_points and not earned:
        gain = {k: "" for k in ("vendor_id", "updated_at", "expired_at", "account_id", "image_id",
                                "price", "code", "web")}
        gain.update(uuid=new_id(), customer_id=cid, card_id=card["card_id"], type="discount",
                    title="Bon de réduction", points=str(ARGS.gain_points), discount="10",
                    created_at=now(), gived_at=now(), valid=False)
        GAINS[cid].append(gain)
    return body


def parse_notification(body):
    """One customer, a list of customers or a program, and the alert."""
    if "alert" not in body:
        raise Fail(400, "bad notification body")
    return {k: body[k] for k in ("customers", "customer", "program", "alert") if k in body}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def setup(self):
        super().setup()
        self.request.do_handshake()     # in this thread, not in the accepting one

    def do_GET(self): self.serve()
    def do_POST(self): self.serve()
    def do_PUT(self): self.serve()
    def do_DELETE(self): self.serve()

    def read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                chunk = self.rfile.read(size + 2)[:size] if size else b""
                if not size:
                    while self.rfile.readline().strip():
                        pass
                    return data.decode("utf-8")
                data += chunk
        return self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")

    def json_body(self, raw):
        try:
            body = json.loads(raw)
        except ValueError:
            raise Fail(400, "invalid JSON body")
        if not isinstance(body, dict):
            raise Fail(400, "JSON object expected")
        return body

    def check_auth(self, with_shop):
        h = self.headers    # lookups are case-insensitive
        jeton = (h.get("FIDELISA_JETON") or "").strip()
        if not jeton.isdigit():
            raise Fail(401, "missing or bad FIDELISA_JETON")
        if h.get("FIDELISA_PROVIDER") != ARGS.provider:
            raise Fail(401, "unknown provider")
        if not hmac.compare_digest(h.get("FIDELISA_PROVIDER_KEY") or "",
                                   sign(ARGS.provider + jeton, ARGS.provider_key)):
            raise Fail(401, "bad FIDELISA_PROVIDER_KEY")
        if with_shop:
            shop = find_shop(h.get("FIDELISA_APIUSER") or "")
            if shop is None:
                raise Fail(401, "unknown FIDELISA_APIUSER")
            if not hmac.compare_digest(h.get("FIDELISA_APIUSER_KEY") or "",
                                       sign(shop["uuid"] + jeton, shop["key"])):
                raise Fail(401, "bad FIDELISA_APIUSER_KEY")

    def serve(self):
        try:
            raw = self.read_body() if self.command in ("POST", "PUT") else ""
            url = urllib.parse.urlsplit(self.path)
            parts = [p for p in url.path.split("/") if p]
            with LOCK:     # answers are serialised under the lock: they share the state
                code, answer = self.route(self.command, parts, url.query, raw)
                data = compact(answer)
        except Fail as fail:
            code, data = fail.code, compact({"error": fail.message})
        except (ValueError, TypeError, AttributeError) as exc:
            code, data = 400, compact({"error": "bad request: %s" % exc})
        except Exception as exc:
            code, data = 500, compact({"error": "internal error: %r" % exc})
        self.answer(code, data)

    def route(self, method, p, query, raw):
        if method == "GET" and p == ["state"]:
            return 200, {"shops": list(SHOPS.values()), "customers": CUSTOMERS, "cards": CARDS,
                         "gains": GAINS, "sales": SALES, "corrections": CORRECTIONS,
                         "notifications": NOTIFICATIONS}
        if p[:1] != ["api"]:
            raise Fail(404, "not found")
        p = p[1:]
        if method == "POST" and p == ["shops", "init"]:
            self.check_auth(False)
            email = self.json_body(raw).get("user_email") or ""
            if email not in SHOPS:
                SHOPS[email] = {"uuid": new_id(), "key": uuid.uuid4().hex,
                                "title": "Boutique " + email, "user_email": email}
            return 200, SHOPS[email]
        body = {}
        if method in ("POST", "PUT"):
            try:
                body = self.json_body(raw)
            except Fail:
                body = None     # answered with 400, but only after the authentication
        self.check_auth(True)
        if body is None:
            self.json_body(raw)
        expire = method == "POST" and p == ["customers"] and "customer" not in body and "id" in body
        if expire:
            cid = str(body["id"])
            get_customer(cid)
            for card in CARDS[cid]:
                card["expired_at"] = body.get("date") or ""
                if body.get("reset"):
                    card["points"] = 0
            CUSTOMERS[cid]["updated_at"] = now()
            return 200, customer_view(cid)
        if method == "GET" and p == ["shops"]:
            return 200, {"shops": list(SHOPS.values())}
        if method == "GET" and p == ["shops", "programs"]:
            return 200, {"programs": [{"title": ARGS.card_title, "uuid": program_uuid()}]}
        if method == "GET" and len(p) == 2 and p[0] == "shops":
            shop = find_shop(p[1])
            if shop is None:
                raise Fail(404, "unknown shop")
            return 200, shop
        if method == "GET" and p == ["categories"]:
            return 200, CATEGORIES
        if method == "GET" and p == ["rulebasis"]:
            return 200, {"rulebasis": [{"type": "subtotal1", "item": "1", "exclude_discount": "0"}]}
        if method == "POST" and p == ["customers"]:
            fields = body.get("customer")
            if not isinstance(fields, dict):
                raise Fail(400, "customer object expected")
            cid = fields.get("uuid") or ""
            if cid in CUSTOMERS:
                store_fields(cid, fields)
                return 200, customer_view(cid)
            return 200, create_customer(fields)
        if method == "GET" and p == ["customers"]:
            return 200, list_customers(query)
        if len(p) >= 2 and p[0] == "customers":
            cid, rest = p[1], p[2:]
            get_customer(cid)
            if method == "GET" and not rest:
                return 200, customer_view(cid)
            if method == "PUT" and not rest:
                if not isinstance(body.get("customer"), dict):
                    raise Fail(400, "customer object expected")
                store_fields(cid, body["customer"])
                return 200, customer_view(cid)
            if method == "DELETE" and not rest:
                for table in (CUSTOMERS, CARDS, GAINS):
                    table.pop(cid, None)
                return 200, {}
            if method == "GET" and rest == ["cards"]:
                return 200, {"cards": CARDS[cid]}
            if method == "POST" and rest == ["card_number"]:
                card = next((c for c in CARDS[cid] if c["uuid"] == body.get("uuid")), None)
                if card is None:
                    raise Fail(404, "unknown card " + str(body.get("uuid")))
                card["card_number"] = str(body.get("card_number") or "")
                CUSTOMERS[cid]["updated_at"] = now()
                return 200, card
            if method == "GET" and rest == ["gains"]:
                return 200, GAINS[cid]
            if method == "GET" and len(rest) == 3 and rest[0] == "gains" \
                    and rest[2] in ("valid", "unvalid"):
                gain = next((g for g in GAINS[cid] if g["uuid"] == rest[1]), None)
                if gain is None:
                    raise Fail(404, "unknown gain " + rest[1])
                gain["valid"] = rest[2] == "valid"
                return 200, {}
        if method == "POST" and p == ["sales"]:
            SALES.append(dict(body, at=now()))
            return 200, body
        if method == "POST" and p == ["corrections"]:
            return 200, apply_correction(body)
        if method == "POST" and p == ["notifications"]:
            NOTIFICATIONS.append(dict(parse_notification(body), at=now()))
            return 200, {}
        raise Fail(404, "not found")

    def answer(self, code, data):
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True

    def log_message(self, fmt, *args):
        sys.stderr.write("loyalty service: %s %s\n" % (self.client_address[0], fmt % args))


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        sys.stderr.write("loyalty service: %s %s\n" % (client_address[0], sys.exc_info()[1]))


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Local stand-in for the loyalty service")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--provider", required=True)
    parser.add_argument("--provider-key", required=True)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--card-title", default="Carte Fidélité")
    parser.add_argument("--gain-points", type=int, default=100)
    ARGS = parser.parse_args()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1_2
    context.load_cert_chain(ARGS.cert, ARGS.key)
    server = Server((ARGS.host, ARGS.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True,
                                        do_handshake_on_connect=False)
    print("listening on https://%s:%d/" % (ARGS.host, ARGS.port), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
