# Stand-in for SQL Server: a small TDS endpoint on 127.0.0.1:1433 that takes the T-SQL the program sends,
# rewrites the few T-SQL forms its queries use into PostgreSQL and runs them on the local database
# "exportinstacart", in the schema named after the login's database (its Initial Catalog, lower-cased).
import re, socketserver, struct, psycopg2

COLLATION = b'\x09\x04\xd0\x00\x34'
INTS = {21: 2, 23: 4, 20: 8}  # PostgreSQL's int2, int4, int8
NUMERIC = 1700


def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')


def token(t, body):
    return bytes([t]) + struct.pack('<H', len(body)) + body


def done(status, count, t=0xFD, cmd=0xC1):
    return struct.pack('<BHHQ', t, status, cmd, max(count, 0))


def rewrite(sql):
    sql = sql.replace('%', '%%')
    sql = re.sub(r'dateadd\(dd,\s*([^,()]+),\s*([^()]+)\)', r'(\2 + \1)', sql, flags=re.I)
    sql = re.sub(r'CONVERT\(VARCHAR\(\d+\),\s*([^,()]+),\s*120\)', r"to_char(\1, 'YYYY-MM-DD HH24:MI:SS')", sql, flags=re.I)
    sql = re.sub(r'\bISNULL\(', 'coalesce(', sql, flags=re.I)
    sql = re.sub(r'(\w)\.(?:dbo)?\.', r'\1.', sql, flags=re.I)
    sql = re.sub(r';\s*with\b', 'with', sql, flags=re.I)
    declared = {}
    # a declared variable becomes its expression, a parameter a psycopg2 placeholder
    at = lambda s: re.sub(r'@(\w+)', lambda m: declared.get(m[1].lower(), '%%(%s)s' % m[1]), s)

    def declare(m):
        declared[m[1].lower()] = 'cast(%s as %s)' % (at(m[3]), m[2])
        return ''
    sql = re.sub(r'^\s*declare\s+@(\w+)\s+(?:as\s+)?(\w+)\s*=\s*([^\r\n]*)', declare, sql, flags=re.I | re.M)
    return at(sql)


def column(d, values):
    if d.type_code in INTS:
        size = INTS[d.type_code]
        return bytes([0x26, size]), lambda v: b'\0' if v is None else bytes([size]) + v.to_bytes(size, 'little', signed=True)
    if d.type_code == NUMERIC:
        scale = max([-v.as_tuple().exponent for v in values if v is not None] + [0])
        return bytes([0x6C, 17, 38, scale]), lambda v: b'\0' if v is None else \
            bytes([17, v >= 0]) + int(abs(v).scaleb(scale)).to_bytes(16, 'little')
    nvarchar = lambda b: struct.pack('<H', len(b)) + b
    return b'\xe7\x40\x1f' + COLLATION, lambda v: b'\xff\xff' if v is None else nvarchar(str(v).encode('utf-16-le'))


def execute(db, sql, values):
    cur = db.cursor()
    cur.execute(rewrite(sql), values)
    if not cur.description:
        return b'', cur.rowcount
    rows = cur.fetchall()
    meta, encoders = struct.pack('<H', len(cur.description)), []
    for i, d in enumerate(cur.description):
        type_info, encode = column(d, [r[i] for r in rows])
        meta += b'\0\0\0\0\x01\0' + type_info + bvarchar(d.name)
        encoders.append(encode)
    return b'\x81' + meta + b''.join(b'\xd1' + b''.join(e(v) for e, v in zip(encoders, r)) for r in rows), len(rows)


def rpc_params(data, pos):
    # sp_executesql: @stmt, the declarations, then the values
    u16 = lambda: struct.unpack_from('<H', data, pos)[0]
    params = []
    while pos < len(data):
        n = data[pos]
        name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
        t, pos = data[pos + 2 + 2 * n], pos + 3 + 2 * n
        if t == 0x26:
            size = data[pos + 1]
            value = int.from_bytes(data[pos + 2:pos + 2 + size], 'little', signed=True) if size else None
            pos += 2 + size
        elif t == 0xE7:
            plp, pos = u16() == 0xFFFF, pos + 7
            raw = b''
            if plp and data[pos:pos + 8] != b'\xff' * 8:
                pos += 8
                while struct.unpack_from('<I', data, pos)[0]:
                    size = struct.unpack_from('<I', data, pos)[0]
                    raw, pos = raw + data[pos + 4:pos + 4 + size], pos + 4 + size
                value, pos = raw.decode('utf-16-le'), pos + 4
            elif plp:
                value, pos = None, pos + 8
            else:
                size = u16()
                value = None if size == 0xFFFF else data[pos + 2:pos + 2 + size].decode('utf-16-le')
                pos += 2 + (0 if size == 0xFFFF else size)
        else:
            raise ValueError('parameter %s: type 0x%02X not supported' % (name, t))
        params.append((name.lstrip('@'), value))
    return params[0][1], dict(params[2:])


class Handler(socketserver.StreamRequestHandler):
    def receive(self):
        data = b''
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            t, status, length = struct.unpack('>BBH', header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return t, data

    def send(self, data):
        size = 4096 - 8
        for n, i in enumerate(range(0, max(len(data), 1), size)):
            chunk = data[i:i + size]
            self.wfile.write(struct.pack('>BBHHBB', 4, i + size >= len(data), len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        db = None
        while True:
            t, data = self.receive()
            if t is None:
                break
            if t == 0x12:  # PRELOGIN: VERSION, and ENCRYPTION not supported
                reply = bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2])
            elif t == 0x10:  # LOGIN7
                offset, n = struct.unpack_from('<HH', data, 68)
                database = data[offset:offset + 2 * n].decode('utf-16-le')
                db = psycopg2.connect(dbname='exportinstacart', options='-c search_path=%s,public' % database.lower())
                db.autocommit = True
                reply = token(0xE3, b'\x01' + bvarchar(database) + bvarchar('master')) + \
                    token(0xE3, b'\x07\x05' + COLLATION + b'\0') + \
                    token(0xAD, b'\x01\x74\x00\x00\x04' + bvarchar('tds.py') + b'\x01\0\0\0') + done(0, 0)
            else:
                start = struct.unpack_from('<I', data)[0]
                try:
                    if t == 0x01:  # SQL batch
                        rows, count = execute(db, data[start:].decode('utf-16-le'), {})
                        reply = rows + done(0x10, count)
                    else:  # RPC
                        rows, count = execute(db, *rpc_params(data, start + 6))
                        reply = rows + done(0x10, count, 0xFF) + b'\x79\0\0\0\0' + done(0, 0, 0xFE, 0xE0)
                except Exception as e:
                    message = str(e).strip()
                    reply = token(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16-le') +
                                  bvarchar('tds.py') + bvarchar('') + struct.pack('<i', 1)) + done(2, 0)
            self.send(reply)
        if db:
            db.close()


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Handler).serve_forever()
