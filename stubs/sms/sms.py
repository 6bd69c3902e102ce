#!/usr/bin/env python3
"""Local stand-in for the SMS phone app (a device on the shop network), for tests and tries.

Not a phone: nothing is sent anywhere. It keeps what it is asked to send (memory,
--log JSON lines, stdout) and answers the calls made by src/Messaging/Sms.cs.

  python3 stubs/sms/sms.py [--port 8765] [--code CODE] [--log FILE] [--discovery] [--bind 127.0.0.1]

HTTP (plain, HTTP/1.0 and 1.1, Connection: close honoured, Content-Length replies):
  GET  /status   header X-Code -> device state
  POST /send     header X-Code, {"phone":"+964...","text":"...","sim":-1} -> {"ok":true}
                 (sim -1 or 0 = the app's choice, SIM 1; otherwise 1 or 2)
Control routes (tests only, no code needed):
  GET /_control/messages   POST /_control/fail {"count":N}   POST /_control/reset
UDP discovery (only with --discovery): answers the probe datagram on port 8766,
bound to --bind only, replying to the asker; it never broadcasts.
"""
import argparse, json, os, re, socket, sys, threading, time
from http.server import ThreadingHTTPServer

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), ".."))
from jsonhttp import JsonHandler

PROBE = b"CRYSTAL-SMS?"      # the datagram Sms.Discover sends
APP_TAG = "CrystalSMS"        # the "app" value Sms.Discover accepts
DISCOVERY_PORT = 8766
SIMS = [{"id": 1, "name": "SIM 1"}, {"id": 2, "name": "SIM 2"}]
VERSION = "1.0-standin"

ARGS = None
LOCK = threading.Lock()
STATE = {"messages": [], "fail": 0}


def parts(text):
    """Same count as Sms.Parts: 160/70 for one part, then parts of 153/67."""
    text = text.replace("\r\n", "\n")
    if not text:
        return 0
    uni = any(ord(c) > 127 for c in text)
    single, part = (70, 67) if uni else (160, 153)
    return 1 if len(text) <= single else (len(text) + part - 1) // part


def today_counts():
    day = time.strftime("%Y-%m-%d")
    sent = [m for m in STATE["messages"] if m["result"] == "sent" and m["time"].startswith(day)]
    return len(sent), sum(m["parts"] for m in sent)


