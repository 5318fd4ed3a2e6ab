#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which cannot be had here.
It speaks TDS 7.4 on 127.0.0.1, keeps each database as one SQLite file in a folder, and rewrites the
T-SQL that this project sends onto SQLite. Its start runs a T-SQL script batch by batch, as sqlcmd -i.
Usage: sqlserver.py PORT DATAFOLDER LOGIN PASSWORD SCRIPT.sql"""
import os, re, socket, sqlite3, struct, sys, threading

COLLATION = bytes([0x19, 0x04, 0xD0, 0x00, 0x00])  # Cyrillic_General_CI_AS: varchar is Windows-1251
CODEPAGE = 'cp1251'
DESCRIPTOR = struct.pack('<Q', 1)
CATALOG_TABLES = [
	('INFORMATION_SCHEMA_SCHEMATA', 'CATALOG_NAME'),
	('INFORMATION_SCHEMA_COLUMNS', 'TABLE_CATALOG, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH'),
	('sysobjects', 'id, name, xtype'),
	('sysindexes', 'id, indid, status, groupid'),
	('sysfilegroups', 'groupid, groupname')]
MODULES = 'sqlserver_modules'


class Fail(Exception):
	pass


def us_varchar(s):
	return struct.pack('<H', len(s)) + s.encode('utf-16-le')


def b_varchar(s):
	return bytes([len(s)]) + s.encode('utf-16-le')


def token(tok, body):
	return bytes([tok]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
	return token(0xE3, bytes([kind]) + new + old)


def done(tok, status, count=0):
	return struct.pack('<BHHQ', tok, status, 0, count)


def error(number, message, level=16):
	return token(0xAA, struct.pack('<iBB', number, 1, level) + us_varchar(message) + b_varchar('STANDIN') + b_varchar('') + struct.pack('<i', 1))


def plp(data):
	if data is None:
		return b'\xff' * 8
	return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + b'\0\0\0\0'


def result_set(names, rows):
	"""COLMETADATA and ROW tokens; each column is typed from its values."""
	meta, kinds = struct.pack('<BH', 0x81, len(names)), []
	for i, name in enumerate(names):
		values = [row[i] for row in rows if row[i] is not None]
		if all(isinstance(v, int) for v in values):
			kind = 4 if all(-2**31 <= v < 2**31 for v in values) else 8
			info = bytes([0x26, kind])
		elif all(isinstance(v, bytes) for v in values):
			kind, info = 'b', b'\xA5\xff\xff'
		else:
			kind, info = 's', b'\xE7\xff\xff' + COLLATION
		kinds.append(kind)
		meta += struct.pack('<IH', 0, 1) + info + b_varchar(name or '')
	out = [meta]
	for row in rows:
		out.append(b'\xD1')
		for kind, v in zip(kinds, row):
			if kind in (4, 8):
				out.append(b'\0' if v is None else bytes([kind]) + v.to_bytes(kind, 'little', signed=True))
			elif kind == 'b':
				out.append(plp(v))
			else:
				out.append(plp(None if v is None else str(v).encode('utf-16-le')))
	return b''.join(out)


def read_value(data, pos):
	"""One TYPE_INFO and its value, as an RPC parameter carries them."""
	t = data[pos]
	pos += 1
	if t == 0x26:  # INTN
		n = data[pos + 1]
		return int.from_bytes(data[pos + 2:pos + 2 + n], 'little', signed=True) if n else None, pos + 2 + n
	if t in (0x22, 0x23, 0x63):  # IMAGE, TEXT, NTEXT
		pos += 4 if t == 0x22 else 9
		n = struct.unpack_from('<I', data, pos)[0]
		raw, pos = (None, pos + 4) if n == 0xFFFFFFFF else (data[pos + 4:pos + 4 + n], pos + 4 + n)
	elif t in (0xA5, 0xA7, 0xE7):  # VARBINARY, VARCHAR, NVARCHAR
		maxlen = struct.unpack_from('<H', data, pos)[0]
		pos += 2 if t == 0xA5 else 7
		if maxlen == 0xFFFF:
			total = struct.unpack_from('<Q', data, pos)[0]
			pos += 8
			raw = None if total == 2**64 - 1 else b''
			while raw is not None:
				n = struct.unpack_from('<I', data, pos)[0]
				raw, pos = raw + data[pos + 4:pos + 4 + n], pos + 4 + n
				if not n:
					break
		else:
			n = struct.unpack_from('<H', data, pos)[0]
			raw, pos = (None, pos + 2) if n == 0xFFFF else (data[pos + 2:pos + 2 + n], pos + 2 + n)
	else:
		raise Fail(8016, 'The parameter type 0x%02X is not supported.' % t)
	if raw is None or t in (0x22, 0xA5):
		return raw, pos
	return raw.decode('utf-16-le' if t in (0x63, 0xE7) else CODEPAGE), pos


def outside_strings(sql, change):
	"""Applies change to the parts of sql that are not 'quoted literals'."""
	parts = re.split(r"('(?:[^']|'')*')", sql)
	return ''.join(p if i % 2 else change(p) for i, p in enumerate(parts))


def rewrite(sql):
	def change(s):
		s = re.sub(r'\bINFORMATION_SCHEMA\.\[?(\w+)\]?', r'INFORMATION_SCHEMA_\1', s, flags=re.I)
		s = re.sub(r'@@IDENTITY', 'LAST_IDENTITY()', s, flags=re.I)
		s = re.sub(r'\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)', 'INTEGER', s, flags=re.I)
		return re.sub(r'(?<![@\w])@(\w+)', lambda m: '@' + m.group(1).lower(), s)
	return outside_strings(sql, change)


def split(sql):
	"""The statements of a batch, split at semicolons; CREATE PROCEDURE takes the whole batch."""
	if re.match(r'\s*CREATE\s+PROC', sql, re.I):
		return [sql]
	return [s for s in re.findall(r"(?:'(?:[^']|'')*'|[^;'])+", sql) if s.strip()]


def names(text):
	return [p.lower() for p in re.findall(r'@(\w+)', text)]


def bare(name):
	return re.sub(r'[\[\]]', '', str(name)).split('.')[-1]


class Session:
	def __init__(self, server, database):
		self.server, self.login_db = server, database
		self.open(database)

	def open(self, database):
		path = self.server.path(database)
		if not os.path.exists(path):
			raise Fail(911, "Database '%s' does not exist." % database)
		self.db = database.lower()
		self.conn = sqlite3.connect(path, isolation_level=None, timeout=30, check_same_thread=False)
		self.ids, self.keys, self.identity, self.scope = {}, {}, None, None
		self.conn.create_function('SCOPE_IDENTITY', 0, lambda: self.scope)
		self.conn.create_function('LAST_IDENTITY', 0, lambda: self.identity)
		self.conn.create_function('object_id', 1, lambda name: self.ids.get(bare(name).lower()))
		self.conn.create_function('INDEX_COL', 3, self.index_col)
		for table, columns in CATALOG_TABLES:
			self.conn.execute('CREATE TEMP TABLE %s (%s)' % (table, ', '.join(c + ' COLLATE NOCASE' for c in columns.split(', '))))

	def index_col(self, table, indid, key):
		keys = self.keys.get(bare(table).lower(), []) if indid == 1 else []
		return keys[key - 1] if 0 < key <= len(keys) else None

	def refresh(self):
		"""Fills the catalogs, as SQL Server 2000 shows them, from the SQLite files."""
		c, rows = self.conn, {table: [] for table, _ in CATALOG_TABLES}
		rows['sysfilegroups'].append((1, 'PRIMARY'))
		rows['INFORMATION_SCHEMA_SCHEMATA'] = [(db,) for db in self.server.databases()]
		self.ids, self.keys = {}, {}
		for oid, table in c.execute("SELECT rowid, name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%%' AND name <> '%s'" % MODULES).fetchall():
			self.ids[table.lower()] = oid
			rows['sysobjects'].append((oid, table, 'U'))
			keys = []
			for cid, column, decl, _, _, pk in c.execute('PRAGMA table_info([%s])' % table).fetchall():
				m = re.match(r'\s*(\w+)\s*(?:\(\s*(\d+))?', decl or '')
				kind = (m.group(1).lower() if m else '').replace('integer', 'int')
				length = int(m.group(2)) if m and m.group(2) else {'text': 2**31 - 1, 'image': 2**31 - 1, 'ntext': 2**30 - 1}.get(kind)
				rows['INFORMATION_SCHEMA_COLUMNS'].append((self.db, table, column, cid + 1, kind, length))
				keys += [(pk, column)] if pk else []
			if keys:
				self.keys[table.lower()] = [column for _, column in sorted(keys)]
				rows['sysindexes'].append((oid, 1, 2048, 1))
		for oid, name, kind in c.execute('SELECT rowid + 1000000, name, kind FROM %s' % MODULES).fetchall():
			self.ids[name.lower()] = oid
			rows['sysobjects'].append((oid, name, kind))
		for table, columns in CATALOG_TABLES:
			c.execute('DELETE FROM temp.%s' % table)
			c.executemany('INSERT INTO temp.%s VALUES (%s)' % (table, ','.join('?' * len(columns.split(', ')))), rows[table])

	def statement(self, sql, params):
		"""Runs one statement; gives its column names (None when it has no result) and rows, and its row count."""
		m = re.match(r'(?is)\s*CREATE\s+PROC(?:EDURE)?\s+([\w.\[\]]+)(.*?)\bAS\b(.*)$', sql)
		if m:
			self.conn.execute('INSERT INTO %s VALUES (?, ?, ?, ?)' % MODULES, (bare(m.group(1)), 'P', ','.join(names(m.group(2))), m.group(3).strip()))
			return None, None, 0
		m = re.match(r'(?is)\s*(CREATE\s+DATABASE|USE)\s+\[?(\w+)\]?\s*$', sql)
		if m and m.group(1).upper() == 'USE':
			self.open(m.group(2))
			return None, None, 0
		if m:
			self.server.create(m.group(2))
			return None, None, 0
		self.refresh()
		cur = self.conn.execute(rewrite(sql), params)
		if cur.description is None:
			if re.match(r'\s*INSERT\b', sql, re.I) and cur.rowcount > 0:
				self.identity = self.scope = cur.lastrowid
			return None, None, max(cur.rowcount, 0)
		rows = cur.fetchall()
		return [d[0] for d in cur.description], rows, len(rows)

	def run(self, sql, params, tok):
		"""The tokens of each statement's results, each closed by tok; stops at the first error. A batch or a call is one scope."""
		out, self.scope = [], None
		try:
			for stmt in split(sql):
				columns, rows, count = self.statement(stmt, params)
				if columns is not None:
					out.append(result_set(columns, rows))
				out.append(done(tok, 0x11, count))
			return b''.join(out), 0
		except Fail as e:
			return b''.join(out) + error(*e.args), 2
		except sqlite3.Error as e:
			return b''.join(out) + error(50000, str(e)), 2

	def call(self, name, params):
		row = self.conn.execute("SELECT params, body FROM %s WHERE name = ? COLLATE NOCASE AND kind = 'P'" % MODULES, (name,)).fetchone()
		if row is None:
			return error(2812, "Could not find stored procedure '%s'." % name), 2
		bound = dict.fromkeys(row[0].split(','))
		bound.update(params)
		return self.run(row[1], bound, 0xFF)

	def request(self, kind, data):
		body = data[struct.unpack_from('<I', data)[0]:]  # past ALL_HEADERS
		if kind == 0x01:  # SQL batch
			out, status = self.run(body.decode('utf-16-le'), {}, 0xFD)
			return out + done(0xFD, status)
		if kind == 0x0E:  # transaction manager
			request = struct.unpack_from('<H', body)[0]
			if request == 5:
				self.conn.execute('BEGIN')
				return envchange(8, b'\x08' + DESCRIPTOR, b'\0') + done(0xFD, 0)
			if request in (7, 8):
				try:
					self.conn.execute('COMMIT' if request == 7 else 'ROLLBACK')
				except sqlite3.Error as e:
					return error(3902, str(e)) + done(0xFD, 2)
				return envchange(request + 2, b'\0', b'\x08' + DESCRIPTOR) + done(0xFD, 0)
			return error(50000, 'Transaction request %d is not supported.' % request) + done(0xFD, 2)
		if kind == 0x03:  # RPC
			n, pos = struct.unpack_from('<H', body)[0], 2
			if n == 0xFFFF:
				name, pos = {10: 'sp_executesql'}.get(struct.unpack_from('<H', body, pos)[0], '?'), pos + 2
			else:
				name, pos = body[pos:pos + 2 * n].decode('utf-16-le'), pos + 2 * n
			pos += 2
			params = []
			while pos < len(body):
				n = body[pos]
				pname = body[pos + 1:pos + 1 + 2 * n].decode('utf-16-le')
				value, pos = read_value(body, pos + 2 + 2 * n)
				params.append((pname.lstrip('@').lower(), value))
			try:
				if name == 'sp_executesql':
					out, status = self.run(params[0][1], dict(params[2:]), 0xFF)
				else:
					out, status = self.call(bare(name), dict(params))
			except Fail as e:
				out, status = error(*e.args), 2
			return out + struct.pack('<Bi', 0x79, 0) + done(0xFE, status)
		return error(50000, 'Packet type %d is not supported.' % kind) + done(0xFD, 2)

	def reset(self):
		if self.conn.in_transaction:
			self.conn.execute('ROLLBACK')
		self.open(self.login_db)


