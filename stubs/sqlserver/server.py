#!/usr/bin/env python3
"""SQL Server stand-in (not SQL Server): a small TDS 7.x server on 127.0.0.1 that stores its data in
SQLite and translates the T-SQL this project sends. It serves PRELOGIN (no encryption), LOGIN7
(checked against --user/--password), SQL batches and RPC sp_executesql. A batch that starts with
CREATE PROC[EDURE] [dbo.]name @a INT, @b VARCHAR(50), ... AS <body> stores the procedure in the SQLite
database (DROP PROCEDURE [IF EXISTS] name removes it); an RPC by that name binds its parameters by
name and runs the body as a batch: statements the translation handles, no control flow. Any other
procedure gets error 2812. At start it runs the schema files it is given (a table that already exists
is kept).

    python3 server.py --port 14330 --db data.sqlite --user sa --password secret [--schema file.sql ...]
"""
import argparse, datetime, os, re, socket, socketserver, sqlite3, struct, sys, threading, uuid

LOCK = threading.RLock()
DB = None
ARGS = None
SPIDS = iter(range(51, 1 << 30))
COLLATION = b"\x09\x04\xd0\x00\x34"
DT_FMT = "%Y-%m-%d %H:%M:%S.%f"
DT_RE = re.compile(r"^\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}(:\d{2}(\.\d+)?)?$")
VERSION_TEXT = "SQL Server stand-in 1.0 (TDS over SQLite %s)" % sqlite3.sqlite_version
MAX_CONNECTIONS = 100


class SqlError(Exception):
    def __init__(self, number, message, klass=16):
        super().__init__(message)
        self.number, self.klass = number, klass


# ---------------------------------------------------------------- values and types

def fmt_dt(d):
    return d.strftime(DT_FMT)[:-3]


def parse_dt(v):
    if isinstance(v, datetime.datetime):
        return v
    s = str(v).strip().replace("T", " ")
    for f in ("%Y-%m-%d %H:%M:%S.%f", "%Y-%m-%d %H:%M:%S", "%Y-%m-%d %H:%M", "%Y-%m-%d", "%Y%m%d %H:%M:%S", "%Y%m%d"):
        try:
            return datetime.datetime.strptime(s, f)
        except ValueError:
            pass
    raise SqlError(241, "Conversion failed when converting date and/or time from character string.")


def kind_of_decl(decl):
    d = (decl or "").upper()
    if "BIGINT" in d:
        return "bigint"
    if "INT" in d:
        return "smallint" if "SMALL" in d else "tinyint" if "TINY" in d else "int"
    if "BIT" in d:
        return "bit"
    if any(t in d for t in ("FLOAT", "REAL", "DOUBLE", "DECIMAL", "NUMERIC", "MONEY")):
        return "float"
    if "DATE" in d or "TIME" in d:
        return "datetime"
    if "BINARY" in d or "BLOB" in d or "IMAGE" in d:
        return "binary"
    if d:
        return "nvarchar"
    return None


def kind_of_value(v):
    if isinstance(v, bool):
        return "bit"
    if isinstance(v, int):
        return "int" if -2**31 <= v < 2**31 else "bigint"
    if isinstance(v, float):
        return "float"
    if isinstance(v, bytes):
        return "binary"
    if isinstance(v, str) and DT_RE.match(v):
        return "datetime"
    return "nvarchar"


def b_varchar(s):
    b = s.encode("utf-16-le")
    return bytes([len(s)]) + b


def us_varchar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def colmetadata(cols):
    out = bytearray(b"\x81" + struct.pack("<H", len(cols)))
    for name, kind in cols:
        out += struct.pack("<IH", 0, 0x0001)
        if kind in ("int", "bigint", "smallint", "tinyint"):
            out += bytes([0x26, {"int": 4, "bigint": 8, "smallint": 2, "tinyint": 1}[kind]])
        elif kind == "bit":
            out += b"\x68\x01"
        elif kind == "float":
            out += b"\x6d\x08"
        elif kind == "datetime":
            out += b"\x6f\x08"
        elif kind == "binary":
            out += b"\xa5\xff\xff"
        else:
            out += b"\xe7\xff\xff" + COLLATION
        out += b_varchar(name)
    return bytes(out)


