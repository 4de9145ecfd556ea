#!/usr/bin/env node
// Stand-in for the cloud backend, used for local runs and tests of the connector only.
// Plain Node http + the npm socket.io server, bound to 127.0.0.1:
//   socket.io namespaces /ws/sage (certificate token auth) and /ws/sage/pairing
//   /quality/api/bulk-sync/...   gzip JSON chunk uploads and the band fingerprints
//   /quality/api/sage-queue/...  the write queue (token auth by X-Connector-Id/X-Connector-Token)
//   /quality/api/print-documents/<ref>  a document to print (same token auth), as posted to the admin API
//   /updates/...                 an update feed document, only if one was posted; never signed
//   /admin/...                   send events, queue writes, make pairing tokens, read the store
// It keeps what it receives (in memory, dumped to DATA/store.json) and answers from that.
//
//   node stubs/backend/server.js [--port=5080] [--data=stubs/backend/data]
//   (or env PORT, DATA)
'use strict';

const http = require('http');
const path = require('path');
const fs = require('fs');
const zlib = require('zlib');
const crypto = require('crypto');
const { Server } = require('socket.io');
const certs = require('./certs');

const args = Object.fromEntries(process.argv.slice(2)
  .map((a) => /^--([^=]+)=(.*)$/.exec(a)).filter(Boolean).map((m) => [m[1], m[2]]));
const PORT = Number(args.port || process.env.PORT || 5080);
const DATA = path.resolve(args.data || process.env.DATA || path.join(__dirname, 'data'));
const STORE_FILE = path.join(DATA, 'store.json');
const EVENTS_KEPT = 500;   // per event name
const CHUNKS_KEPT = 200;   // per connector and entity type

// The field that identifies a row of an entity type, where the connector's model names one.
// The banded audit tables are keyed (and banded) by tran_number. Types not listed are keyed by
// the whole row, so nothing received is ever merged away.
const KEY_FIELDS = {
  audit_vat: 'tran_number',
  stock_trans: 'tran_number',
  audit_journals: 'tran_number',
  customers: 'sage_account_ref',
  suppliers: 'sage_account_ref',
  invoices: 'sage_invoice_number',
  bill_of_materials: 'assembly_code',
  products: 'sage_stock_code',
  sales_orders: 'sage_order_number',
  purchase_orders: 'sage_order_number',
  nominal_accounts: 'nominal_code',
  transactions: 'tran_number',
};

function emptyStore() {
  return {
    events: {},          // name -> [{at, ns, connectorId, socketId, payload}]
    mirror: {},          // connectorId -> entity -> {rows: {key: row}, chunks: [...], keys}
    queue: { nextId: 1, items: [] },
    acks: [],            // queue reports: complete / failed / wait / superseded
    pairingTokens: {},   // token -> {connectorId, pin, createdAt, expiresAt, usedAt, usedBy}
    refusedTypes: [],    // entity types the bulk endpoint refuses as unknown
    feed: null,          // {manifest, signature} as posted to /admin/feed
    polls: {},           // connectorId -> last pending fetch
    printDocuments: {},  // printRef -> {connectorId, contentType, data (base64), fetches}
  };
}

let store = emptyStore();
try {
  store = Object.assign(emptyStore(), JSON.parse(fs.readFileSync(STORE_FILE, 'utf8')));
} catch (err) {
  if (err.code !== 'ENOENT') console.error(`store: could not read ${STORE_FILE}: ${err.message}`);
}

let saveTimer = null;
function save() {
  if (saveTimer) return;
  saveTimer = setTimeout(() => {
    saveTimer = null;
    try { certs.writeJsonAtomic(STORE_FILE, store); } catch (err) { console.error(`store: ${err.message}`); }
  }, 200);
}

function now() { return new Date().toISOString(); }

function record(name, ns, socket, payload) {
  const list = store.events[name] || (store.events[name] = []);
  list.push({ at: now(), ns, connectorId: socket.data.connectorId || null, socketId: socket.id, payload });
  if (list.length > EVENTS_KEPT) list.splice(0, list.length - EVENTS_KEPT);
  save();
}

// ─── Mirror of received rows ────────────────────────────────────────────────

