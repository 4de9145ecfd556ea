#!/usr/bin/env node
// Stand-in for the cloud backend (local runs and tests only): issues a connector certificate.
//
//   node stubs/backend/issue-cert.js <connectorId> <outDir> [pin]
//
// Writes <outDir>/<connectorId>.pem (the certificate, then its PKCS#8 private key) and registers
// the certificate and the pin in the backend's DATA dir (env DATA, default stubs/backend/data),
// so the server accepts tokens signed with that key.
'use strict';

const fs = require('fs');
const path = require('path');
const { issueCertificate, registerConnector } = require('./certs');

const [connectorId, outDir, pin] = process.argv.slice(2);
if (!connectorId || !outDir) {
  console.error('usage: node issue-cert.js <connectorId> <outDir> [pin]');
  process.exit(2);
}

const dataDir = path.resolve(process.env.DATA || path.join(__dirname, 'data'));
try {
  const issued = issueCertificate(connectorId);
  fs.mkdirSync(outDir, { recursive: true });
  const file = path.resolve(outDir, `${connectorId}.pem`);
  fs.writeFileSync(file, issued.pem, { mode: 0o600 });
  registerConnector(dataDir, connectorId, issued.certificate, pin);
  console.log(file);
} catch (err) {
  console.error(`issue-cert: ${err.message}`);
  process.exit(1);
}
