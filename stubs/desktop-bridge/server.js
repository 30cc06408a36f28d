// Stand-in for the Cursordroid desktop bridge (a Node server): reads .env as the manager writes it
// and serves GET /health, /pair/info and /pair. Needs no packages.
const http = require('http');
const fs = require('fs');
const os = require('os');
const crypto = require('crypto');
const { execFile } = require('child_process');

const env = {};
try {
  for (const line of fs.readFileSync(`${__dirname}/.env`, 'utf8').split(/\r?\n/)) {
    const idx = line.indexOf('=');
    if (idx > 0 && !line.trim().startsWith('#')) env[line.slice(0, idx).trim()] = line.slice(idx + 1).trim();
  }
} catch {
  // no .env: defaults
}
const port = Number(env.SERVER_PORT || 3847);
const listenHost = env.SERVER_HOST || '0.0.0.0';
const cdpUrl = env.CDP_URL || 'http://127.0.0.1:9333';
const codeLifetimeMs = 5 * 60 * 1000;
let pairing = null;

function currentPairing() {
  if (!pairing || Date.now() >= pairing.expiresAt)
    pairing = { code: String(crypto.randomInt(100000, 1000000)), expiresAt: Date.now() + codeLifetimeMs };
  return pairing;
}

function remoteHost() {
  for (const addrs of Object.values(os.networkInterfaces()))
    for (const addr of addrs || [])
      if (addr.family === 'IPv4' && !addr.internal) return addr.address;
  return os.hostname();
}

async function cdpConnected() {
  try {
    const res = await fetch(`${cdpUrl}/json/list`, { signal: AbortSignal.timeout(1500) });
    const targets = await res.json();
    return Array.isArray(targets) && targets.some(t => t.type === 'page' && String(t.url).includes('workbench'));
  } catch {
    return false;
  }
}

function tailscaleHostname() {
  return new Promise(resolve => {
    execFile('tailscale', ['status', '--json'], { timeout: 3000 }, (err, stdout) => {
      try {
        const status = JSON.parse(stdout);
        resolve(!err && status.BackendState === 'Running' ? status.Self.HostName : null);
      } catch {
        resolve(null);
      }
    });
  });
}

function send(res, status, type, body) {
  res.writeHead(status, { 'Content-Type': type });
  res.end(body);
}

http.createServer(async (req, res) => {
  const path = new URL(req.url, 'http://localhost').pathname;
  if (req.method !== 'GET') return send(res, 405, 'text/plain', 'method not allowed');
  if (path === '/health')
    return send(res, 200, 'application/json', JSON.stringify({ ok: true, cdpConnected: await cdpConnected() }));
  if (path === '/pair/info') {
    const { code, expiresAt } = currentPairing();
    const host = remoteHost();
    return send(res, 200, 'application/json', JSON.stringify({
      code,
      pairUrl: `http://${host}:${port}/pair`,
      expiresIn: Math.ceil((expiresAt - Date.now()) / 1000),
      host,
      tailscaleHostname: await tailscaleHostname(),
    }));
  }
  if (path === '/pair')
    return send(res, 200, 'text/html', `<!doctype html><title>Pair</title><h1>Pairing code: ${currentPairing().code}</h1>`);
  send(res, 404, 'text/plain', 'not found');
}).listen(port, listenHost, () => console.log(`bridge listening on ${listenHost}:${port}, CDP ${cdpUrl}`));