function entityStore(connectorId, entity) {
  const byConnector = store.mirror[connectorId] || (store.mirror[connectorId] = {});
  return byConnector[entity] || (byConnector[entity] = { rows: {}, chunks: [], keys: null });
}

function rowKey(entity, row) {
  const field = KEY_FIELDS[entity];
  if (field && row && row[field] !== undefined && row[field] !== null) return String(row[field]);
  return 'row:' + crypto.createHash('sha1').update(JSON.stringify(row)).digest('hex');
}

function putRows(es, entity, rows) {
  let inserted = 0;
  let updated = 0;
  for (const row of rows) {
    const key = rowKey(entity, row);
    if (Object.prototype.hasOwnProperty.call(es.rows, key)) updated++; else inserted++;
    es.rows[key] = row;
  }
  return { inserted, updated };
}

function numericKey(entity, row) {
  const field = KEY_FIELDS[entity] || 'tran_number';
  const n = Number(row ? row[field] : NaN);
  return Number.isFinite(n) ? n : null;
}

// Bands are half-open key ranges [lo, lo + size), lo = floor(key / size) * size: the same bands
// the connector walks (lo = 0, size, 2*size ... with hi = lo + size, looked up by lo).
// max_modified is the greatest sage_modified_at text (ordinal), null when no row carries one.
function bands(connectorId, entity, bandSize) {
  const es = entityStore(connectorId, entity);
  const rows = Object.values(es.rows);
  const byLo = new Map();
  let maxKey = 0;
  let maxModified = null;
  const later = (a, b) => (b != null && (a == null || String(b) > a) ? String(b) : a);
  for (const row of rows) {
    maxModified = later(maxModified, row.sage_modified_at);
    const key = numericKey(entity, row);
    if (key === null) continue;
    if (key > maxKey) maxKey = key;
    const lo = Math.floor(key / bandSize) * bandSize;
    const band = byLo.get(lo) || { lo, hi: lo + bandSize, rows: 0, max_modified: null };
    band.rows++;
    band.max_modified = later(band.max_modified, row.sage_modified_at);
    byLo.set(lo, band);
  }
  return {
    entity,
    rows: rows.length,
    max_key: maxKey,
    max_modified: maxModified,
    band_size: bandSize,
    bands: [...byLo.values()].sort((a, b) => a.lo - b.lo),
  };
}

function clearBand(es, entity, lo, hi) {
  let removed = 0;
  for (const [key, row] of Object.entries(es.rows)) {
    const k = numericKey(entity, row);
    if (k !== null && k >= lo && k < hi) { delete es.rows[key]; removed++; }
  }
  return removed;
}

// ─── HTTP helpers ───────────────────────────────────────────────────────────

function send(res, status, body) {
  const text = typeof body === 'string' ? body : JSON.stringify(body, null, 2);
  res.writeHead(status, { 'Content-Type': typeof body === 'string' ? 'text/plain; charset=utf-8' : 'application/json' });
  res.end(text);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const parts = [];
    req.on('data', (c) => parts.push(c));
    req.on('error', reject);
    req.on('end', () => {
      let buf = Buffer.concat(parts);
      try {
        if (/gzip/i.test(req.headers['content-encoding'] || '')) buf = zlib.gunzipSync(buf);
        resolve(buf);
      } catch (err) { reject(err); }
    });
  });
}

async function readJson(req) {
  const buf = await readBody(req);
  if (buf.length === 0) return null;
  return JSON.parse(buf.toString('utf8'));
}

function httpAuth(req) {
  const connectorId = req.headers['x-connector-id'];
  return { connectorId, ...certs.verifyToken(DATA, req.headers['x-connector-token'], connectorId) };
}

// ─── /quality/api/bulk-sync ─────────────────────────────────────────────────