def plp(data):
    if data is None:
        return b"\xff" * 8
    out = struct.pack("<Q", len(data))
    if data:
        out += struct.pack("<I", len(data)) + data
    return out + b"\x00\x00\x00\x00"


def row(values, cols):
    out = bytearray(b"\xd1")
    for v, (name, kind) in zip(values, cols):
        if kind in ("int", "bigint", "smallint", "tinyint"):
            size = {"int": 4, "bigint": 8, "smallint": 2, "tinyint": 1}[kind]
            if v is None:
                out += b"\x00"
            else:
                out += bytes([size]) + int(v).to_bytes(size, "little", signed=kind != "tinyint")
        elif kind == "bit":
            out += b"\x00" if v is None else b"\x01" + (b"\x01" if v not in (0, "0", False, "False", "false") else b"\x00")
        elif kind == "float":
            out += b"\x00" if v is None else b"\x08" + struct.pack("<d", float(v))
        elif kind == "datetime":
            if v is None:
                out += b"\x00"
            else:
                d = parse_dt(v)
                base = datetime.datetime(1900, 1, 1)
                days = (d.date() - base.date()).days
                secs = d.hour * 3600 + d.minute * 60 + d.second + d.microsecond / 1e6
                out += b"\x08" + struct.pack("<iI", days, int(round(secs * 300)))
        elif kind == "binary":
            out += plp(None if v is None else bytes(v))
        else:
            out += plp(None if v is None else str(v).encode("utf-16-le"))
    return bytes(out)


def done(token, status, curcmd, count):
    return bytes([token]) + struct.pack("<HHQ", status, curcmd, count)


def error_token(number, message, klass=16, proc=""):
    body = struct.pack("<iBB", number, 1, klass) + us_varchar(message) + b_varchar("STANDIN") + b_varchar(proc) + struct.pack("<i", 1)
    return b"\xaa" + struct.pack("<H", len(body)) + body


# ---------------------------------------------------------------- T-SQL to SQLite

def split_segments(sql):
    """Splits SQL into ('code'|'str'|'name', text) segments."""
    segs, i, n, start = [], 0, len(sql), 0
    while i < n:
        c = sql[i]
        if c in "'[\"":
            if i > start:
                segs.append(("code", sql[start:i]))
            close = {"'": "'", "[": "]", '"': '"'}[c]
            j = i + 1
            while j < n:
                if sql[j] == close:
                    if j + 1 < n and sql[j + 1] == close:
                        j += 2
                        continue
                    break
                j += 1
            segs.append(("str" if c == "'" else "name", sql[i:j + 1]))
            i = start = j + 1
        elif sql.startswith("--", i):
            j = sql.find("\n", i)
            j = n if j < 0 else j
            if i > start:
                segs.append(("code", sql[start:i]))
            i = start = j
        else:
            i += 1
    if start < n:
        segs.append(("code", sql[start:]))
    return segs


SET_OPTION = re.compile(r"(\bSET\s+(?:NO_BROWSETABLE|FMTONLY|NOCOUNT|ANSI_\w+|QUOTED_IDENTIFIER|ARITHABORT|TEXTSIZE|DATEFORMAT|LANGUAGE|TRANSACTION)\b)", re.I)


def split_statements(sql):
    stmts, cur = [], []
    for kind, text in split_segments(sql):
        if kind != "code":
            cur.append((kind, text))
            continue
        parts = SET_OPTION.sub(r";\1", text).split(";")
        for k, p in enumerate(parts):
            if k > 0:
                stmts.append(cur)
                cur = []
            if p:
                cur.append(("code", p))
    stmts.append(cur)
    return [s for s in stmts if "".join(t for _, t in s).strip()]


