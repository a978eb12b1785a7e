#!/usr/bin/env python3
# Stand-in for Microsoft SQL Server, which can't run here; it is not SQL Server. It speaks just enough
# of SQL Server's TDS protocol for ScriptAllDBs: pre-login without encryption, SQL or Windows login, the batch
# that SMO's Server.Initialize sends, and other batches run by SQLite over master.sysdatabases.
# Start: python3 stubs/sqlserver.py <port> <login> <password> [<database>...]
import socket, sqlite3, struct, sys, threading

port, login, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
databases = ["master", "model", "msdb", "tempdb"] + sys.argv[4:]
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
VERSION = (16, 0, 1000)
VERSION_BYTES = bytes(VERSION[:2]) + VERSION[2].to_bytes(2, "big")  # major, minor, build (big-endian)


def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def token(kind, payload):
    return struct.pack("<BH", kind, len(payload)) + payload


def done(status=0, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0xC1, count)


def error(message, number=50000, level=16):
    """An ERROR token then DONE with its error bit, as a server refuses a login or a query."""
    return token(0xAA, struct.pack("<IBBH", number, 1, level, len(message)) + message.encode("utf-16-le")
                 + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<I", 1)) + done(2)


def results(sets):
    """Result sets of (names, sizes, rows); a size of 4 or 8 is an int or bigint, 0 is nvarchar."""
    out = b""
    for i, (names, sizes, rows) in enumerate(sets):
        out += struct.pack("<BH", 0x81, len(names))
        for name, size in zip(names, sizes):
            info = bytes([0x26, size]) if size else b"\xe7\x40\x1f" + COLLATION
            out += struct.pack("<IH", 0, 1) + info + b_varchar(name)
        for row in rows:
            out += b"\xd1"
            for value, size in zip(row, sizes):
                if value is None:
                    out += b"\x00" if size else b"\xff\xff"
                elif size:
                    out += bytes([size]) + value.to_bytes(size, "little", signed=True)
                else:
                    text = str(value).encode("utf-16-le")
                    out += struct.pack("<H", len(text)) + text
        out += done(0x10 | (i < len(sets) - 1), len(rows))
    return out


def prelogin():
    options = [(0, VERSION_BYTES + b"\0\0"),
               (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]  # ENCRYPTION 2: not supported
    head, data = b"", b""
    for kind, value in options:
        head += struct.pack(">BHH", kind, 5 * len(options) + 1 + len(data), len(value))
        data += value
    return head + b"\xff" + data


def login7(body):
    """Accepts the stand-in's own login and password, or a Windows login; anything else is refused."""
    def field(i):
        offset, count = struct.unpack_from("<HH", body, 36 + 4 * i)
        return body[offset:offset + 2 * count]
    user = field(1).decode("utf-16-le")
    # The password's bytes are nibble-swapped and XOR 0xA5 on the wire; this undoes it.
    given = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in field(2)).decode("utf-16-le")
    # A Windows login (OptionFlags2 0x80) carries an SSPI token in place of a user and password; the
    # token is not checked, since only a user signed in to the realm of stubs/kerberos.sh gets one.
    if not (struct.unpack_from("<H", body, 80)[0] if body[25] & 0x80 else (user, given) == (login, password)):
        return error("Login failed for user '%s'." % user, 18456, 14), False
    change = lambda kind, new, old: token(0xE3, bytes([kind]) + b_varchar(new) + b_varchar(old))
    return (change(1, "master", "master") + change(2, "us_english", "") + change(4, "4096", "4096")
            + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
            + token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("sqlserver.py") + VERSION_BYTES)
            + done()), True


def batch(db, sql):
    if "SERVERPROPERTY" in sql:
        # What SMO asks about the server first: engine type, edition, version, platform, protocol.
        return results([
            (["DatabaseEngineType", "Edition", "EditionID", "DatabaseEngineEdition", "ProductVersion",
              "MicrosoftVersion", "IsFabricServer", "Collation"], [4, 0, 8, 4, 0, 4, 4, 0],
             [[1, "Developer Edition (64-bit)", -2117995310, 3, "%d.%d.%d.0" % VERSION,
               VERSION[0] << 24 | VERSION[1] << 16 | VERSION[2], 0, "SQL_Latin1_General_CP1_CI_AS"]]),
            (["host_platform"], [0], [["Linux"]]),
            (["ConnectionProtocol"], [0], [["TCP"]])])
    try:
        cursor = db.execute(sql.replace("master.dbo.", "master."))
        rows = cursor.fetchall()
    except sqlite3.Error as e:
        return error(str(e))
    if cursor.description is None:
        return done()
    sizes = [8 if isinstance(value, int) else 0 for value in rows[0]] if rows else [0] * len(cursor.description)
    return results([([column[0] for column in cursor.description], sizes, rows)])


def receive(conn, count):
    data = b""
    while len(data) < count:
        chunk = conn.recv(count - len(data))
        if not chunk:
            raise ConnectionError
        data += chunk
    return data


def serve(conn):
    db = sqlite3.connect(":memory:")
    db.execute("ATTACH ':memory:' AS master")
    db.execute("CREATE TABLE master.sysdatabases (name)")
    db.executemany("INSERT INTO master.sysdatabases VALUES (?)", [(name,) for name in databases])
    with conn:
        while True:
            body, last = b"", 0
            try:
                while not last:
                    kind, last, length = struct.unpack(">BBH", receive(conn, 8)[:4])
                    last &= 1
                    body += receive(conn, length - 8)
            except ConnectionError:
                return
            accepted = True
            if kind == 0x12:
                reply = prelogin()
            elif kind == 0x10:
                reply, accepted = login7(body)
            else:
                reply = batch(db, body[struct.unpack_from("<I", body)[0]:].decode("utf-16-le"))
            for i in range(0, len(reply), 4088):
                chunk = reply[i:i + 4088]
                conn.sendall(struct.pack(">BBHHBB", 4, i + 4088 >= len(reply), len(chunk) + 8, 0, 1, 0) + chunk)
            if not accepted:
                return


server = socket.create_server(("127.0.0.1", port))
print("listening on 127.0.0.1,%d" % port, flush=True)
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