async function bulkSync(req, res, entity, sub, url) {
  // The connector sends no token here, only X-Connector-Id: it must name an issued certificate.
  const connectorId = req.headers['x-connector-id'];
  if (!connectorId || !certs.loadRegister(DATA)[connectorId]) {
    return send(res, 401, { error: `unauthorized: unknown connector ${connectorId || '(none)'}` });
  }

  if (req.method === 'GET' && sub === 'bands') {
    const size = Number(url.searchParams.get('band_size') || 10000);
    if (!Number.isInteger(size) || size <= 0) return send(res, 400, { error: 'band_size must be a positive integer' });
    return send(res, 200, bands(connectorId, entity, size));
  }
  if (req.method !== 'POST' || sub) return send(res, 404, { error: 'not found' });

  const batchId = req.headers['x-batch-id'] || null;
  if (store.refusedTypes.includes(entity)) {
    return send(res, 400, { received: 0, inserted: 0, updated: 0, batch_id: batchId,
      errors: [`sync_unknown_entity_type: Unknown sync type '${entity}'`] });
  }

  let rows;
  try { rows = await readJson(req); } catch (err) { return send(res, 400, { errors: [`unreadable body: ${err.message}`] }); }
  if (!Array.isArray(rows)) return send(res, 400, { errors: ['body must be a JSON array of rows'] });

  const es = entityStore(connectorId, entity);
  const h = req.headers;
  let band = null;
  if (h['x-band-lo'] !== undefined && h['x-band-hi'] !== undefined) {
    band = { lo: Number(h['x-band-lo']), hi: Number(h['x-band-hi']), clear: h['x-band-clear'] === '1' };
    if (band.clear) band.removed = clearBand(es, entity, band.lo, band.hi);
  }
  const { inserted, updated } = putRows(es, entity, rows);
  es.chunks.push({
    at: now(), batchId, runId: h['x-sync-run-id'] || null, runAt: h['x-sync-run-at'] || null,
    chunkIndex: Number(h['x-chunk-index']) || null, chunkTotal: Number(h['x-chunk-total']) || null,
    band, received: rows.length, inserted, updated, rows,
  });
  if (es.chunks.length > CHUNKS_KEPT) es.chunks.splice(0, es.chunks.length - CHUNKS_KEPT);
  save();
  return send(res, 200, { received: rows.length, inserted, updated, errors: [], batch_id: batchId });
}

// ─── /quality/api/sage-queue ────────────────────────────────────────────────

function isPending(item, connectorId, at) {
  if (item.connector_id && item.connector_id !== connectorId) return false;
  if (item.status === 'pending') return true;
  return item.status === 'waiting' && Date.parse(item.retry_at) <= at;
}

function wireItem(item) {
  const { id, operation, entity_type, entity_id, entity_code, payload, attempts, max_attempts, created_at } = item;
  return { id, operation, entity_type, entity_id, entity_code, payload, attempts, max_attempts, created_at };
}

async function sageQueue(req, res, parts) {
  const auth = httpAuth(req);
  if (!auth.ok) return send(res, 401, { error: `unauthorized: ${auth.reason}` });
  const connectorId = auth.connectorId;

  if (req.method === 'GET' && parts.length === 1 && parts[0] === 'pending') {
    const at = Date.now();
    const items = store.queue.items.filter((i) => isPending(i, connectorId, at)).map(wireItem);
    store.polls[connectorId] = { at: now(), version: req.headers['x-connector-version'] || null, count: items.length };
    save();
    return send(res, 200, { items, count: items.length });
  }

  const kinds = { complete: 'completed', failed: 'failed', wait: 'waiting', superseded: 'superseded' };
  if (req.method !== 'POST' || parts.length !== 2 || !kinds[parts[1]]) return send(res, 404, { error: 'not found' });

  const id = Number(parts[0]);
  const item = store.queue.items.find((i) => i.id === id);
  if (!item || (item.connector_id && item.connector_id !== connectorId)) {
    return send(res, 404, { error: `no queue item ${parts[0]} for ${connectorId}` });
  }
  let body;
  try { body = (await readJson(req)) || {}; } catch (err) { return send(res, 400, { error: `unreadable body: ${err.message}` }); }

  const kind = parts[1];
  item.status = kinds[kind];
  item.updated_at = now();
  if (kind === 'complete') {
    item.result = body;
  } else if (kind === 'failed') {
    item.attempts++;
    item.error = body.error ?? null;
  } else if (kind === 'wait') {
    item.note = body.note ?? null;
    const after = Number(body.retry_after_seconds);
    item.retry_at = new Date(Date.now() + (Number.isFinite(after) && after > 0 ? after : 30) * 1000).toISOString();
  }
  const ack = { at: item.updated_at, connectorId, id, kind, body };
  (item.history || (item.history = [])).push(ack);
  store.acks.push(ack);
  save();
  return send(res, 200, { ok: true, id, status: item.status });
}