class Server:
	def __init__(self, folder, login, password):
		self.folder, self.login, self.password = folder, login, password
		os.makedirs(folder, exist_ok=True)
		if not os.path.exists(self.path('master')):
			self.create('master')

	def path(self, database):
		return os.path.join(self.folder, database.lower() + '.sqlite')

	def databases(self):
		return sorted(f[:-7] for f in os.listdir(self.folder) if f.endswith('.sqlite'))

	def create(self, database):
		if os.path.exists(self.path(database)):
			raise Fail(1801, "Database '%s' already exists." % database)
		with sqlite3.connect(self.path(database)) as c:
			c.execute('CREATE TABLE %s (name TEXT COLLATE NOCASE PRIMARY KEY, kind TEXT, params TEXT, body TEXT)' % MODULES)

	def login7(self, data):
		def field(offset):
			pos, n = struct.unpack_from('<HH', data, offset)
			return data[pos:pos + 2 * n]
		user = field(40).decode('utf-16-le')
		password = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
		database = field(68).decode('utf-16-le') or 'master'
		if (user, password) != (self.login, self.password):
			return None, error(18456, "Login failed for user '%s'." % user, 14) + done(0xFD, 2)
		try:
			session = Session(self, database)
		except Fail as e:
			return None, error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11) + done(0xFD, 2)
		size = str(struct.unpack_from('<I', data, 8)[0])
		return session, (envchange(1, b_varchar(database), b_varchar('master'))
			+ envchange(7, b'\x05' + COLLATION, b'\0')
			+ envchange(4, b_varchar(size), b_varchar('4096'))
			+ token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('Microsoft SQL Server') + bytes([11, 0, 0, 0]))
			+ done(0xFD, 0))

	def handle(self, sock):
		session = None
		try:
			while True:
				kind, data, reset = None, b'', False
				while True:
					header = receive(sock, 8)
					if header is None:
						return
					kind, status, length = header[0], header[1], struct.unpack('>H', header[2:4])[0]
					data += receive(sock, length - 8) or b''
					reset = reset or bool(status & 0x08)
					if status & 0x01:
						break
				if kind == 0x12:  # PRELOGIN: encryption not supported, so no TLS follows
					send(sock, bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2]))
				elif kind == 0x10:
					session, answer = self.login7(data)
					send(sock, answer)
					if session is None:
						return
				elif session is not None:
					if reset:
						session.reset()
					send(sock, session.request(kind, data))
		except (OSError, Fail, struct.error):
			pass
		finally:
			sock.close()


