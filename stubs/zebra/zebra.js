#!/usr/bin/env node
// Stand-in for a network label printer (a ZPL printer taking raw jobs on TCP port 9100), used for
// local runs and tests of the connector only. Plain Node, no dependencies, bound to 127.0.0.1.
//   ~HI            host identification: <STX>model,firmware,dots/mm,memory<ETX>
//   ~HS            host status: three STX...ETX lines built from its own state (paper out, pause,
//                  formats in buffer, partial format, head open, ribbon out, labels remaining)
//   ! U1 getvar "x" / ! U1 setvar "x" "v"   SGD variables (head.resolution.in_dpi, zpl.label_length,
//                  ezpl.print_width, ezpl.media_type, ...); an unknown one answers "?"
//   ~JA ~JC ~PP ~PS   cancel all, calibrate, pause, resume
//   ^XA ... ^XZ    a label format: it waits in the buffer and prints (^PQ n labels) while the
//                  printer is not stopped, one label every --print-ms
//   a connection whose first bytes are a document (%PDF, %!PS, ESC for PCL/PJL) is a raw
//                  document job: its bytes are kept whole when the connection ends.
// Printed labels go to DATA/labels/NNNN.zpl, documents to DATA/documents/NNNN.<ext>, and the state
// to DATA/state.json after every change. Admin lines on standard input set the stop flags:
//   paper_out on|off, head_open on|off, ribbon_out on|off, pause on|off, status
//
//   node stubs/zebra/zebra.js [--port=9100] [--data=DIR] [--model=ZT410-203dpi] [--print-ms=300]
'use strict';

const net = require('net');
const fs = require('fs');
const path = require('path');
const readline = require('readline');

const args = Object.fromEntries(process.argv.slice(2)
  .map((a) => /^--([^=]+)=(.*)$/.exec(a)).filter(Boolean).map((m) => [m[1], m[2]]));
const PORT = Number(args.port ?? 9100);
const DATA = args.data ? path.resolve(args.data) : null;
const MODEL = args.model || 'ZT410-203dpi';
const PRINT_MS = Number(args['print-ms'] ?? 300);
const STX = '\x02';
const ETX = '\x03';

const state = {
  paperOut: false, headOpen: false, ribbonOut: false, paused: false,
  labelsPrinted: 0, formatsReceived: 0, formatsCancelled: 0, documents: 0,
  calibrations: 0, commands: [],
};
const buffer = [];          // formats waiting to print: {zpl, remaining}
let partial = 0;            // connections holding a ^XA without its ^XZ yet
const vars = {
  'head.resolution.in_dpi': '203',
  'zpl.label_length': '1218',
  'ezpl.print_width': '812',
  'ezpl.media_type': 'gap/notch',
  'device.product_name': MODEL,
};

if (DATA) for (const d of ['labels', 'documents']) fs.mkdirSync(path.join(DATA, d), { recursive: true });

function saveState() {
  if (!DATA) return;
  const snapshot = { ...state, formatsInBuffer: buffer.length, labelsRemaining: labelsRemaining() };
  const file = path.join(DATA, 'state.json');
  fs.writeFileSync(file + '.tmp', JSON.stringify(snapshot, null, 2));
  fs.renameSync(file + '.tmp', file);
}

function keep(dir, n, ext, content) {
  if (DATA) fs.writeFileSync(path.join(DATA, dir, String(n).padStart(4, '0') + ext), content);
}

const stopped = () => state.paperOut || state.headOpen || state.ribbonOut || state.paused;
const labelsRemaining = () => (buffer.length ? buffer[0].remaining : 0);
const flag = (b) => (b ? '1' : '0');

function hostStatus() {
  const length = String(Number(vars['zpl.label_length']) || 0).padStart(4, '0');
  const formats = String(Math.min(buffer.length, 999)).padStart(3, '0');
  const line1 = ['030', flag(state.paperOut), flag(state.paused), length, formats, '0', '0', flag(partial > 0), '000', '0', '0', '0'];
  const line2 = ['000', '0', flag(state.headOpen), flag(state.ribbonOut), '1', '4', '0', '0',
    String(labelsRemaining()).padStart(8, '0'), '0', '000'];
  return [line1, line2, ['1234', '0']].map((l) => STX + l.join(',') + ETX + '\r\n').join('');
}