CODE_RULES = [
    (re.compile(r"\bN$"), ""),  # N'...' prefix, the string follows
    (re.compile(r"\b(?:\[?dbo\]?)\.", re.I), ""),
    (re.compile(r"\bSYS\.tables\b", re.I), "sys_tables"),
    (re.compile(r"\bINFORMATION_SCHEMA\.(TABLES|COLUMNS)\b", re.I), lambda m: "information_schema_" + m.group(1).lower()),
    (re.compile(r"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", re.I), "INTEGER PRIMARY KEY AUTOINCREMENT"),
    (re.compile(r"\bSCOPE_IDENTITY\s*\(\s*\)", re.I), "last_insert_rowid()"),
    (re.compile(r"\bISNULL\s*\(", re.I), "IFNULL("),
    (re.compile(r"\bLEN\s*\(", re.I), "LENGTH("),
    (re.compile(r"\bNVARCHAR\s*\(\s*MAX\s*\)", re.I), "NVARCHAR(-1)"),
]


def translate(stmt, spid):
    """One statement's segments to SQLite text; returns (sql, kind)."""
    out = []
    update = re.match(r"(?is)^\s*UPDATE\s+(\w+)\s", stmt[0][1]) if stmt[0][0] == "code" else None
    for idx, (kind, text) in enumerate(stmt):
        if kind == "code":
            nxt = stmt[idx + 1][0] if idx + 1 < len(stmt) else None
            for rx, rep in CODE_RULES:
                if rx.pattern == r"\bN$" and nxt != "str":
                    continue
                text = rx.sub(rep, text)
            if update:  # SQLite takes no table prefix on the columns of an UPDATE
                text = re.sub(r"(?i)\b%s\.(?=\w)" % re.escape(update.group(1)), "", text)
            text = re.sub(r"@@(\w+)", lambda m: server_variable(m.group(1), spid), text)
        out.append(text)
    sql = "".join(out).strip()
    head = sql.split(None, 1)[0].upper() if sql else ""
    m = re.match(r"(?is)^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*)$", sql)
    if m:
        sql = "SELECT " + m.group(2) + " LIMIT " + m.group(1)
    m = re.match(r"(?is)^EXEC\s+sys\.sp_columns_managed\s+(\S+),\s*(\S+),\s*(\S+),\s*(\S+),.*$", sql)
    if m:  # the column list SqlConnection.GetSchema asks for
        sql = ("SELECT * FROM information_schema_columns WHERE (TABLE_NAME = %s OR %s IS NULL) AND (COLUMN_NAME = %s OR %s IS NULL) "
               "ORDER BY TABLE_NAME, ORDINAL_POSITION" % (m.group(3), m.group(3), m.group(4), m.group(4)))
        head = "SELECT"
    m = re.match(r"(?is)^DELETE\s+TOP\s*\(\s*(\d+)\s*\)\s+FROM\s+(\S+)(.*)$", sql)
    if m:
        sql = "DELETE FROM %s WHERE rowid IN (SELECT rowid FROM %s%s LIMIT %s)" % (m.group(2), m.group(2), m.group(3), m.group(1))
    return sql, head


def server_variable(name, spid):
    values = {"VERSION": "'" + VERSION_TEXT + "'", "SPID": str(spid), "SERVERNAME": "'" + socket.gethostname() + "'",
              "SERVICENAME": "'STANDIN'", "TEXTSIZE": "2147483647", "MAX_CONNECTIONS": str(MAX_CONNECTIONS),
              "ROWCOUNT": "changes()", "IDENTITY": "last_insert_rowid()"}
    if name.upper() not in values:
        raise SqlError(137, "Must declare the scalar variable \"@@%s\"." % name)
    return values[name.upper()]


def table_names(sql):
    return set(n.strip("[]\"") for n in re.findall(r"(?is)\b(?:FROM|JOIN|INTO|UPDATE|TABLE)\s+(\[[^\]]+\]|\"[^\"]+\"|\w+)", sql))


