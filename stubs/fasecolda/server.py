#!/usr/bin/env python3
"""Fasecolda web API stand-in (not Fasecolda's service): a small HTTP server on 127.0.0.1 serving the
guide changes of a JSON file (a list of items, each with "fecha": "yyyy-MM-dd", the date it belongs to).

  POST /token  form grant_type=password, username, password: the pair it was started with gets
               {"access_token", "token_type": "Bearer", "expires_in"}; anything else HTTP 400 with
               {"error", "error_description"}.
  GET  <query path>?PageSize=n&FechaInicio=d&FechaFin=d[&Page=p]  with "Authorization: Bearer <token>":
               the items whose fecha falls in the range, PageSize at a time, with "nextPageLink" (a path)
               while more remain; {"errorMessage"} when the range holds none; HTTP 401 with {"message"}
               for a missing, unknown or expired token.

    python3 server.py --port 18080 --data items.json --user U --password P [--query-path /api/guia/cambios]
"""
import argparse, datetime, json, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

TOKENS = {}
LOCK = threading.Lock()
ARGS = None


def date_of(text):
    fmt = ARGS.date_format.replace("MM", "%m").replace("dd", "%d").replace("yyyy", "%Y")
    return datetime.datetime.strptime(text.strip(), fmt).date()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urlparse(self.path).path != "/token":
            return self.reply(404, {"message": "No HTTP resource was found that matches the request URI."})
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")).items()}
        if form.get("grant_type") != "password":
            return self.reply(400, {"error": "unsupported_grant_type", "error_description": "grant_type must be password"})
        if form.get("username") != ARGS.user or form.get("password") != ARGS.password:
            return self.reply(400, {"error": "invalid_grant", "error_description": "The user name or password is incorrect."})
        token = secrets.token_urlsafe(32)
        with LOCK:
            TOKENS[token] = time.time() + ARGS.expires_in
        self.reply(200, {"access_token": token, "token_type": "Bearer", "expires_in": ARGS.expires_in})

    def do_GET(self):
        url = urlparse(self.path)
        if url.path != ARGS.query_path:
            return self.reply(404, {"message": "No HTTP resource was found that matches the request URI."})
        auth = self.headers.get("Authorization", "").split(" ", 1)
        with LOCK:
            valid = len(auth) == 2 and auth[0] == "Bearer" and TOKENS.get(auth[1], 0) > time.time()
        if not valid:
            return self.reply(401, {"message": "Authorization has been denied for this request."})
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            size, page = int(q["PageSize"]), int(q.get("Page", "1"))
            start, end = date_of(q["FechaInicio"]), date_of(q["FechaFin"])
        except (KeyError, ValueError) as e:
            return self.reply(400, {"message": "The request is invalid: %s" % e})
        log("query %s %s page %d" % (q["FechaInicio"], q["FechaFin"], page))
        with open(ARGS.data, encoding="utf-8") as f:
            items = [i for i in json.load(f) if start <= datetime.date.fromisoformat(i["fecha"]) <= end]
        if not items:
            return self.reply(200, {"errorMessage": "No se encontraron resultados para el rango de fechas"})
        body = {"items": items[(page - 1) * size:page * size]}
        if page * size < len(items):
            body["nextPageLink"] = ARGS.query_path + "?" + urlencode({"PageSize": size, "FechaInicio": q["FechaInicio"], "FechaFin": q["FechaFin"], "Page": page + 1})
        self.reply(200, body)

    def log_message(self, fmt, *args):
        log(fmt % args)


def log(msg):
    if ARGS.verbose:
        print(msg, file=sys.stderr, flush=True)


def main():
    global ARGS
    p = argparse.ArgumentParser(description="Fasecolda web API stand-in")
    p.add_argument("--port", type=int, default=18080)
    p.add_argument("--data", required=True)
    p.add_argument("--user", required=True)
    p.add_argument("--password", required=True)
    p.add_argument("--query-path", default="/api/guia/cambios")
    p.add_argument("--date-format", default="MM/dd/yyyy")
    p.add_argument("--expires-in", type=int, default=3600)
    p.add_argument("--verbose", action="store_true")
    ARGS = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print("Fasecolda API stand-in listening on 127.0.0.1:%d" % ARGS.port, flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