// One label every PRINT_MS while the printer can print; a format leaves the buffer after its last.
setInterval(() => {
  if (!buffer.length || stopped()) return;
  const head = buffer[0];
  state.labelsPrinted++;
  keep('labels', state.labelsPrinted, '.zpl', head.zpl);
  if (--head.remaining <= 0) buffer.shift();
  saveState();
}, PRINT_MS).unref();

function tilde(cmd, socket) {
  state.commands.push(cmd);
  if (state.commands.length > 50) state.commands.shift();
  switch (cmd) {
    case '~HI': socket.write(`${STX}${MODEL},V75.20.01Z,8,8192KB${ETX}\r\n`); break;
    case '~HS': socket.write(hostStatus()); break;
    case '~JA': state.formatsCancelled += buffer.length; buffer.length = 0; break;
    case '~JC': state.calibrations++; break;
    case '~PP': state.paused = true; break;
    case '~PS': state.paused = false; break;
    default: break;
  }
  saveState();
}

function sgd(line, socket) {
  const m = /^!\s*U1\s+(getvar|setvar)\s+"([^"]*)"(?:\s+"([^"]*)")?/i.exec(line);
  if (!m) return;
  if (m[1].toLowerCase() === 'getvar') socket.write(`"${vars[m[2]] ?? '?'}"`);
  else vars[m[2]] = m[3] ?? '';
}

function format(zpl) {
  const qty = /\^PQ(\d+)/.exec(zpl);
  buffer.push({ zpl, remaining: Math.max(1, qty ? Number(qty[1]) : 1) });
  state.formatsReceived++;
  saveState();
}

const isDocument = (buf) => /^(%PDF|%!|\x1b)/.test(buf.toString('latin1', 0, 4));

const server = net.createServer((socket) => {
  let text = '';            // unparsed ZPL / command text
  let inFormat = false;
  let doc = null;           // the chunks of a raw document job
  let first = true;

  socket.on('data', (chunk) => {
    if (first) { first = false; if (isDocument(chunk)) doc = []; }
    if (doc) { doc.push(chunk); return; }
    text += chunk.toString('latin1');
    for (;;) {
      if (inFormat) {
        const end = text.indexOf('^XZ');
        if (end < 0) break;
        format(text.slice(0, end + 3));
        text = text.slice(end + 3);
        inFormat = false;
        partial--;
        continue;
      }
      text = text.replace(/^\s+/, '');
      if (!text) break;
      if (text[0] === '~') {
        if (text.length < 3) break;
        tilde(text.slice(0, 3).toUpperCase(), socket);
        text = text.slice(3);
      } else if (text.startsWith('^XA')) {
        inFormat = true; // the format keeps its ^XA
        partial++;
      } else if (text[0] === '!') {
        const eol = text.indexOf('\n');
        if (eol < 0) break;
        sgd(text.slice(0, eol).trim(), socket);
        text = text.slice(eol + 1);
      } else if ('^XA'.startsWith(text)) {
        break; // the start of a ^XA still on its way
      } else {
        text = text.slice(1); // anything else outside a format is ignored, as a printer does
      }
    }
  });

  socket.on('end', () => socket.end());
  socket.on('close', () => {
    if (inFormat) partial--;
    if (doc && doc.length) {
      const bytes = Buffer.concat(doc);
      state.documents++;
      const ext = bytes.toString('latin1', 0, 4) === '%PDF' ? '.pdf' : '.prn';
      keep('documents', state.documents, ext, bytes);
      console.log(`document ${state.documents}: ${bytes.length} bytes`);
      saveState();
    }
  });
  socket.on('error', () => {});
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const [what, value] = line.trim().toLowerCase().split(/\s+/);
  const on = value !== 'off' && value !== '0';
  const flags = { paper_out: 'paperOut', head_open: 'headOpen', ribbon_out: 'ribbonOut', pause: 'paused' };
  if (flags[what]) { state[flags[what]] = on; saveState(); }
  if (what) console.log(JSON.stringify({ ...state, formatsInBuffer: buffer.length, labelsRemaining: labelsRemaining() }));
});

server.listen(PORT, '127.0.0.1', () => {
  saveState();
  console.log(`label printer stand-in ${MODEL} on 127.0.0.1:${server.address().port}${DATA ? ` (data ${DATA})` : ''}`);
});
process.on('SIGINT', () => process.exit(0));
process.on('SIGTERM', () => process.exit(0));