def declared_types(sql):
    types = {}
    for t in table_names(sql):
        for r in DB.execute("SELECT name, type FROM pragma_table_info(?)", (t,)):
            types.setdefault(r[0].lower(), r[1])
    return types


def map_error(e):
    msg = str(e)
    m = re.search(r"no such table: (\S+)", msg)
    if m:
        return SqlError(208, "Invalid object name '%s'." % m.group(1))
    if "UNIQUE constraint" in msg or "PRIMARY KEY" in msg:
        return SqlError(2627, "Violation of PRIMARY KEY or UNIQUE constraint. " + msg, 14)
    if "syntax error" in msg:
        return SqlError(102, "Incorrect syntax. " + msg, 15)
    if "already exists" in msg:
        return SqlError(2714, "There is already an object named in the database. " + msg)
    if "no such column" in msg:
        return SqlError(207, "Invalid column name. " + msg)
    return SqlError(50000, msg)


CURCMD = {"INSERT": 0xC3, "UPDATE": 0xC5, "DELETE": 0xC4, "SELECT": 0xC1}


def run_statements(sql, params, spid, in_proc):
    """Runs a batch; returns the response tokens (without the final DONEPROC for RPC)."""
    stmts = split_statements(sql)
    out = bytearray()
    done_tok = 0xFF if in_proc else 0xFD
    if not stmts:
        return bytes(done(done_tok, 0, 0, 0))
    for k, stmt in enumerate(stmts):
        last = k == len(stmts) - 1
        more = 0 if (last and not in_proc) else 0x01
        try:
            ddl = PROC_DDL.match("".join(t for _, t in stmt))
            if ddl:  # CREATE PROCEDURE takes the rest of the batch as its body
                create = ddl.group(1).upper() == "CREATE"
                with LOCK:
                    procedure_ddl(";".join("".join(t for _, t in s) for s in (stmts[k:] if create else [stmt])))
                out += done(done_tok, 0x01 if in_proc else 0 if create else more, 0, 0)
                if create:
                    break
                continue
            text, head = translate(stmt, spid)
            if head in ("SET", "USE", "PRINT") or re.match(r"(?i)^(BEGIN|COMMIT|ROLLBACK)\s+TRAN", text):
                out += done(done_tok, more, 0, 0)
                continue
            with LOCK:
                cur = DB.execute(text, {k.lstrip("@"): v for k, v in params.items()})
                if cur.description:
                    rows = cur.fetchall()
                    decl = declared_types(text)
                    cols = []
                    for i, d in enumerate(cur.description):
                        kind = kind_of_decl(decl.get(d[0].lower()))
                        if kind is None:
                            sample = next((r[i] for r in rows if r[i] is not None), None)
                            kind = kind_of_value(sample) if sample is not None else "nvarchar"
                            if kind == "int" and any(r[i] is not None and not -2**31 <= r[i] < 2**31 for r in rows if isinstance(r[i], int)):
                                kind = "bigint"
                        cols.append((d[0], kind))
                    out += colmetadata(cols)
                    for r in rows:
                        out += row(r, cols)
                    out += done(done_tok, more | 0x10, 0xC1, len(rows))
                else:
                    if head in ("CREATE", "ALTER", "DROP"):
                        touch_tables(text, head)
                    count = cur.rowcount if head in CURCMD else 0
                    out += done(done_tok, more | (0x10 if head in CURCMD else 0), CURCMD.get(head, 0), max(count, 0))
        except (sqlite3.Error, SqlError) as e:
            err = e if isinstance(e, SqlError) else map_error(e)
            log("error %s: %s" % (err.number, err))
            out += error_token(err.number, str(err), err.klass)
            out += done(done_tok, 0x02 | (0x01 if in_proc else 0), 0, 0)
            break
    return bytes(out)


PROC_DDL = re.compile(r"(?is)^\s*(CREATE|DROP)\s+PROC(?:EDURE)?\b")
PROC_NAME = r"(?:\[?dbo\]?\.)?\[?(\w+)\]?"