def receive(sock, n):
	data = b''
	while len(data) < n:
		chunk = sock.recv(n - len(data))
		if not chunk:
			return None
		data += chunk
	return data


def send(sock, payload):
	size, number = 4088, 1
	for start in range(0, max(len(payload), 1), size):
		chunk = payload[start:start + size]
		last = start + size >= len(payload)
		sock.sendall(struct.pack('>BBHHBB', 0x04, 1 if last else 0, len(chunk) + 8, 0, number % 256, 0) + chunk)
		number += 1


def main():
	port, folder, login, password, script = sys.argv[1:6]
	server = Server(folder, login, password)
	session = Session(server, 'master')
	with open(script, encoding='utf-8-sig') as f:
		for batch in re.split(r'(?im)^\s*GO\s*$', f.read()):
			if batch.strip():
				out, status = session.run(batch, {}, 0xFD)
				if status:
					print('%s: a batch failed: %s' % (script, out[out.rfind(b'\xAA'):].decode('utf-16-le', 'replace')), file=sys.stderr)
	listener = socket.socket()
	listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
	listener.bind(('127.0.0.1', int(port)))
	listener.listen(16)
	print('SQL Server stand-in listening on 127.0.0.1,%s' % port, flush=True)
	while True:
		sock, _ = listener.accept()
		threading.Thread(target=server.handle, args=(sock,), daemon=True).start()


if __name__ == '__main__':
	main()
