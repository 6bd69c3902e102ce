#!/usr/bin/env python3
"""Local stand-in for the WhatsApp sending gateway, for tests and tries.

Not a real gateway: nothing leaves this machine. It listens on 127.0.0.1 only,
keeps what it is asked to send (memory, --log JSON lines, stdout) and answers the
calls made by src/Messaging/Sender.cs, Queue.cs (receipts), AutoReply.cs (inbox)
and src/UI/WhatsAppPage.cs (status, QR, logout).

  python3 stubs/gateway/gateway.py --port 8700 [--key KEY]... [--log FILE] [--refuse PHONE]...

Program routes (matched on the last path segment, so any prefix works):
  POST /send  /status  /qr  POST /logout  GET /inbox?after=N  POST /receipts
Control routes (tests only; line = "key" in body/query, else the first line):
  POST /_control/link  /_control/incoming  /_control/fail  /_control/reset
  GET  /_control/messages
"""
import argparse, base64, json, os, re, sys, threading, time, uuid
from http.server import ThreadingHTTPServer

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from jsonhttp import JsonHandler
from urllib.parse import urlsplit, parse_qs

ARGS = None
LOCK = threading.Lock()
STATE = {}  # filled by reset()


def reset():
    STATE.update(lines={}, messages=[], by_id={}, fail=0)
    for k in (ARGS.key or [""]):
        line(k)


def line(key):
    """Per API key: linked state, linked phone, inbox and its sequence."""
    ln = STATE["lines"].get(key)
    if ln is None:
        phone = str(int(ARGS.phone) + len(STATE["lines"]))
        ln = STATE["lines"][key] = {"linked": not ARGS.unlinked, "phone": phone, "inbox": [], "seq": 0}
    return ln


def digits(s):
    return re.sub(r"\D", "", str(s or ""))


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S")