def procedure_ddl(sql):
    m = re.match(r"(?is)^\s*DROP\s+PROC(?:EDURE)?\s+(IF\s+EXISTS\s+)?" + PROC_NAME + r"\s*$", sql)
    if m:
        if not DB.execute("DELETE FROM __procedures WHERE name = ?", (m.group(2),)).rowcount and not m.group(1):
            raise SqlError(3701, "Cannot drop the procedure '%s', because it does not exist or you do not have permission." % m.group(2), 11)
        return
    m = re.match(r"(?is)^\s*CREATE\s+PROC(?:EDURE)?\s+" + PROC_NAME + r"\s*\(?(.*?)\)?\s*\bAS\b(.*)$", sql)
    if not m:
        raise SqlError(102, "Incorrect syntax near 'PROCEDURE'.", 15)
    if DB.execute("SELECT 1 FROM __procedures WHERE name = ?", (m.group(1),)).fetchone():
        raise SqlError(2714, "There is already an object named '%s' in the database." % m.group(1))
    params = re.findall(r"@(\w+)", m.group(2))
    DB.execute("INSERT INTO __procedures(name, params, body) VALUES(?, ?, ?)", (m.group(1), ",".join(params), m.group(3)))


def procedure_call(proc, params):
    """A stored procedure's body, and the RPC's parameters bound by name to the ones it declares."""
    with LOCK:
        found = DB.execute("SELECT name, params, body FROM __procedures WHERE name = ?", (proc,)).fetchone()
    if not found:
        raise SqlError(2812, "Could not find stored procedure '%s'." % proc)
    declared = dict((p.lower(), p) for p in found[1].split(",") if p)
    given = dict((k.lstrip("@").lower(), v) for k, v in params)
    for name, _ in params:
        if name.lstrip("@").lower() not in declared:
            raise SqlError(8145, "@%s is not a parameter for procedure %s." % (name.lstrip("@"), found[0]))
    for name, p in declared.items():
        if name not in given:
            raise SqlError(201, "Procedure or function '%s' expects parameter '@%s', which was not supplied." % (found[0], p))
    return found[2], dict((p, given[name]) for name, p in declared.items())


def touch_tables(text, head):
    now = fmt_dt(datetime.datetime.now())
    for t in table_names(text):
        if head == "DROP":
            DB.execute("DELETE FROM __tables_meta WHERE name = ?", (t,))
        else:
            DB.execute("INSERT INTO __tables_meta(name, create_date, modify_date) VALUES(?, ?, ?) "
                       "ON CONFLICT(name) DO UPDATE SET modify_date = excluded.modify_date", (t, now, now))


# ---------------------------------------------------------------- RPC parameters

class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        b = self.d[self.p:self.p + n]
        self.p += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack("<H", self.take(2))[0]

    def u32(self):
        return struct.unpack("<I", self.take(4))[0]

    def plp(self):
        total = struct.unpack("<Q", self.take(8))[0]
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = bytearray()
        while True:
            n = self.u32()
            if n == 0:
                return bytes(data)
            data += self.take(n)


