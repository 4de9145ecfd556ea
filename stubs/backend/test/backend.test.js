// Checks the backend stand-in (itself a stand-in for the cloud backend, for local runs and tests):
// starts server.js on a free port with a fresh DATA dir, issues a certificate with issue-cert.js,
// and talks to it the way the connector does.
//   cd stubs/backend && npm install && node --test test/
'use strict';

const test = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const zlib = require('node:zlib');
const { io } = require('socket.io-client');
const { createToken } = require('../certs');

const root = path.join(__dirname, '..');
const data = fs.mkdtempSync(path.join(os.tmpdir(), 'backend-data-'));
const out = fs.mkdtempSync(path.join(os.tmpdir(), 'backend-certs-'));
let server;
let base;

function keyOf(pem) {
  return pem.slice(pem.indexOf('-----BEGIN PRIVATE KEY-----'));
}

function connect(ns, auth) {
  return io(`${base}${ns}`, { auth, transports: ['websocket'], reconnection: false, forceNew: true });
}

function once(socket, event, ms = 5000) {
  return new Promise((resolve, reject) => {
    const t = setTimeout(() => reject(new Error(`no ${event} within ${ms} ms`)), ms);
    socket.once(event, (v) => { clearTimeout(t); resolve(v); });
  });
}

async function http(method, p, { body, headers = {}, gzip = false } = {}) {
  let payload;
  if (body !== undefined) {
    payload = Buffer.from(JSON.stringify(body));
    headers['Content-Type'] = 'application/json';
    if (gzip) { payload = zlib.gzipSync(payload); headers['Content-Encoding'] = 'gzip'; }
  }
  const res = await fetch(`${base}${p}`, { method, headers, body: payload });
  const text = await res.text();
  let json = null;
  try { json = JSON.parse(text); } catch { /* text body */ }
  return { status: res.status, json, text };
}

test.before(async () => {
  execFileSync('node', [path.join(root, 'issue-cert.js'), 'CONN-A', out, '1234'], { env: { ...process.env, DATA: data } });
  server = spawn('node', [path.join(root, 'server.js'), '--port=0', `--data=${data}`], { stdio: ['ignore', 'pipe', 'inherit'] });
  base = await new Promise((resolve, reject) => {
    server.stdout.on('data', (chunk) => {
      const m = /on (http:\/\/127\.0\.0\.1:\d+)/.exec(chunk.toString());
      if (m) resolve(m[1]);
    });
    server.on('exit', (code) => reject(new Error(`server exited ${code}`)));
  });
});

test.after(() => {
  server.kill('SIGTERM');
  fs.rmSync(data, { recursive: true, force: true });
  fs.rmSync(out, { recursive: true, force: true });
});

test('issue-cert writes certificate and PKCS#8 key in one file', () => {
  const pem = fs.readFileSync(path.join(out, 'CONN-A.pem'), 'utf8');
  assert.match(pem, /^-----BEGIN CERTIFICATE-----/);
  assert.match(pem, /-----BEGIN PRIVATE KEY-----/);
  const cert = new (require('node:crypto').X509Certificate)(pem);
  assert.strictEqual(cert.subject, 'CN=CONN-A');
});