// ─── /quality/api/print-documents ───────────────────────────────────────────

function printDocument(req, res, ref) {
  const auth = httpAuth(req);
  if (!auth.ok) return send(res, 401, { error: `unauthorized: ${auth.reason}` });
  const doc = store.printDocuments[ref];
  if (req.method !== 'GET' || !doc || (doc.connectorId && doc.connectorId !== auth.connectorId)) {
    return send(res, 404, { error: `no document ${ref} for ${auth.connectorId}` });
  }
  doc.fetches.push({ at: now(), connectorId: auth.connectorId });
  save();
  res.writeHead(200, { 'Content-Type': doc.contentType });
  return res.end(Buffer.from(doc.data, 'base64'));
}

// ─── /updates (feed document, never signed) ─────────────────────────────────

function updates(req, res, name) {
  // Serves exactly what /admin/feed stored. The signature is whatever text was posted (empty by
  // default); this stand-in makes no key and no signature, so the connector must refuse the feed.
  if (!store.feed) return send(res, 404, { error: 'no feed posted (POST /admin/feed)' });
  if (name === 'sageconnector.json') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(store.feed.manifest);
  }
  if (name === 'sageconnector.json.sig') return send(res, 200, store.feed.signature);
  return send(res, 404, { error: 'not found' });
}

// ─── /admin ─────────────────────────────────────────────────────────────────

function connectedSockets(ns, connectorId) {
  return [...io.of(ns).sockets.values()].filter((s) => !connectorId || s.data.connectorId === connectorId);
}

function describe(s) {
  return { socketId: s.id, connectorId: s.data.connectorId || null, connectedAt: s.data.connectedAt, address: s.handshake.address };
}

async function admin(req, res, parts) {
  const route = `${req.method} ${parts[0] || ''}`;
  let body = null;
  if (req.method === 'POST') {
    try { body = (await readJson(req)) || {}; } catch (err) { return send(res, 400, { error: `unreadable body: ${err.message}` }); }
  }

  switch (route) {
    case 'POST emit': {
      if (!body.event) return send(res, 400, { error: 'event is required' });
      const targets = connectedSockets('/ws/sage', body.connectorId);
      for (const s of targets) {
        if (body.data === undefined) s.emit(body.event); else s.emit(body.event, body.data);
      }
      return send(res, 200, { event: body.event, sent: targets.length, to: targets.map(describe) });
    }
    case 'POST queue': {
      if (!body.entity_type || !body.operation) return send(res, 400, { error: 'entity_type and operation are required' });
      const item = {
        id: store.queue.nextId++,
        connector_id: body.connectorId || body.connector_id || null,
        operation: body.operation,
        entity_type: body.entity_type,
        entity_id: body.entity_id ?? null,
        entity_code: body.entity_code ?? null,
        payload: body.payload ?? {},
        attempts: Number(body.attempts) || 0,
        max_attempts: body.max_attempts === undefined ? 3 : Number(body.max_attempts),
        created_at: body.created_at || new Date().toISOString().replace(/\.\d+Z$/, 'Z'),
        status: 'pending',
      };
      store.queue.items.push(item);
      save();
      // Nudge the connector(s) to poll now, as the real queue does.
      const targets = connectedSockets('/ws/sage', item.connector_id);
      for (const s of targets) s.emit('queue_item_ready', { id: item.id, entity_type: item.entity_type });
      return send(res, 200, { ...item, notified: targets.length });
    }
    case 'POST pairing-token': {
      const token = crypto.randomBytes(16).toString('hex');
      const ttl = Number(body.ttl_seconds) > 0 ? Number(body.ttl_seconds) : 900;
      store.pairingTokens[token] = {
        connectorId: body.connectorId || null,
        pin: body.pin ?? null,
        createdAt: now(),
        expiresAt: new Date(Date.now() + ttl * 1000).toISOString(),
        usedAt: null,
        usedBy: null,
      };
      save();
      return send(res, 200, { token, ...store.pairingTokens[token] });
    }
    case 'POST refuse-type': {
      if (!body.entity_type) return send(res, 400, { error: 'entity_type is required' });
      store.refusedTypes = store.refusedTypes.filter((t) => t !== body.entity_type);
      if (body.refuse !== false) store.refusedTypes.push(body.entity_type);
      save();
      return send(res, 200, { refusedTypes: store.refusedTypes });
    }
    case 'POST feed': {
      if (body.manifest === undefined) return send(res, 400, { error: 'manifest is required' });
      store.feed = {
        manifest: typeof body.manifest === 'string' ? body.manifest : JSON.stringify(body.manifest),
        signature: typeof body.signature === 'string' ? body.signature : '',
      };
      save();
      return send(res, 200, store.feed);
    }
    case 'POST print-document': {
      // {printRef, data (base64) | text, contentType?, connectorId?}: served to the connector by printRef.
      if (!body.printRef || (body.data === undefined && body.text === undefined)) {
        return send(res, 400, { error: 'printRef and data (base64) or text are required' });
      }
      const bytes = body.data !== undefined ? Buffer.from(String(body.data), 'base64') : Buffer.from(String(body.text), 'utf8');
      store.printDocuments[body.printRef] = {
        connectorId: body.connectorId || null,
        contentType: body.contentType || 'application/pdf',
        data: bytes.toString('base64'),
        fetches: [],
      };
      save();
      return send(res, 200, { printRef: body.printRef, sizeBytes: bytes.length });
    }
    case 'POST reset': {
      store = emptyStore();
      save();
      return send(res, 200, { ok: true });
    }
    case 'GET connectors':
      return send(res, 200, {
        connected: connectedSockets('/ws/sage').map(describe),
        pairing: connectedSockets('/ws/sage/pairing').map(describe),
        registered: Object.fromEntries(Object.entries(certs.loadRegister(DATA))
          .map(([id, e]) => [id, { issuedAt: e.issuedAt, pin: e.pin != null }])),
        polls: store.polls,
      });
    case 'GET store': {
      // /admin/store, /admin/store/<kind>[/<key>...]: walks into the store by path segments.
      let node = store;
      for (const seg of parts.slice(1)) {
        if (node === null || typeof node !== 'object' || !(seg in node)) return send(res, 404, { error: `nothing at ${parts.join('/')}` });
        node = node[seg];
      }
      return send(res, 200, node);
    }
    default:
      return send(res, 404, { error: `no admin route ${route}` });
  }
}