def read_param(r):
    name = r.take(r.u8() * 2).decode("utf-16-le")
    r.u8()  # status
    t = r.u8()
    if t in (0x26, 0x68, 0x6D, 0x6F, 0x6E, 0x24):  # INTN BITN FLTN DATETIMN MONEYN GUID
        r.u8()
        n = r.u8()
        raw = r.take(n)
        if n == 0:
            return name, None
        if t == 0x26:
            return name, int.from_bytes(raw, "little", signed=n != 1)
        if t == 0x68:
            return name, raw[0] != 0
        if t == 0x6D:
            return name, struct.unpack("<d" if n == 8 else "<f", raw)[0]
        if t == 0x6F:
            if n == 8:
                days, ticks = struct.unpack("<iI", raw)
                return name, fmt_dt(datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300.0))
            days, mins = struct.unpack("<HH", raw)
            return name, fmt_dt(datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, minutes=mins))
        if t == 0x6E:
            v = struct.unpack("<q", raw[4:8] + raw[0:4])[0] if n == 8 else struct.unpack("<i", raw)[0]
            return name, v / 10000.0
        return name, str(uuid.UUID(bytes_le=raw))
    if t in (0x30, 0x32, 0x34, 0x38, 0x7F, 0x3E, 0x3B, 0x3D):  # fixed types
        size = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3E: 8, 0x3B: 4, 0x3D: 8}[t]
        raw = r.take(size)
        if t == 0x3E:
            return name, struct.unpack("<d", raw)[0]
        if t == 0x3B:
            return name, struct.unpack("<f", raw)[0]
        if t == 0x3D:
            days, ticks = struct.unpack("<iI", raw)
            return name, fmt_dt(datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300.0))
        return name, int.from_bytes(raw, "little", signed=t != 0x30)
    if t in (0x6A, 0x6C):  # DECIMALN NUMERICN
        r.u8()
        r.u8()
        scale = r.u8()
        n = r.u8()
        if n == 0:
            return name, None
        raw = r.take(n)
        v = int.from_bytes(raw[1:], "little") / (10 ** scale)
        return name, v if raw[0] else -v
    if t in (0x28, 0x29, 0x2A, 0x2B):  # DATE TIME DATETIME2 DATETIMEOFFSET
        scale = 0 if t == 0x28 else r.u8()
        n = r.u8()
        if n == 0:
            return name, None
        raw = r.take(n)
        tlen = {0: 3, 1: 3, 2: 3, 3: 4, 4: 4}.get(scale, 5)
        if t == 0x28:
            return name, fmt_dt(datetime.datetime(1, 1, 1) + datetime.timedelta(days=int.from_bytes(raw, "little")))
        ticks = int.from_bytes(raw[:tlen], "little") / (10 ** scale)
        if t == 0x29:
            return name, str(datetime.timedelta(seconds=ticks))
        days = int.from_bytes(raw[tlen:tlen + 3], "little")
        return name, fmt_dt(datetime.datetime(1, 1, 1) + datetime.timedelta(days=days, seconds=ticks))
    if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):  # NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
        maxlen = r.u16()
        if t not in (0xA5, 0xAD):
            r.take(5)
        if maxlen == 0xFFFF:
            raw = r.plp()
        else:
            n = r.u16()
            raw = None if n == 0xFFFF else r.take(n)
        if raw is None:
            return name, None
        if t in (0xE7, 0xEF):
            return name, raw.decode("utf-16-le")
        if t in (0xA7, 0xAF):
            return name, raw.decode("cp1252")
        return name, raw
    if t in (0x63, 0x23, 0x22):  # NTEXT TEXT IMAGE
        r.u32()
        if t != 0x22:
            r.take(5)
        n = r.u32()
        if n == 0xFFFFFFFF:
            return name, None
        raw = r.take(n)
        return name, raw.decode("utf-16-le") if t == 0x63 else raw.decode("cp1252") if t == 0x23 else raw
    raise SqlError(8016, "The stand-in does not read parameters of TDS type 0x%02x" % t)


def handle_rpc(data, spid):
    r = Reader(data, struct.unpack("<I", data[:4])[0])
    n = r.u16()
    if n == 0xFFFF:
        proc = {10: "sp_executesql"}.get(r.u16(), "sp_unknown")
    else:
        proc = r.take(n * 2).decode("utf-16-le")
    r.u16()
    params = []
    while r.p < len(r.d) and r.d[r.p] not in (0x80, 0xFF, 0xFE):
        params.append(read_param(r))
    name = proc.split(".")[-1].strip("[]")
    try:
        if name.lower() == "sp_executesql":
            stmt, values = params[0][1] if params else "", dict((k, v) for k, v in params[2:])
        else:
            stmt, values = procedure_call(name, params)
    except SqlError as e:
        return error_token(e.number, str(e), e.klass, proc) + done(0xFE, 0x02, 0, 0)
    log("rpc %s %r" % (stmt, values))
    return run_statements(stmt, values, spid, True) + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0, 0, 0)