test('socket auth accepts a good token and refuses bad ones', async () => {
  const key = keyOf(fs.readFileSync(path.join(out, 'CONN-A.pem'), 'utf8'));
  const good = connect('/ws/sage', { token: createToken('CONN-A', '1234', key), connectorId: 'CONN-A' });
  await once(good, 'connect');
  good.emit('heartbeat', { connectorId: 'CONN-A', timestamp: Date.now() });
  assert.ok((await once(good, 'heartbeat_ack')).timestamp > 0);
  good.emit('connector_register', { connectorId: 'CONN-A', version: '1.2.3' });
  assert.strictEqual((await once(good, 'connector_register_ack')).ok, true);
  const ack = await good.timeout(5000).emitWithAck('connector_log', { connectorId: 'CONN-A', entries: [{ m: 1 }] });
  assert.deepStrictEqual(ack, { ok: true });

  const cases = [
    [{ token: createToken('CONN-A', '9999', key), connectorId: 'CONN-A' }, /wrong pin/],
    [{ token: createToken('CONN-A', '1234', key, Math.floor(Date.now() / 1000) - 1000), connectorId: 'CONN-A' }, /iat/],
    [{ token: createToken('CONN-A', '1234', key), connectorId: 'CONN-B' }, /no certificate issued for CONN-B/],
    [{ token: createToken('CONN-A', '1234', require('node:crypto').generateKeyPairSync('rsa', { modulusLength: 2048 }).privateKey.export({ type: 'pkcs8', format: 'pem' })), connectorId: 'CONN-A' }, /bad signature/],
    [{ token: 'junk', connectorId: 'CONN-A' }, /malformed/],
  ];
  for (const [auth, reason] of cases) {
    const bad = connect('/ws/sage', auth);
    const err = await once(bad, 'connect_error');
    assert.match(err.message, /^unauthorized: /);
    assert.match(err.message, reason);
    bad.close();
  }

  // Admin emit reaches the connector; the reply lands in the store.
  good.on('ping', () => good.emit('pong', { timestamp: 42 }));
  const sent = await http('POST', '/admin/emit', { body: { event: 'ping', connectorId: 'CONN-A' } });
  assert.strictEqual(sent.json.sent, 1);
  await new Promise((r) => setTimeout(r, 300));
  const pongs = (await http('GET', '/admin/store/events/pong')).json;
  assert.strictEqual(pongs.at(-1).payload.timestamp, 42);
  assert.strictEqual(pongs.at(-1).connectorId, 'CONN-A');
  good.close();
});

test('bulk chunks are stored and bands computed from them', async () => {
  const headers = () => ({ 'X-Connector-Id': 'CONN-A', 'X-Batch-Id': 'b1', 'X-Sync-Run-Id': 'r1', 'X-Sync-Run-At': '2025-01-01T00:00:00', 'X-Chunk-Index': '1', 'X-Chunk-Total': '1' });
  const rows = [
    { tran_number: 5, sage_modified_at: '2025-01-01T10:00:00' },
    { tran_number: 9999, sage_modified_at: '2025-01-03T10:00:00' },
    { tran_number: 10000, sage_modified_at: '2025-01-02T10:00:00' },
  ];
  const r = await http('POST', '/quality/api/bulk-sync/audit_vat', { body: rows, headers: headers(), gzip: true });
  assert.deepStrictEqual(r.json, { received: 3, inserted: 3, updated: 0, errors: [], batch_id: 'b1' });

  const b = (await http('GET', '/quality/api/bulk-sync/audit_vat/bands?band_size=10000', { headers: { 'X-Connector-Id': 'CONN-A' } })).json;
  assert.deepStrictEqual(b, {
    entity: 'audit_vat', rows: 3, max_key: 10000, max_modified: '2025-01-03T10:00:00', band_size: 10000,
    bands: [
      { lo: 0, hi: 10000, rows: 2, max_modified: '2025-01-03T10:00:00' },
      { lo: 10000, hi: 20000, rows: 1, max_modified: '2025-01-02T10:00:00' },
    ],
  });

  // A band send clears [lo, hi) first, then adds its rows.
  const h = { ...headers(), 'X-Band-Lo': '0', 'X-Band-Hi': '10000', 'X-Band-Clear': '1' };
  const r2 = await http('POST', '/quality/api/bulk-sync/audit_vat', { body: [{ tran_number: 7 }], headers: h, gzip: true });
  assert.strictEqual(r2.json.inserted, 1);
  const b2 = (await http('GET', '/quality/api/bulk-sync/audit_vat/bands?band_size=10000', { headers: { 'X-Connector-Id': 'CONN-A' } })).json;
  assert.strictEqual(b2.rows, 2);
  assert.deepStrictEqual(b2.bands.map((x) => [x.lo, x.rows]), [[0, 1], [10000, 1]]);

  const refused = await http('POST', '/quality/api/bulk-sync/audit_vat', { body: rows, headers: { 'X-Connector-Id': 'NOPE' }, gzip: true });
  assert.strictEqual(refused.status, 401);

  await http('POST', '/admin/refuse-type', { body: { entity_type: 'mystery' } });
  const unknown = await http('POST', '/quality/api/bulk-sync/mystery', { body: [], headers: headers(), gzip: true });
  assert.strictEqual(unknown.status, 400);
  assert.match(unknown.text, /sync_unknown_entity_type/);

  const stored = (await http('GET', '/admin/store/mirror/CONN-A/audit_vat/chunks')).json;
  assert.strictEqual(stored.length, 2);
  assert.strictEqual(stored[1].band.clear, true);
});