class Handler(JsonHandler):
    server_version = "GatewayStandIn/1.0"

    def err(self, code, message, c):
        self.reply(code, {"message": message, "code": c})

    def do_GET(self):
        self.route()

    do_POST = do_PUT = do_DELETE = do_HEAD = do_GET

    # ---- routing --------------------------------------------------------
    def route(self):
        raw = self.body()          # always read the body first, so keep-alive stays in step
        u = urlsplit(self.path)
        self.q = {k: v[-1] for k, v in parse_qs(u.query).items()}
        try:
            self.json = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except (ValueError, UnicodeDecodeError):
            self.json = None
        path = u.path.rstrip("/")
        try:
            if "/_control/" in path + "/":
                return self.control(path.rsplit("/", 1)[-1])
            self.program(path)
        except Exception as e:  # a stand-in bug or odd input: say so instead of dropping the line
            self.err(500, "stand-in error: %s" % e, "server_error")

    def program(self, path):
        name = path.rsplit("/", 1)[-1].lower()
        routes = {"send": ("POST", self.send), "status": ("GET", self.status), "qr": ("GET", self.qr),
                  "logout": ("POST", self.logout), "inbox": ("GET", self.inbox), "receipts": ("POST", self.receipts)}
        if name not in routes:
            return self.err(404, "not found", "not_found")
        if routes[name][0] != self.command and not (name == "logout" and self.command in ("GET", "DELETE")):
            return self.err(405, "method not allowed", "method_not_allowed")
        key = self.headers.get("x-api-key", "")
        if ARGS.key and key not in ARGS.key:
            return self.err(401, "invalid api key", "unauthorized")
        with LOCK:
            routes[name][1](key, line(key))

    def send(self, key, ln):
        j = self.json
        if not isinstance(j, dict):
            return self.err(400, "body is not a JSON object", "bad_request")
        phone = digits(j.get("phone"))
        text = j.get("message", "")
        image, doc = j.get("image") or "", j.get("document") or ""
        rec = {"id": None, "time": now(), "line": key, "phone": phone, "text": text,
               "has_image": bool(image), "has_file": bool(doc), "file_name": j.get("fileName"),
               "mimetype": j.get("mimetype"), "result": "sent"}
        for field, b64 in (("image_bytes", image), ("file_bytes", doc)):
            if b64:
                try:
                    rec[field] = len(base64.b64decode(b64, validate=True))
                except ValueError:
                    return self.err(400, field.split("_")[0] + " is not valid base64", "bad_request")
        if image:
            head = base64.b64decode(image[:16])
            rec["image_type"] = "png" if head.startswith(b"\x89PNG") else "jpeg" if head.startswith(b"\xff\xd8") else "other"
        if len(phone) < 8 or not isinstance(text, str) or not (text or image or doc):
            return self.err(400, "phone and message (or image/document) are required", "bad_request")
        if STATE["fail"] > 0:
            STATE["fail"] -= 1
            rec["result"], code, out = "failed", 500, {"message": "temporary gateway failure", "code": "server_error"}
        elif not ln["linked"]:
            rec["result"], code, out = "unlinked", 503, {"message": "whatsapp not linked", "code": "not_connected"}
        elif phone in {digits(p) for p in ARGS.refuse}:
            rec["result"], code, out = "refused", 400, {"message": "not_on_whatsapp", "code": "not_on_whatsapp"}
        else:
            rec["id"] = "M" + uuid.uuid4().hex[:20].upper()
            rec["receipt"] = 2
            STATE["by_id"][rec["id"]] = rec
            code, out = 200, {"success": True, "id": rec["id"]}
        STATE["messages"].append(rec)
        self.record(rec)
        self.reply(code, out)

    def record(self, rec):
        line_ = json.dumps(rec, ensure_ascii=False)
        print("[%s] %s line=%r to=%s id=%s image=%s file=%s text=%r" % (
            rec["time"], rec["result"].upper(), rec["line"], rec["phone"], rec["id"],
            rec["has_image"], rec["file_name"] if rec["has_file"] else False, rec["text"][:80]), flush=True)
        if ARGS.log:
            with open(ARGS.log, "a", encoding="utf-8") as f:
                f.write(line_ + "\n")

    def status(self, key, ln):
        if ln["linked"]:
            self.reply(200, {"connected": True, "phone": ln["phone"]})
        else:
            self.reply(200, {"connected": False, "status": "waiting for qr"})

    def qr(self, key, ln):
        if ln["linked"]:
            return self.reply(200, {"connected": True, "message": "already linked"})
        tick = int(time.time() // 20)   # a new code every 20 s, like a real link code
        token = base64.b64encode(uuid.uuid5(uuid.NAMESPACE_OID, "%s|%d" % (key, tick)).bytes).decode()
        self.reply(200, {"qr": "2@STANDIN-LINK-%s,%s,%d" % (token, digits(ln["phone"]), tick)})

    def logout(self, key, ln):
        ln["linked"] = False
        print("[%s] LOGOUT line=%r" % (now(), key), flush=True)
        self.reply(200, {"success": True, "message": "logged out"})

    def inbox(self, key, ln):
        try:
            after = int(self.q.get("after", "0"))
        except ValueError:
            return self.err(400, "after must be a number", "bad_request")
        self.reply(200, {"seq": ln["seq"], "messages": [m for m in ln["inbox"] if m["seq"] > after]})

    def receipts(self, key, ln):
        ids = self.json.get("ids") if isinstance(self.json, dict) else None
        if not isinstance(ids, list):
            return self.err(400, "ids must be a list", "bad_request")
        out = {}
        for i in ids[:300]:
            rec = STATE["by_id"].get(str(i))
            if rec is None or rec["line"] != key:
                continue                        # unknown to this line: left out
            out[rec["id"]] = rec["receipt"]     # answer, then move on: 2 sent -> 3 delivered -> 4 read
            rec["receipt"] = min(4, rec["receipt"] + 1)
        self.reply(200, {"receipts": out})

    # ---- control surface (tests and tries, not used by the program) -------
    def control(self, what):
        j = self.json if isinstance(self.json, dict) else {}
        key = str(j.get("key", self.q.get("key", (ARGS.key or [""])[0])))
        with LOCK:
            if what == "messages" and self.command == "GET":
                msgs = [m for m in STATE["messages"] if "key" not in self.q or m["line"] == key]
                return self.reply(200, {"count": len(msgs), "messages": msgs})
            if self.command != "POST":
                return self.err(405, "use POST", "method_not_allowed")
            if ARGS.key and key not in ARGS.key:
                return self.err(400, "unknown line key", "bad_request")
            ln = line(key)
            if what == "link":
                ln["linked"] = True
                if j.get("phone"):
                    ln["phone"] = digits(j["phone"])
                print("[%s] LINK line=%r phone=%s" % (now(), key, ln["phone"]), flush=True)
                return self.reply(200, {"ok": True, "connected": True, "phone": ln["phone"]})
            if what == "incoming":
                if not j.get("phone") or not isinstance(j.get("text"), str):
                    return self.err(400, "phone and text are required", "bad_request")
                ln["seq"] += 1
                m = {"seq": ln["seq"], "phone": digits(j["phone"]), "name": str(j.get("name") or ""), "text": j["text"]}
                ln["inbox"].append(m)
                print("[%s] INCOMING line=%r seq=%d from=%s text=%r" % (now(), key, m["seq"], m["phone"], m["text"][:80]), flush=True)
                return self.reply(200, {"ok": True, "seq": m["seq"]})
            if what == "fail":
                STATE["fail"] = max(0, int(j.get("count", 1)))
                return self.reply(200, {"ok": True, "fail": STATE["fail"]})
            if what == "reset":
                reset()
                return self.reply(200, {"ok": True})
        self.err(404, "unknown control route", "not_found")


def main():
    global ARGS
    p = argparse.ArgumentParser(description="Local stand-in for the WhatsApp sending gateway (tests and tries).")
    p.add_argument("--port", type=int, default=8700)
    p.add_argument("--key", action="append", help="accepted x-api-key; repeat for more lines (none = any key)")
    p.add_argument("--log", help="append one JSON line per message to this file")
    p.add_argument("--refuse", action="append", default=[], help="phone answered with not_on_whatsapp")
    p.add_argument("--phone", default="9647701234567", help="linked number of the first line (next lines +1)")
    p.add_argument("--unlinked", action="store_true", help="start with every line unlinked")
    p.add_argument("--verbose", action="store_true", help="also print every HTTP request")
    ARGS = p.parse_args()
    Handler.verbose = ARGS.verbose
    reset()
    if ARGS.log:
        os.makedirs(os.path.dirname(os.path.abspath(ARGS.log)), exist_ok=True)
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    srv.daemon_threads = True
    print("gateway stand-in on http://127.0.0.1:%d keys=%s refuse=%s" % (ARGS.port, ARGS.key or "any", ARGS.refuse), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