class Handler(JsonHandler):
    server_version = "SmsStandIn/1.0"

    def fail(self, code, error):
        self.reply(code, {"ok": False, "error": error})

    def do_GET(self):
        raw = self.body()           # read first, so a kept-alive connection stays in step
        try:
            self.json = json.loads(raw.decode("utf-8")) if raw.strip() else {}
        except (ValueError, UnicodeDecodeError):
            self.json = None
        path = self.path.split("?", 1)[0].rstrip("/") or "/"
        try:
            with LOCK:
                if path.startswith("/_control/"):
                    return self.control(path[len("/_control/"):])
                if path not in ("/status", "/send"):
                    return self.fail(404, "not found")
                if (path == "/status") != (self.command in ("GET", "HEAD")):
                    return self.fail(405, "method not allowed")
                if ARGS.code is not None and self.headers.get("X-Code", "") != ARGS.code:
                    return self.fail(401, "wrong code")
                self.status() if path == "/status" else self.send()
        except Exception as e:  # a stand-in bug or odd input: say so instead of dropping the line
            self.fail(500, "stand-in error: %s" % e)

    do_POST = do_HEAD = do_GET

    def status(self):
        today, nparts = today_counts()
        self.reply(200, {"ok": True, "permission": not ARGS.no_permission, "name": ARGS.name, "id": ARGS.id,
                         "version": VERSION, "today": today, "parts": nparts, "sim": SIMS[0]["id"], "sims": SIMS})

    def send(self):
        j = self.json
        if not isinstance(j, dict):
            return self.fail(400, "body is not a JSON object")
        phone, text, sim = j.get("phone"), j.get("text"), j.get("sim", -1)
        if not isinstance(phone, str) or not re.fullmatch(r"\+\d{8,15}", phone):
            return self.fail(400, "phone must be + and 8-15 digits")
        if not isinstance(text, str) or not text.strip():
            return self.fail(400, "text is empty")
        if isinstance(sim, bool) or not isinstance(sim, int) or (sim > 0 and sim not in [s["id"] for s in SIMS]) or sim < -1:
            return self.fail(400, "no such sim")
        rec = {"time": time.strftime("%Y-%m-%dT%H:%M:%S"), "phone": phone, "text": text,
               "sim": SIMS[0]["id"] if sim <= 0 else sim, "parts": parts(text), "result": "sent"}
        if ARGS.no_permission:
            rec["result"], out = "refused", {"ok": False, "error": "no permission to send SMS"}
        elif STATE["fail"] > 0:
            STATE["fail"] -= 1
            rec["result"], out = "failed", {"ok": False, "error": "generic failure"}
        else:
            out = {"ok": True}
        STATE["messages"].append(rec)
        print("[%s] SMS %s to=%s sim=%d parts=%d text=%r" % (rec["time"], rec["result"].upper(), phone,
                                                           rec["sim"], rec["parts"], text[:80]), flush=True)
        if ARGS.log:
            with open(ARGS.log, "a", encoding="utf-8") as f:
                f.write(json.dumps(rec, ensure_ascii=False) + "\n")
        self.reply(200, out)

    def control(self, what):
        if what == "messages" and self.command == "GET":
            return self.reply(200, {"count": len(STATE["messages"]), "messages": STATE["messages"]})
        if self.command != "POST":
            return self.fail(405, "use POST")
        if what == "fail":
            STATE["fail"] = max(0, int((self.json or {}).get("count", 1)))
            return self.reply(200, {"ok": True, "fail": STATE["fail"]})
        if what == "reset":
            STATE.update(messages=[], fail=0)
            return self.reply(200, {"ok": True})
        self.fail(404, "unknown control route")


def discovery(addr, http_port):
    """Answer the probe datagram, to the asker only."""
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind((addr, DISCOVERY_PORT))
    answer = json.dumps({"app": APP_TAG, "id": ARGS.id, "name": ARGS.name, "version": VERSION,
                         "port": http_port}, ensure_ascii=False, separators=(",", ":")).encode("utf-8")
    while True:
        data, peer = sock.recvfrom(2048)
        if data.strip() == PROBE:
            sock.sendto(answer, peer)
            print("[%s] DISCOVERY answered %s:%d" % (time.strftime("%H:%M:%S"), peer[0], peer[1]), flush=True)


def main():
    global ARGS
    p = argparse.ArgumentParser(description="Local stand-in for the SMS phone app (tests and tries).")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--code", help="required X-Code header value (none = any)")
    p.add_argument("--log", help="append one JSON line per send to this file")
    p.add_argument("--discovery", action="store_true", help="answer UDP discovery on port 8766")
    p.add_argument("--bind", default="127.0.0.1", help="address for HTTP and discovery (default 127.0.0.1)")
    p.add_argument("--id", default="standin-0001", help="device id")
    p.add_argument("--name", default="Test phone", help="device name")
    p.add_argument("--no-permission", action="store_true", help="report no SMS permission; sends fail")
    p.add_argument("--verbose", action="store_true", help="also print every HTTP request")
    ARGS = p.parse_args()
    Handler.verbose = ARGS.verbose
    if ARGS.log:
        os.makedirs(os.path.dirname(os.path.abspath(ARGS.log)), exist_ok=True)
    srv = ThreadingHTTPServer((ARGS.bind, ARGS.port), Handler)
    srv.daemon_threads = True
    if ARGS.discovery:
        threading.Thread(target=discovery, args=(ARGS.bind, ARGS.port), daemon=True).start()
    print("sms stand-in on http://%s:%d code=%s discovery=%s" % (
        ARGS.bind, ARGS.port, "any" if ARGS.code is None else "set",
        "%s:%d" % (ARGS.bind, DISCOVERY_PORT) if ARGS.discovery else "off"), flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