test('write queue: pending, complete, wait, failed, token checked', async () => {
  const key = keyOf(fs.readFileSync(path.join(out, 'CONN-A.pem'), 'utf8'));
  const auth = () => ({ 'X-Connector-Id': 'CONN-A', 'X-Connector-Token': createToken('CONN-A', '1234', key), 'X-Connector-Version': '1.2.3' });
  const a = (await http('POST', '/admin/queue', { body: { entity_type: 'product', operation: 'insert', entity_code: 'P1', payload: { stock_code: 'P1' } } })).json;
  const b = (await http('POST', '/admin/queue', { body: { entity_type: 'customer', operation: 'update', connectorId: 'CONN-A', payload: {} } })).json;
  await http('POST', '/admin/queue', { body: { entity_type: 'customer', operation: 'update', connectorId: 'OTHER', payload: {} } });

  assert.strictEqual((await http('GET', '/quality/api/sage-queue/pending', { headers: { 'X-Connector-Id': 'CONN-A' } })).status, 401);
  const p = (await http('GET', '/quality/api/sage-queue/pending', { headers: auth() })).json;
  assert.strictEqual(p.count, 2);
  assert.deepStrictEqual(Object.keys(p.items[0]).sort(), ['attempts', 'created_at', 'entity_code', 'entity_id', 'entity_type', 'id', 'max_attempts', 'operation', 'payload']);

  assert.strictEqual((await http('POST', `/quality/api/sage-queue/${a.id}/complete`, { body: { sage_ref: 'P1', verification: null }, headers: auth() })).json.status, 'completed');
  assert.strictEqual((await http('POST', `/quality/api/sage-queue/${b.id}/wait`, { body: { note: 'WAIT: x', retry_after_seconds: 30 }, headers: auth() })).json.status, 'waiting');
  assert.strictEqual((await http('GET', '/quality/api/sage-queue/pending', { headers: auth() })).json.count, 0);
  assert.strictEqual((await http('POST', `/quality/api/sage-queue/${b.id}/failed`, { body: { error: 'no' }, headers: auth() })).json.status, 'failed');
  const acks = (await http('GET', '/admin/store/acks')).json;
  assert.deepStrictEqual(acks.map((x) => x.kind), ['complete', 'wait', 'failed']);
});

test('pairing: known token gets status and a certificate that then authenticates; unknown is rejected', async () => {
  const { token } = (await http('POST', '/admin/pairing-token', { body: { connectorId: 'CONN-P' } })).json;
  const s = connect('/ws/sage/pairing', { pairingToken: token, machineId: 'M1', machineName: 'M1' });
  const [status, push] = await Promise.all([once(s, 'pairing_status'), once(s, 'certificate_push')]);
  assert.strictEqual(status.status, 'approved');
  assert.strictEqual(push.connectorId, 'CONN-P');
  s.emit('heartbeat', { timestamp: Date.now() });
  await once(s, 'heartbeat_ack');
  s.close();

  const main = connect('/ws/sage', { token: createToken('CONN-P', '', keyOf(push.certificate)), connectorId: 'CONN-P' });
  await once(main, 'connect');
  main.close();

  for (const t of ['nope', token]) {
    const r = connect('/ws/sage/pairing', { pairingToken: t });
    const rej = await once(r, 'pairing_rejected');
    assert.strictEqual(rej.status, 'rejected');
    assert.ok(rej.reason);
    r.close();
  }
});

test('update feed is served as posted and never signed', async () => {
  assert.strictEqual((await http('GET', '/updates/sageconnector.json')).status, 404);
  await http('POST', '/admin/feed', { body: { manifest: { format: 1, serial: 1, releases: [] } } });
  const m = await http('GET', '/updates/sageconnector.json?t=1');
  assert.deepStrictEqual(m.json, { format: 1, serial: 1, releases: [] });
  assert.strictEqual((await http('GET', '/updates/sageconnector.json.sig?t=1')).text, '');
});