# ---------------------------------------------------------------- connection

def prelogin_response():
    opts = [(0x00, bytes([16, 0, 0x03, 0xE8, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
    head_len = len(opts) * 5 + 1
    head, body = bytearray(), bytearray()
    for tok, val in opts:
        head += struct.pack(">BHH", tok, head_len + len(body), len(val))
        body += val
    return bytes(head + b"\xff" + body)


def envchange(kind, new, old=""):
    if kind == 7:
        body = bytes([kind, len(new)]) + new + b"\x00"
    else:
        body = bytes([kind]) + b_varchar(new) + b_varchar(old)
    return b"\xe3" + struct.pack("<H", len(body)) + body


def handle_login(data):
    tds_version = struct.unpack("<I", data[4:8])[0]
    off = lambda i: struct.unpack("<HH", data[36 + i * 4:40 + i * 4])
    ib, cch = off(1)
    user = data[ib:ib + cch * 2].decode("utf-16-le")
    ib, cch = off(2)
    pw = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in data[ib:ib + cch * 2]).decode("utf-16-le")
    ib, cch = off(8)
    database = data[ib:ib + cch * 2].decode("utf-16-le") or "master"
    if user != ARGS.user or pw != ARGS.password:
        log("login refused for %r" % user)
        return None, error_token(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 0x02, 0, 0)
    prog = "Microsoft SQL Server"
    ack_body = b"\x01" + struct.pack(">I", tds_version) + b_varchar(prog) + bytes([16, 0, 0x03, 0xE8])
    tokens = (envchange(1, database, "master") + envchange(2, "us_english") + envchange(7, COLLATION) + envchange(4, "4096", "4096")
              + b"\xad" + struct.pack("<H", len(ack_body)) + ack_body + done(0xFD, 0, 0, 0))
    return user, tokens


class Handler(socketserver.BaseRequestHandler):
    def send(self, ptype, payload):
        size = 4096 - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, c in enumerate(chunks):
            status = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack(">BBHHBB", ptype, status, len(c) + 8, 0, (i + 1) % 256, 0) + c)

    def read_message(self):
        data, ptype = bytearray(), None
        while True:
            head = self.recv_exact(8)
            if head is None:
                return None, None
            ptype, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
            body = self.recv_exact(length - 8)
            if body is None:
                return None, None
            data += body
            if status & 0x01:
                return ptype, bytes(data)

    def recv_exact(self, n):
        buf = bytearray()
        while len(buf) < n:
            b = self.request.recv(n - len(buf))
            if not b:
                return None
            buf += b
        return bytes(buf)

    def handle(self):
        spid = next(SPIDS)
        logged = False
        while True:
            ptype, data = self.read_message()
            if ptype is None:
                return
            try:
                if ptype == 0x12:
                    self.send(0x04, prelogin_response())
                elif ptype == 0x10:
                    user, tokens = handle_login(data)
                    self.send(0x04, tokens)
                    if user is None:
                        return
                    logged = True
                elif not logged:
                    return
                elif ptype == 0x01:
                    sql = data[struct.unpack("<I", data[:4])[0]:].decode("utf-16-le")
                    log("batch %s" % sql)
                    self.send(0x04, run_statements(sql, {}, spid, False))
                elif ptype == 0x03:
                    self.send(0x04, handle_rpc(data, spid))
                elif ptype == 0x06:
                    self.send(0x04, done(0xFD, 0x20, 0, 0))
                elif ptype == 0x0E:
                    self.send(0x04, done(0xFD, 0, 0, 0))
                else:
                    self.send(0x04, error_token(50000, "Unsupported TDS packet type 0x%02x" % ptype) + done(0xFD, 0x02, 0, 0))
            except SqlError as e:
                self.send(0x04, error_token(e.number, str(e), e.klass) + done(0xFD, 0x02, 0, 0))


def log(msg):
    if ARGS.verbose:
        print(msg, file=sys.stderr, flush=True)


def ms_data_type(decl):
    name = re.sub(r"\(.*", "", (decl or "").strip()).strip().lower() or "sql_variant"
    return "int" if name == "integer" else name


def ms_char_length(decl):
    if ms_data_type(decl) not in ("nvarchar", "varchar", "nchar", "char", "varbinary", "binary"):
        return None
    m = re.search(r"\(\s*(-?\d+)", decl or "")
    return int(m.group(1)) if m else 1


def open_database():
    db = sqlite3.connect(ARGS.db, isolation_level=None, check_same_thread=False)
    db.create_function("getdate", 0, lambda: fmt_dt(datetime.datetime.now()))
    db.create_function("getutcdate", 0, lambda: fmt_dt(datetime.datetime.utcnow()))
    db.create_function("ms_data_type", 1, ms_data_type)
    db.create_function("ms_char_length", 1, ms_char_length)
    db.executescript("""
        CREATE TABLE IF NOT EXISTS __tables_meta(name TEXT PRIMARY KEY, create_date DATETIME, modify_date DATETIME);
        CREATE TABLE IF NOT EXISTS __procedures(name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT);
        DROP VIEW IF EXISTS sys_tables;
        CREATE VIEW sys_tables AS SELECT m.name AS name, m.create_date AS create_date, m.modify_date AS modify_date
            FROM __tables_meta m JOIN sqlite_master s ON s.name = m.name AND s.type = 'table';
        DROP VIEW IF EXISTS information_schema_tables;
        CREATE VIEW information_schema_tables AS SELECT 'standin' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA,
            name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master
            WHERE type = 'table' AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite_%';
        DROP VIEW IF EXISTS information_schema_columns;
        CREATE VIEW information_schema_columns AS SELECT 'standin' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA,
            m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT,
            CASE WHEN p."notnull" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, ms_data_type(p.type) AS DATA_TYPE,
            ms_char_length(p.type) AS CHARACTER_MAXIMUM_LENGTH, ms_char_length(p.type) AS CHARACTER_OCTET_LENGTH,
            NULL AS NUMERIC_PRECISION, NULL AS NUMERIC_PRECISION_RADIX, NULL AS NUMERIC_SCALE, NULL AS DATETIME_PRECISION,
            NULL AS CHARACTER_SET_CATALOG, NULL AS CHARACTER_SET_SCHEMA, NULL AS CHARACTER_SET_NAME, NULL AS COLLATION_CATALOG,
            0 AS IS_FILESTREAM, 0 AS IS_SPARSE, 0 AS IS_COLUMN_SET
            FROM sqlite_master m, pragma_table_info(m.name) p
            WHERE m.type = 'table' AND m.name NOT LIKE '\\_\\_%' ESCAPE '\\' AND m.name NOT LIKE 'sqlite_%';
    """)
    return db


def main():
    global DB, ARGS
    p = argparse.ArgumentParser(description="SQL Server stand-in over SQLite")
    p.add_argument("--port", type=int, default=14330)
    p.add_argument("--db", default="sqlserver.sqlite")
    p.add_argument("--user", default="sa")
    p.add_argument("--password", required=True)
    p.add_argument("--schema", action="append", default=[])
    p.add_argument("--verbose", action="store_true")
    ARGS = p.parse_args()
    DB = open_database()
    for f in ARGS.schema:
        with open(f, encoding="utf-8-sig") as fh:
            for stmt in split_statements(fh.read()):
                text, head = translate(stmt, 0)
                try:
                    DB.execute(text)
                    if head in ("CREATE", "ALTER", "DROP"):
                        touch_tables(text, head)
                except sqlite3.OperationalError as e:
                    if "already exists" not in str(e):
                        raise
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", ARGS.port), Handler) as srv:
        print("SQL Server stand-in listening on 127.0.0.1:%d" % ARGS.port, flush=True)
        srv.serve_forever()


if __name__ == "__main__":
    main()
