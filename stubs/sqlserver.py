#!/usr/bin/env python3
# Stand-in for SQL Server, for this machine only: listens on 127.0.0.1:1433, speaks the small part of
# TDS that System.Data.SqlClient sends for this program (pre-login without encryption, login, SQL
# batch, sp_executesql with nvarchar values) and runs the SQL unchanged on the SQLite file
# stubs/WebCrawler.db, made from src/WebCrawler.sql when it is missing.
import os, socketserver, sqlite3, struct, threading

HERE = os.path.dirname(os.path.abspath(__file__))
DB = os.path.join(HERE, 'WebCrawler.db')
COLLATION = bytes.fromhex('0904d00034')

fresh = not os.path.exists(DB)
db = sqlite3.connect(DB, check_same_thread=False, isolation_level=None)
if fresh:
    db.executescript(open(os.path.join(HERE, '..', 'src', 'WebCrawler.sql')).read())
lock = threading.Lock()


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def nvarchar(value):
    if value is None:
        return b'\xff\xff'
    data = str(value).encode('utf-16le')
    return struct.pack('<H', len(data)) + data


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(rows=0, status=0x10):
    return struct.pack('<BHHQ', 0xFD, status, 0, rows)


PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([9, 0, 0, 0, 0, 0, 2])
LOGIN = (token(0xE3, b'\x07\x05' + COLLATION + b'\x00')
         + token(0xAD, b'\x01' + bytes.fromhex('74000004') + b_varchar('stand-in') + bytes(4))
         + done(0, 0))


def rpc(payload):
    # sp_executesql: the SQL text, the declarations, then the values
    i = struct.unpack_from('<I', payload)[0]
    length = struct.unpack_from('<H', payload, i)[0]
    i += 4 + (2 if length == 0xFFFF else 2 * length)
    values = []
    while i < len(payload):
        name = payload[i + 1:i + 1 + 2 * payload[i]].decode('utf-16le')
        i += 1 + 2 * payload[i] + 1 + 8  # name, status, type 0xE7, max length, collation
        size = struct.unpack_from('<H', payload, i)[0]
        i += 2
        value = None
        if size != 0xFFFF:
            value = payload[i:i + size].decode('utf-16le')
            i += size
        values.append((name, value))
    return values[0][1], {name[1:]: value for name, value in values[2:]}


def result(cursor):
    if cursor.description is None:
        return done(max(cursor.rowcount, 0))
    reply = b'\x81' + struct.pack('<H', len(cursor.description))
    for column in cursor.description:
        reply += struct.pack('<IHBH', 0, 1, 0xE7, 8000) + COLLATION + b_varchar(column[0])
    rows = cursor.fetchall()
    for row in rows:
        reply += b'\xd1' + b''.join(nvarchar(value) for value in row)
    return reply + done(len(rows))


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            payload, status = b'', 0
            while not status & 1:
                header = self.rfile.read(8)
                if len(header) < 8:
                    return
                kind, status, length = struct.unpack('>BBH', header[:4])
                payload += self.rfile.read(length - 8)
            if kind == 0x12:
                reply = PRELOGIN
            elif kind == 0x10:
                reply = LOGIN
            else:
                if kind == 0x03:
                    sql, args = rpc(payload)
                else:
                    sql, args = payload[struct.unpack_from('<I', payload)[0]:].decode('utf-16le'), {}
                with lock:
                    reply = result(db.execute(sql, args))
            for start in range(0, len(reply), 4088):
                chunk = reply[start:start + 4088]
                last = start + 4088 >= len(reply)
                self.wfile.write(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
