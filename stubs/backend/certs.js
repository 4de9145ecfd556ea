// Stand-in for the cloud backend (local runs and tests only): issuing connector certificates,
// keeping the register of the ones issued, and checking the connector's auth token against it.
//
// The register is DATA/connectors.json: { "<connectorId>": { certificate, pin, issuedAt } }.
// It is read afresh on every check, so a certificate issued by issue-cert.js while the server
// runs is accepted at once.
//
// Token contract (CertificateAuth.CreateAuthToken on the connector side):
//   token   = base64url(UTF-8 JSON payload) + "." + base64url(signature)
//   payload = {"connector_id": "...", "pin": "...", "iat": <unix seconds>, "nonce": "<hex>"}
//   signature = RSA PKCS#1 v1.5 / SHA-256 over the ASCII bytes of the first part, made with the
//   private key of the connector's certificate.
'use strict';

const crypto = require('crypto');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { execFileSync } = require('child_process');

const CLOCK_SKEW_SECONDS = 300;

function registerPath(dataDir) {
  return path.join(dataDir, 'connectors.json');
}

function loadRegister(dataDir) {
  try {
    return JSON.parse(fs.readFileSync(registerPath(dataDir), 'utf8'));
  } catch (err) {
    if (err.code === 'ENOENT') return {};
    throw err;
  }
}

function writeJsonAtomic(file, value) {
  fs.mkdirSync(path.dirname(file), { recursive: true });
  const temp = `${file}.${process.pid}.tmp`;
  fs.writeFileSync(temp, JSON.stringify(value, null, 2));
  fs.renameSync(temp, file);
}

// Records the certificate (PEM, public part only) and the pin for a connector id. A later
// issue for the same id replaces the earlier one.
function registerConnector(dataDir, connectorId, certificatePem, pin) {
  const register = loadRegister(dataDir);
  register[connectorId] = {
    certificate: certificatePem,
    pin: pin == null || pin === '' ? null : String(pin),
    issuedAt: new Date().toISOString(),
  };
  writeJsonAtomic(registerPath(dataDir), register);
}

// RSA-2048 key and a self-signed X.509 certificate, subject CN=<connectorId>, valid 2 years.
// Returns { certificate, privateKey, pem } where pem is both in one file (certificate first,
// then the PKCS#8 private key).
function issueCertificate(connectorId) {
  if (!/^[A-Za-z0-9._-]{1,64}$/.test(connectorId)) {
    throw new Error(`connector id must be 1-64 of A-Z a-z 0-9 . _ - (got "${connectorId}")`);
  }
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'stub-cert-'));
  try {
    const keyFile = path.join(dir, 'key.pem');
    const certFile = path.join(dir, 'cert.pem');
    execFileSync('openssl', [
      'req', '-x509', '-newkey', 'rsa:2048', '-nodes',
      '-keyout', keyFile, '-out', certFile,
      '-days', '730', '-subj', `/CN=${connectorId}`,
    ], { stdio: ['ignore', 'ignore', 'pipe'] });
    const certificate = fs.readFileSync(certFile, 'utf8').trim() + '\n';
    const privateKey = crypto.createPrivateKey(fs.readFileSync(keyFile))
      .export({ type: 'pkcs8', format: 'pem' }).toString().trim() + '\n';
    return { certificate, privateKey, pem: certificate + privateKey };
  } finally {
    fs.rmSync(dir, { recursive: true, force: true });
  }
}

function base64UrlDecode(text) {
  return Buffer.from(text.replace(/-/g, '+').replace(/_/g, '/'), 'base64');
}

// Checks a token for connectorId (the socket's auth connectorId or the X-Connector-Id header).
// Returns { ok: true, payload } or { ok: false, reason }.
function verifyToken(dataDir, token, connectorId) {
  if (!connectorId) return { ok: false, reason: 'no connector id' };
  if (!token || typeof token !== 'string') return { ok: false, reason: 'no token' };
  const parts = token.split('.');
  if (parts.length !== 2 || !parts[0] || !parts[1]) return { ok: false, reason: 'malformed token' };

  let payload;
  try {
    payload = JSON.parse(base64UrlDecode(parts[0]).toString('utf8'));
  } catch {
    return { ok: false, reason: 'unreadable token payload' };
  }
  if (!payload || typeof payload !== 'object') return { ok: false, reason: 'unreadable token payload' };

  const entry = loadRegister(dataDir)[connectorId];
  if (!entry) return { ok: false, reason: `no certificate issued for ${connectorId}` };

  let cert;
  try {
    cert = new crypto.X509Certificate(entry.certificate);
  } catch {
    return { ok: false, reason: 'stored certificate unreadable' };
  }
  const now = Date.now();
  if (now < Date.parse(cert.validFrom) || now > Date.parse(cert.validTo)) {
    return { ok: false, reason: 'certificate expired or not yet valid' };
  }

  const signed = Buffer.from(parts[0], 'ascii');
  let good = false;
  try {
    good = crypto.verify('sha256', signed,
      { key: cert.publicKey, padding: crypto.constants.RSA_PKCS1_PADDING },
      base64UrlDecode(parts[1]));
  } catch {
    good = false;
  }
  if (!good) return { ok: false, reason: 'bad signature' };

  if (payload.connector_id !== connectorId) return { ok: false, reason: 'connector_id does not match' };
  const iat = Number(payload.iat);
  if (!Number.isFinite(iat) || Math.abs(now / 1000 - iat) > CLOCK_SKEW_SECONDS) {
    return { ok: false, reason: 'iat outside the allowed window' };
  }
  if (entry.pin != null && String(payload.pin ?? '') !== entry.pin) return { ok: false, reason: 'wrong pin' };
  return { ok: true, payload };
}

// The token a connector makes, for tests and for trying the server by hand.
function createToken(connectorId, pin, privateKeyPem, iat) {
  const payload = {
    connector_id: connectorId,
    pin: pin ?? '',
    iat: iat ?? Math.floor(Date.now() / 1000),
    nonce: crypto.randomBytes(16).toString('hex'),
  };
  const first = Buffer.from(JSON.stringify(payload), 'utf8').toString('base64url');
  const signature = crypto.sign('sha256', Buffer.from(first, 'ascii'),
    { key: privateKeyPem, padding: crypto.constants.RSA_PKCS1_PADDING });
  return `${first}.${signature.toString('base64url')}`;
}

module.exports = {
  loadRegister, registerConnector, issueCertificate, verifyToken, createToken, writeJsonAtomic,
};
