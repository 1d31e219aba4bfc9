// Stand-in for the account service (akun.<zone>) and the store relay (kc-<code>.<zone>) that
// KC Kasir's second PC talks to. A main PC registers its store gateway here; a second PC
// resolves the store code to https://kc-<code>.<zone>, and every request to that host is
// relayed to the main PC's gateway. HTTPS on 127.0.0.1:443 with the certificate made by
// setup.sh; registrations are kept in <state>/stores.json.
import { createServer } from 'node:https';
import { request } from 'node:http';
import fs from 'node:fs';
import path from 'node:path';

const state = process.env.KC_ACCOUNT_STATE || '/var/lib/kc-account-service';
const zone = 'shop-portal.example';
const account = 'akun.' + zone;
const storesFile = path.join(state, 'stores.json');
const stores = fs.existsSync(storesFile) ? JSON.parse(fs.readFileSync(storesFile, 'utf8')) : {};
const hop = new Set(['connection', 'keep-alive', 'proxy-connection', 'transfer-encoding', 'upgrade', 'te', 'trailer']);

// The names must reach this machine for Mono's HttpClient and Chromium alike: /etc/hosts.
function addHost(name) {
  const hosts = fs.readFileSync('/etc/hosts', 'utf8');
  if (hosts.split('\n').some((line) => line.trim().split(/\s+/).slice(1).includes(name))) return;
  fs.appendFileSync('/etc/hosts', (hosts.endsWith('\n') || !hosts ? '' : '\n') + '127.0.0.1 ' + name + '\n');
}

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json', 'Cache-Control': 'no-store' });
  res.end(JSON.stringify(body));
}

function origin(code) { return 'https://' + code.toLowerCase() + '.' + zone; }

function readJson(req) {
  return new Promise((resolve) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => { try { resolve(JSON.parse(Buffer.concat(chunks).toString('utf8'))); } catch { resolve(null); } });
  });
}

async function accountService(req, res) {
  const url = new URL(req.url, 'https://' + account);
  if (req.method === 'POST' && url.pathname === '/api/cloud/stores/register') {
    const body = await readJson(req);
    let gateway = null;
    try { gateway = new URL(body.gateway); } catch {}
    if (!body || typeof body.code !== 'string' || !/^KC-[0-9A-F]{12}$/.test(body.code) ||
        typeof body.storeId !== 'string' || !body.storeId || body.storeId.length > 100)
      return send(res, 400, { error: 'code KC-<12 hex> and storeId are required' });
    if (!gateway || gateway.protocol !== 'http:' || !['127.0.0.1', 'localhost', '[::1]'].includes(gateway.hostname) ||
        !gateway.port || gateway.pathname !== '/' || gateway.search)
      return send(res, 400, { error: 'gateway must be http://127.0.0.1:<port>' });
    stores[body.code] = { storeId: body.storeId, gateway: gateway.origin };
    fs.writeFileSync(storesFile + '.tmp', JSON.stringify(stores, null, 2));
    fs.renameSync(storesFile + '.tmp', storesFile);
    addHost(body.code.toLowerCase() + '.' + zone);
    return send(res, 200, { code: body.code, storeId: body.storeId, origin: origin(body.code) });
  }
  if (req.method === 'GET' && url.pathname === '/api/cloud/stores/resolve') {
    const code = url.searchParams.get('code') || '';
    const store = stores[code];
    if (!store) return send(res, 404, { error: 'store not registered' });
    return send(res, 200, { code, storeId: store.storeId, origin: origin(code) });
  }
  send(res, 404, { error: 'not found' });
}

function relay(req, res, store, host) {
  const headers = {};
  for (const [name, value] of Object.entries(req.headers)) if (!hop.has(name)) headers[name] = value;
  headers['x-forwarded-proto'] = 'https';
  headers['x-forwarded-host'] = host;
  const target = new URL(store.gateway);
  const out = request({ hostname: target.hostname.replace(/^\[|\]$/g, ''), port: target.port,
    method: req.method, path: req.url, headers }, (answer) => {
    const back = {};
    for (const [name, value] of Object.entries(answer.headers)) if (!hop.has(name)) back[name] = value;
    res.writeHead(answer.statusCode, answer.statusMessage, back);
    answer.pipe(res);
  });
  out.on('error', () => {
    if (!res.headersSent) send(res, 502, { error: 'store gateway unreachable' });
    else res.destroy();
  });
  req.pipe(out);
}

const server = createServer({
  key: fs.readFileSync(path.join(state, 'server.key')),
  cert: fs.readFileSync(path.join(state, 'server.crt')),
}, (req, res) => {
  const host = (req.headers.host || '').replace(/:\d+$/, '').toLowerCase();
  if (host === account) return accountService(req, res).catch(() => send(res, 500, { error: 'failed' }));
  const match = /^(kc-[0-9a-f]{12})\.(.+)$/.exec(host);
  if (match && match[2] === zone) {
    const store = stores[match[1].toUpperCase()];
    if (store) return relay(req, res, store, host);
    return send(res, 404, { error: 'store not registered' });
  }
  send(res, 404, { error: 'unknown host' });
});

addHost(account);
for (const code of Object.keys(stores)) addHost(code.toLowerCase() + '.' + zone);
server.listen(443, '127.0.0.1', () => console.log('account service and store relay on https://127.0.0.1:443'));