// ─── HTTP server ────────────────────────────────────────────────────────────

const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://localhost');
  const parts = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
  try {
    if (parts[0] === 'quality' && parts[1] === 'api' && parts[2] === 'bulk-sync' && parts[3]) {
      return await bulkSync(req, res, parts[3], parts[4], url);
    }
    if (parts[0] === 'quality' && parts[1] === 'api' && parts[2] === 'sage-queue') {
      return await sageQueue(req, res, parts.slice(3));
    }
    if (parts[0] === 'quality' && parts[1] === 'api' && parts[2] === 'print-documents' && parts[3] && !parts[4]) {
      return printDocument(req, res, parts[3]);
    }
    if (parts[0] === 'updates' && req.method === 'GET') return updates(req, res, parts[1]);
    if (parts[0] === 'admin') return await admin(req, res, parts.slice(1));
    return send(res, 404, { error: 'not found' });
  } catch (err) {
    console.error(`${req.method} ${req.url}: ${err.stack || err}`);
    if (!res.headersSent) send(res, 500, { error: err.message });
  }
});

const io = new Server(server, { maxHttpBufferSize: 200 * 1024 * 1024, cors: { origin: false } });

// ─── /ws/sage ───────────────────────────────────────────────────────────────

const sage = io.of('/ws/sage');
sage.use((socket, next) => {
  const auth = socket.handshake.auth || {};
  const result = certs.verifyToken(DATA, auth.token, auth.connectorId);
  if (!result.ok) {
    console.log(`/ws/sage refused ${auth.connectorId || '(no id)'}: ${result.reason}`);
    return next(new Error(`unauthorized: ${result.reason}`));
  }
  socket.data.connectorId = auth.connectorId;
  socket.data.connectedAt = now();
  return next();
});

sage.on('connection', (socket) => {
  console.log(`/ws/sage connected ${socket.data.connectorId} (${socket.id})`);
  socket.on('disconnect', (reason) => console.log(`/ws/sage disconnected ${socket.data.connectorId}: ${reason}`));

  socket.onAny((event, ...rest) => {
    const ack = typeof rest[rest.length - 1] === 'function' ? rest.pop() : null;
    const payload = rest.length <= 1 ? rest[0] : rest;
    record(event, '/ws/sage', socket, payload);

    switch (event) {
      case 'heartbeat':
        socket.emit('heartbeat_ack', { timestamp: Date.now() });
        break;
      case 'connector_register':
        socket.emit('connector_register_ack', {
          ok: true, connectorId: socket.data.connectorId, version: payload?.version ?? null, timestamp: Date.now(),
        });
        break;
      case 'sync_data':
        if (payload && typeof payload.type === 'string' && Array.isArray(payload.data)) {
          const es = entityStore(socket.data.connectorId, payload.type);
          if (payload.fullSync === true) es.rows = {};
          putRows(es, payload.type, payload.data);
          save();
        }
        break;
      case 'sync_keys':
        if (payload && typeof payload.type === 'string' && Array.isArray(payload.keys)) {
          const es = entityStore(socket.data.connectorId, payload.type);
          es.keys = { at: now(), keys: payload.keys, purged: 0 };
          // Rows missing from the key list are purged, where the type's key field is known.
          if (KEY_FIELDS[payload.type]) {
            const keep = new Set(payload.keys.map(String));
            for (const key of Object.keys(es.rows)) {
              if (!keep.has(key)) { delete es.rows[key]; es.keys.purged++; }
            }
          }
          save();
        }
        break;
      default:
        break;
    }
    // connector_log counts as delivered only on {"ok": true}; any other acked event gets the same.
    if (ack) ack({ ok: true });
  });
});

// ─── /ws/sage/pairing ───────────────────────────────────────────────────────

const pairing = io.of('/ws/sage/pairing');
pairing.on('connection', (socket) => {
  const auth = socket.handshake.auth || {};
  socket.data.connectedAt = now();
  socket.onAny((event, payload) => {
    record(`pairing:${event}`, '/ws/sage/pairing', socket, payload);
    if (event === 'heartbeat') socket.emit('heartbeat_ack', { timestamp: Date.now() });
  });
  record('pairing:connect', '/ws/sage/pairing', socket, { ...auth });

  const reject = (reason) => {
    console.log(`/ws/sage/pairing rejected: ${reason}`);
    socket.emit('pairing_rejected', { status: 'rejected', reason });
    setTimeout(() => socket.disconnect(true), 1000);
  };
  const entry = auth.pairingToken ? store.pairingTokens[auth.pairingToken] : null;
  if (!entry) return reject('Unknown pairing token');
  if (entry.usedAt) return reject('Pairing token already used');
  if (Date.parse(entry.expiresAt) < Date.now()) return reject('Pairing token expired');

  const connectorId = entry.connectorId || auth.machineId;
  if (!connectorId) return reject('No connector id for this pairing');
  socket.data.connectorId = connectorId;
  socket.emit('pairing_status', {
    status: 'approved',
    message: `Pairing approved for ${connectorId}; issuing certificate`,
    expiresAt: entry.expiresAt,
  });

  let issued;
  try {
    issued = certs.issueCertificate(connectorId);
    certs.registerConnector(DATA, connectorId, issued.certificate, entry.pin);
  } catch (err) {
    return reject(`Could not issue a certificate: ${err.message}`);
  }
  entry.usedAt = now();
  entry.usedBy = { connectorId, machineName: auth.machineName ?? null, socketId: socket.id };
  save();
  socket.emit('certificate_push', { certificate: issued.pem, connectorId });
  console.log(`/ws/sage/pairing issued a certificate for ${connectorId}`);
});

server.listen(PORT, '127.0.0.1', () => {
  console.log(`backend stand-in on http://127.0.0.1:${server.address().port} (data ${DATA})`);
});

function shutdown() {
  if (saveTimer) { clearTimeout(saveTimer); saveTimer = null; }
  try { certs.writeJsonAtomic(STORE_FILE, store); } catch (err) { console.error(`store: ${err.message}`); }
  process.exit(0);
}
process.on('SIGINT', shutdown);
process.on('SIGTERM', shutdown);
