// Stand-in for the KC Kasir data service (desktop/host.mjs, started by RalnoTec.exe as
// `runtime/node.exe desktop/host.mjs`): a small working replacement written from the desktop's
// callers. Store app ("/"), Selling ("/selling/"), the store gateway with the second-PC app
// ("/desktop-client/"), invoice and label pages and the background print queue, on data kept
// as JSON in RALNOTEC_DATA_DIR. Node's own modules only.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));
const dataDir = process.env.RALNOTEC_DATA_DIR;
const bindHost = process.env.RALNOTEC_HOST || '127.0.0.1';
const printToken = process.env.RALNOTEC_SELLING_PRINT_TOKEN || '';
const recoveryToken = process.env.RALNOTEC_DESKTOP_RECOVERY_TOKEN || '';
const isolated = process.env.RALNOTEC_DESKTOP_ISOLATED === '1';
const log = (text) => console.log(new Date().toISOString() + ' ' + text);

// ---------- data ----------
let dataFile, db;
function load() {
  if (!dataDir || !path.isAbsolute(dataDir)) throw new Error('RALNOTEC_DATA_DIR harus berupa folder absolut.');
  fs.mkdirSync(path.join(dataDir, 'photos'), { recursive: true });
  dataFile = path.join(dataDir, 'kc-kasir-data.json');
  db = fs.existsSync(dataFile) ? JSON.parse(fs.readFileSync(dataFile, 'utf8')) : {
    storeId: crypto.randomUUID(), storeCode: 'KC-' + crypto.randomBytes(6).toString('hex').toUpperCase(),
    seq: { user: 0, product: 0, sale: 0, job: 0 }, day: { date: '', n: 0 },
    users: [], products: [], sales: [], jobs: [],
    settings: { storeName: 'Toko KC', invoicePrinterName: '', receiptFormat: '58mm', receiptWidthMm: 80, receiptHeightMm: 150,
      receiptAutoHeight: true, receiptMarginMm: 0, directPrintReceipt: false, autoPrintReceipt: false },
    gateway: { enabled: false, workspaceEnabled: false, port: 0 },
  };
}
function save() {
  const temporary = dataFile + '.' + process.pid + '.tmp';
  fs.writeFileSync(temporary, JSON.stringify(db));
  fs.renameSync(temporary, dataFile);
}
const wib = (time = Date.now()) => new Date(time + 7 * 3600e3).toISOString();
const rupiah = (n) => 'Rp' + Math.round(n).toString().replace(/\B(?=(\d{3})+(?!\d))/g, '.');
const esc = (s) => String(s ?? '').replace(/[&<>"']/g, (c) => '&#' + c.charCodeAt(0) + ';');
const hash = (password, salt) => crypto.scryptSync(String(password), salt, 32).toString('hex');
function checkPassword(user, password) {
  const actual = Buffer.from(hash(password, user.salt), 'hex');
  return actual.length === 32 && crypto.timingSafeEqual(actual, Buffer.from(user.hash, 'hex'));
}
function setPassword(user, password) { user.salt = crypto.randomBytes(16).toString('hex'); user.hash = hash(password, user.salt); }
const publicUser = (u) => ({ id: u.id, username: u.username, role: u.role, permissions: u.permissions, apps: u.apps });
const publicProduct = (p) => ({ id: p.id, sku: p.sku, barcode: p.barcode, name: p.name, price: p.price, costPrice: p.costPrice,
  stock: p.stock, minStock: p.minStock, photo: !!p.photo });

class Fail extends Error { constructor(status, message) { super(message); this.status = status; } }
const need = (ok, status, message) => { if (!ok) throw new Fail(status, message); };

// ---------- sessions (one cookie per app so the main app, Selling and the second PC never mix) ----------
const sessions = new Map();
const cookieOf = { main: ['kc_session', '/'], selling: ['kc_selling', '/selling/'], client: ['kc_client', '/desktop-client/'] };
function readCookie(req, name) {
  for (const part of (req.headers.cookie || '').split(';')) {
    const [k, ...v] = part.trim().split('=');
    if (k === name) return v.join('=');
  }
  return '';
}
function currentUser(req, scope) {
  const s = sessions.get(readCookie(req, cookieOf[scope][0]));
  return s && s.scope === scope ? db.users.find((u) => u.id === s.userId) || null : null;
}
function signIn(res, scope, user) {
  const token = crypto.randomBytes(32).toString('hex');
  sessions.set(token, { userId: user.id, scope });
  res.setHeader('Set-Cookie', `${cookieOf[scope][0]}=${token}; Path=${cookieOf[scope][1]}; HttpOnly; SameSite=Lax`);
}
const can = (u, permission) => u.role === 'owner' || u.permissions.includes(permission);
const allowed = { main: () => true, selling: (u) => can(u, 'customSales'), client: (u) => u.role === 'owner' || u.apps.includes('desktop') };

// ---------- HTTP helpers ----------
function send(res, status, body, type = 'application/json; charset=utf-8', headers = {}) {
  const data = typeof body === 'string' || Buffer.isBuffer(body) ? body : JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store', ...headers });
  res.end(data);
}
const reply = (res, out) => { if (!res.headersSent) send(res, 200, out); };
function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = []; let size = 0;
    req.on('data', (c) => { size += c.length; if (size > 8 << 20) { reject(new Fail(413, 'Data terlalu besar.')); req.destroy(); } else chunks.push(c); });
    req.on('end', () => {
      if (!size) return resolve({});
      try { resolve(JSON.parse(Buffer.concat(chunks).toString('utf8'))); } catch { reject(new Fail(400, 'JSON tidak valid.')); }
    });
    req.on('error', reject);
  });
}
const assets = { 'app.js': 'text/javascript', 'app.css': 'text/css', 'model.js': 'text/javascript', 'selling.js': 'text/javascript',
  'client.js': 'text/javascript', 'brand.svg': 'image/svg+xml' };
function shell(title, script) {
  return `<!doctype html><html lang="id"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>${esc(title)}</title><link rel="icon" href="assets/brand.svg"><link rel="stylesheet" href="assets/app.css"></head><body><div id="app">Memuat…</div>
<script src="assets/model.js"></script><script src="assets/${script}"></script></body></html>`;
}

// ---------- products, sales ----------
function text(value, label, max, required = true) {
  const v = String(value ?? '').trim();
  need(!required || v, 400, label + ' wajib diisi.');
  need(v.length <= max && !/[\r\n"]/.test(v), 400, label + ' tidak valid.');
  return v;
}
function amount(value, label) {
  const n = Number(value ?? 0);
  need(Number.isFinite(n) && n >= 0 && n <= 1e12, 400, label + ' tidak valid.');
  return Math.round(n);
}
function addProduct(b) {
  const sku = text(b.sku, 'SKU', 60), barcode = text(b.barcode, 'Barcode', 60, false);
  need(!db.products.some((p) => p.sku === sku || (barcode && (p.barcode === barcode || p.sku === barcode))), 409, 'SKU atau barcode sudah dipakai.');
  const p = { id: ++db.seq.product, sku, barcode, name: text(b.name, 'Nama', 120), price: amount(b.price, 'Harga'),
    costPrice: amount(b.costPrice, 'Harga modal'), stock: amount(b.initialStock, 'Stok awal'), minStock: amount(b.minStock, 'Stok minimum'), photo: '' };
  if (b.photo) {
    const m = /^data:(image\/(?:jpeg|png|webp));base64,([A-Za-z0-9+/=]+)$/.exec(String(b.photo));
    need(m && m[2].length < 6e6, 400, 'Foto produk harus JPG, PNG atau WebP maksimal 4 MB.');
    p.photo = p.id + '.' + m[1].slice(6);
    fs.writeFileSync(path.join(dataDir, 'photos', p.photo), Buffer.from(m[2], 'base64'));
  }
  db.products.push(p); save();
  log('Produk ' + p.sku + ' ditambahkan');
  return publicProduct(p);
}
function lookup(code) { return db.products.find((p) => p.barcode === code) || db.products.find((p) => p.sku === code); }
function recordSale(user, b, channel) {
  need(Array.isArray(b.items) && b.items.length > 0 && b.items.length <= 200, 400, 'Keranjang kosong.');
  const lines = b.items.map((i) => {
    const p = db.products.find((x) => x.id === Number(i.productId)), qty = Number(i.quantity);
    need(p, 404, 'Produk tidak ditemukan.');
    need(Number.isInteger(qty) && qty > 0 && qty <= 10000, 400, 'Jumlah tidak valid.');
    return { p, qty };
  });
  for (const { p } of lines) {
    const total = lines.filter((l) => l.p === p).reduce((s, l) => s + l.qty, 0);
    need(total <= p.stock, 409, 'Stok ' + p.name + ' tidak cukup (sisa ' + p.stock + ').');
  }
  const total = lines.reduce((s, l) => s + l.p.price * l.qty, 0);
  const paid = b.paid == null ? total : amount(b.paid, 'Pembayaran');
  need(paid >= total, 400, 'Pembayaran kurang dari total.');
  const date = wib().slice(0, 10).replace(/-/g, '');
  if (db.day.date !== date) db.day = { date, n: 0 };
  const sale = { id: ++db.seq.sale, invoiceNo: `CASH-BUY-${date}-${String(++db.day.n).padStart(4, '0')}`, at: Date.now(),
    username: user.username, channel, total, paid, change: paid - total,
    items: lines.map(({ p, qty }) => ({ productId: p.id, sku: p.sku, name: p.name, price: p.price, qty })) };
  for (const { p, qty } of lines) p.stock -= qty;
  db.sales.push(sale);
  let job = null;
  if (channel === 'selling' && db.settings.invoicePrinterName) {
    job = { id: ++db.seq.job, saleId: sale.id, invoiceNo: sale.invoiceNo, printerName: db.settings.invoicePrinterName, state: 'queued' };
    db.jobs.push(job);
  }
  save();
  log(`Penjualan ${sale.invoiceNo} (${channel}) ${rupiah(total)}` + (job ? `; struk antre #${job.id}` : ''));
  return { sale, printQueued: !!job };
}

// ---------- invoice page ----------
function paper(s) {
  const f = s.receiptFormat;
  return { format: f, width: f === 'a4' ? 210 : f === '80mm' ? 80 : f === 'custom' ? s.receiptWidthMm : 58,
    height: f === 'a4' ? 297 : s.receiptHeightMm, auto: f === 'a4' ? false : f === 'custom' ? s.receiptAutoHeight : true };
}
function invoiceHtml(sale, s, interactive) {
  const p = paper(s);
  const meta = { 'kc-invoice-document': 'true', 'kc-invoice-format': p.format, 'kc-invoice-width-mm': p.width, 'kc-invoice-height-mm': p.height,
    'kc-invoice-auto-height': String(p.auto), 'kc-invoice-margin-mm': s.receiptMarginMm, 'kc-invoice-printer': s.invoicePrinterName,
    'kc-invoice-direct-print': String(!!s.directPrintReceipt) };
  const rows = sale.items.map((i) => `<tr class="item-name"><td colspan="2">${esc(i.name)}</td></tr>
<tr class="item-value"><td>${i.qty} × ${rupiah(i.price)}</td><td>${rupiah(i.qty * i.price)}</td></tr>`).join('');
  const when = wib(sale.at).slice(0, 16).replace('T', ' ');
  return `<!doctype html><html lang="id"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Faktur ${esc(sale.invoiceNo)}</title>
${Object.entries(meta).map(([k, v]) => `<meta name="${k}" content="${esc(v)}">`).join('\n')}
<style>
*{box-sizing:border-box}body{margin:0;background:#e9edf1;font:13px/1.4 system-ui,sans-serif;color:#111}
.toolbar{position:sticky;top:0;display:flex;gap:8px;justify-content:center;padding:8px;background:#1f3b57}
.toolbar button{font:inherit;padding:6px 16px;border:0;border-radius:6px;background:#fff;cursor:pointer}
.paper.invoice{width:${p.width}mm;max-width:calc(100% - 16px);margin:12px auto;padding:${p.format === 'a4' ? '12mm' : '3mm'};background:#fff}
h1{font-size:15px;margin:0;text-align:center}.sub{text-align:center;margin:0 0 6px}
.metadata{display:flex;flex-direction:column;align-items:center;border-bottom:1px dashed #777;padding-bottom:4px;font-size:11px}
.items{width:100%;border-collapse:collapse;margin:4px 0}.items td{padding:1px 0;vertical-align:top}
.item-value td:last-child,.sum-row>:last-child{text-align:right;white-space:nowrap}
.sums{border-top:1px dashed #777;padding-top:4px}.sum-row{display:flex;justify-content:space-between;gap:8px}
.thanks{text-align:center;margin:8px 0 0}
@media print{.toolbar{display:none}body{background:#fff}.paper.invoice{margin:0;max-width:none}}
</style></head><body data-auto-print="${interactive && s.autoPrintReceipt ? 'true' : 'false'}">
${interactive ? '<div class="toolbar"><button type="button" data-print>Cetak</button><button type="button" data-return-to-cashier>Tutup</button></div>' : ''}
<main class="paper invoice"><h1>${esc(s.storeName)}</h1><p class="sub">Faktur penjualan</p>
<div class="metadata"><strong>${esc(sale.invoiceNo)}</strong><span>${when} WIB · ${esc(sale.username)}</span></div>
<table class="items"><tbody>${rows}</tbody></table>
<div class="sums"><div class="sum-row"><span>Total</span><strong>${rupiah(sale.total)}</strong></div>
<div class="sum-row"><span>Tunai</span><span>${rupiah(sale.paid)}</span></div><div class="sum-row"><span>Kembali</span><span>${rupiah(sale.change)}</span></div></div>
<p class="thanks">Terima kasih</p></main>
${interactive ? `<script>
document.querySelector('[data-print]').onclick=()=>window.print();
document.querySelector('[data-return-to-cashier]').onclick=()=>{if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage('kc-close-invoice');else window.close();};
if(document.body.dataset.autoPrint==='true')addEventListener('load',()=>window.print());
</script>` : ''}</body></html>`;
}
const sampleSale = () => ({ invoiceNo: 'CASH-BUY-CONTOH-0001', at: Date.now(), username: 'kasir', total: 47000, paid: 50000, change: 3000,
  items: [{ name: 'Contoh produk', price: 12000, qty: 2 }, { name: 'Contoh barang kedua', price: 23000, qty: 1 }] });

// Minimal PDF (one page, Helvetica) of an invoice, for sharing.
function invoicePdf(sale, s) {
  const lines = [s.storeName, 'Faktur penjualan', sale.invoiceNo, wib(sale.at).slice(0, 16).replace('T', ' ') + ' WIB', ''];
  for (const i of sale.items) lines.push(i.name, `  ${i.qty} x ${rupiah(i.price)} = ${rupiah(i.qty * i.price)}`);
  lines.push('', 'Total   ' + rupiah(sale.total), 'Tunai   ' + rupiah(sale.paid), 'Kembali ' + rupiah(sale.change), '', 'Terima kasih');
  const height = 60 + lines.length * 14;
  const pdfText = (t) => String(t).replace(/[^\x20-\x7e]/g, '?').replace(/[\\()]/g, '\\$&');
  const content = `BT /F1 10 Tf 14 TL 20 ${height - 30} Td\n` + lines.map((l) => `(${pdfText(l)}) '`).join('\n') + '\nET';
  const objects = ['<< /Type /Catalog /Pages 2 0 R >>', '<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
    `<< /Type /Page /Parent 2 0 R /MediaBox [0 0 260 ${height}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>`,
    '<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>',
    `<< /Length ${content.length} >>\nstream\n${content}\nendstream`];
  let out = '%PDF-1.4\n'; const offsets = [];
  objects.forEach((o, i) => { offsets.push(out.length); out += `${i + 1} 0 obj\n${o}\nendobj\n`; });
  const xref = out.length;
  out += `xref\n0 ${objects.length + 1}\n0000000000 65535 f \n` + offsets.map((o) => String(o).padStart(10, '0') + ' 00000 n \n').join('');
  out += `trailer\n<< /Size ${objects.length + 1} /Root 1 0 R >>\nstartxref\n${xref}\n%%EOF\n`;
  return Buffer.from(out, 'latin1');
}

// ---------- QR code (byte mode, level M, versions 1-4, mask 0) ----------
function qrSvg(value) {
  const bytes = [...Buffer.from(value, 'utf8')];
  const specs = [[1, 16, 10, 1], [2, 28, 16, 1], [3, 44, 26, 1], [4, 64, 18, 2]]; // version, data codewords, ec per block, blocks
  const spec = specs.find((s) => bytes.length + 2 <= s[1]);
  if (!spec) throw new Fail(400, 'Kode QR terlalu panjang.');
  const [version, dataLen, ecLen, blocks] = spec, size = 17 + version * 4;
  const bits = [];
  const put = (v, n) => { for (let i = n - 1; i >= 0; i--) bits.push((v >>> i) & 1); };
  put(4, 4); put(bytes.length, 8); bytes.forEach((b) => put(b, 8));
  put(0, Math.min(4, dataLen * 8 - bits.length));
  while (bits.length % 8) bits.push(0);
  const data = [];
  for (let i = 0; i < bits.length; i += 8) data.push(parseInt(bits.slice(i, i + 8).join(''), 2));
  for (let pad = 0xec; data.length < dataLen; pad ^= 0xec ^ 0x11) data.push(pad);
  const mul = (x, y) => { let z = 0; for (let i = 7; i >= 0; i--) { z = (z << 1) ^ ((z >>> 7) * 0x11d); z ^= ((y >>> i) & 1) * x; } return z; };
  const divisor = Array(ecLen - 1).fill(0).concat(1);
  for (let i = 0, root = 1; i < ecLen; i++, root = mul(root, 2))
    for (let j = 0; j < ecLen; j++) { divisor[j] = mul(divisor[j], root); if (j + 1 < ecLen) divisor[j] ^= divisor[j + 1]; }
  const per = dataLen / blocks, parts = [], ecs = [];
  for (let b = 0; b < blocks; b++) {
    const part = data.slice(b * per, (b + 1) * per), rem = Array(ecLen).fill(0);
    for (const v of part) { const f = v ^ rem.shift(); rem.push(0); divisor.forEach((c, i) => { rem[i] ^= mul(c, f); }); }
    parts.push(part); ecs.push(rem);
  }
  const words = [];
  for (let i = 0; i < per; i++) parts.forEach((p) => words.push(p[i]));
  for (let i = 0; i < ecLen; i++) ecs.forEach((e) => words.push(e[i]));
  const grid = Array.from({ length: size }, () => Array(size).fill(false));
  const fixed = Array.from({ length: size }, () => Array(size).fill(false));
  const set = (x, y, dark) => { grid[y][x] = dark; fixed[y][x] = true; };
  for (let i = 0; i < size; i++) { set(6, i, i % 2 === 0); set(i, 6, i % 2 === 0); }
  for (const [cx, cy] of [[3, 3], [size - 4, 3], [3, size - 4]])
    for (let dy = -4; dy <= 4; dy++) for (let dx = -4; dx <= 4; dx++) {
      const x = cx + dx, y = cy + dy, d = Math.max(Math.abs(dx), Math.abs(dy));
      if (x >= 0 && x < size && y >= 0 && y < size) set(x, y, d !== 2 && d !== 4);
    }
  if (version > 1) for (let dy = -2; dy <= 2; dy++) for (let dx = -2; dx <= 2; dx++) set(size - 7 + dx, size - 7 + dy, Math.max(Math.abs(dx), Math.abs(dy)) !== 1);
  const level = 0; // level M (00) with mask 0
  let format = level; for (let i = 0; i < 10; i++) format = (format << 1) ^ ((format >>> 9) * 0x537);
  format = ((level << 10) | format) ^ 0x5412;
  const bit = (i) => ((format >>> i) & 1) === 1;
  for (let i = 0; i <= 5; i++) set(8, i, bit(i));
  set(8, 7, bit(6)); set(8, 8, bit(7)); set(7, 8, bit(8));
  for (let i = 9; i < 15; i++) set(14 - i, 8, bit(i));
  for (let i = 0; i < 8; i++) set(size - 1 - i, 8, bit(i));
  for (let i = 8; i < 15; i++) set(8, size - 15 + i, bit(i));
  set(8, size - 8, true);
  let k = 0;
  for (let right = size - 1; right >= 1; right -= 2) {
    if (right === 6) right = 5;
    for (let vert = 0; vert < size; vert++) for (let j = 0; j < 2; j++) {
      const x = right - j, y = ((right + 1) & 2) === 0 ? size - 1 - vert : vert;
      if (fixed[y][x]) continue;
      const dark = k < words.length * 8 && ((words[k >>> 3] >>> (7 - (k & 7))) & 1) === 1;
      k++;
      grid[y][x] = dark !== ((x + y) % 2 === 0);
    }
  }
  let d = '';
  grid.forEach((row, y) => row.forEach((dark, x) => { if (dark) d += `M${x + 2} ${y + 2}h1v1h-1z`; }));
  return `<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 ${size + 4} ${size + 4}" shape-rendering="crispEdges"><path d="${d}"/></svg>`;
}

// ---------- label page ----------
const labelJobs = new Map();
function labelHtml(job) {
  const perPage = 3, labels = [];
  for (const { product, qty } of job.items) for (let i = 0; i < qty; i++) labels.push(product);
  const pages = [];
  for (let i = 0; i < labels.length; i += perPage) pages.push(labels.slice(i, i + perPage));
  const today = wib().slice(0, 10);
  const label = (p) => `<div class="label"><div data-label-field="qr" class="qr">${qrSvg(p.sku)}</div><div class="label-body">
<div data-label-field="name" class="label-name">${esc(p.name)}</div><div data-label-field="sku" class="label-sku">${esc(p.sku)}</div>
<div data-label-field="text" class="label-text">${rupiah(p.price)} · ${today.slice(8, 10)}/${today.slice(5, 7)}</div></div></div>`;
  return `<!doctype html><html lang="id"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>Label QR · ${labels.length} label</title>
<meta name="kc-label-document" content="true"><meta name="kc-label-width-mm" content="110"><meta name="kc-label-height-mm" content="18">
<meta name="kc-label-page-count" content="${pages.length}">
<style>
*{box-sizing:border-box}@page{size:110mm 18mm;margin:0}
body{margin:0;background:#e9edf1;font:12px/1.3 system-ui,sans-serif}
.toolbar{position:sticky;top:0;z-index:1;display:flex;flex-wrap:wrap;gap:6px;align-items:center;padding:8px;background:#1f3b57;color:#fff}
.toolbar select,.toolbar button{font:inherit;padding:5px 10px;border:0;border-radius:6px;max-width:100%}
.toolbar [data-submit-text]{flex:1 1 160px}.label-print-status{display:block}
.sheet{padding:8px;overflow-x:auto}
.paper.labels{width:110mm;height:18mm;margin:0 auto 6px;background:#fff;display:flex;overflow:hidden}
.label{width:36.66mm;height:18mm;display:flex;align-items:center;gap:1mm;padding:1mm 1.5mm}
.qr{flex:0 0 14mm;width:14mm;height:14mm}.qr svg{display:block;width:100%;height:100%}
.label-body{flex:1;min-width:0;display:flex;flex-direction:column;gap:.3mm}
.label-name{font:700 6.5pt/1.15 system-ui,sans-serif;max-height:2.3em;overflow:hidden}
.label-sku{font:6pt/1.1 monospace;overflow-wrap:anywhere}.label-text{font:700 6.5pt/1.1 system-ui,sans-serif}
@media print{.toolbar{display:none}body{background:#fff}.sheet{padding:0}.paper.labels{margin:0;break-after:page}}
</style></head><body>
<div class="toolbar"><select data-label-printer disabled aria-label="Printer label"><option value="">Memuat printer…</option></select>
<button type="button" data-label-advanced disabled>Pengaturan lanjutan</button><button type="button" data-print>Cetak</button>
<button type="button" data-close>Tutup</button><span data-submit-text>${labels.length} label · ${pages.length} halaman 110 × 18 mm</span></div>
<div class="sheet">${pages.map((pg) => `<section class="paper labels">${pg.map(label).join('')}</section>`).join('\n')}</div>
<meta name="kc-label-print-date" content="${today}">
<script>
document.querySelector('[data-print]').onclick=()=>window.print();
document.querySelector('[data-close]').onclick=()=>window.close();
document.querySelector('[data-label-advanced]').onclick=()=>window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage('kc-label-advanced');
</script></body></html>`;
}

// ---------- store gateway ----------
let gateway = null;
function openGateway() {
  const g = db.gateway;
  return new Promise((resolve, reject) => {
    const close = gateway ? new Promise((r) => gateway.close(() => r())) : Promise.resolve();
    gateway = null;
    close.then(() => {
      if (!g.enabled) return resolve();
      const server = http.createServer((req, res) => handle(req, res, true));
      server.once('error', (e) => reject(new Fail(409, 'Port ' + g.port + ' tidak dapat dipakai: ' + e.code)));
      server.listen(g.port, '127.0.0.1', () => {
        gateway = server; log('Gateway toko aktif di http://127.0.0.1:' + g.port + '/desktop-client/');
        register(); resolve();
      });
    });
  });
}
async function register() {
  const file = path.join(process.cwd(), 'commercial-config.json');
  if (isolated || !fs.existsSync(file)) return log('Pendaftaran toko dilewati (' + (isolated ? 'simulasi' : 'tanpa commercial-config.json') + ').');
  try {
    const { cloudUrl } = JSON.parse(fs.readFileSync(file, 'utf8'));
    const r = await fetch(new URL('/api/cloud/stores/register', cloudUrl), { method: 'POST', headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ code: db.storeCode, storeId: db.storeId, gateway: 'http://127.0.0.1:' + db.gateway.port }) });
    log(r.ok ? 'Toko ' + db.storeCode + ' terdaftar di layanan akun.' : 'Pendaftaran toko gagal: HTTP ' + r.status);
  } catch (e) { log('Pendaftaran toko gagal: ' + (e.cause?.message || e.message)); }
}

// ---------- routes ----------
const jobOf = (id) => { const j = db.jobs.find((x) => x.id === Number(id)); need(j, 404, 'Pekerjaan cetak tidak ditemukan.'); return j; };
function claimed(job, claimId) { return job.state === 'claimed' && job.claimId === claimId && typeof claimId === 'string'; }

async function sessionApi(scope, req, res, route, b) {
  const user = currentUser(req, scope);
  if (route === 'GET session') {
    const needsSetup = !db.users.some((u) => u.role === 'owner');
    const recovery = scope === 'main' && !user && !needsSetup && !!recoveryToken && req.headers['x-kc-desktop-recovery'] === recoveryToken;
    return { authenticated: !!user, user: user && publicUser(user), needsSetup, isolated, storeName: db.settings.storeName, desktopRecovery: recovery };
  }
  if (route === 'POST login') {
    const u = db.users.find((x) => x.username === String(b.username || '').trim());
    need(u && checkPassword(u, b.password || ''), 401, 'Nama pengguna atau kata sandi salah.');
    need(allowed[scope](u), 403, 'Akun ini tidak punya akses ke aplikasi ini.');
    signIn(res, scope, u);
    return { user: publicUser(u) };
  }
  if (route === 'POST logout') { sessions.delete(readCookie(req, cookieOf[scope][0])); return { ok: true }; }
  need(user, 401, 'Silakan masuk terlebih dahulu.');
  if (route === 'GET products') return db.products.map(publicProduct);
  const photo = /^GET products\/(\d+)\/photo$/.exec(route);
  if (photo) {
    const p = db.products.find((x) => x.id === Number(photo[1]));
    need(p && p.photo, 404, 'Foto tidak ada.');
    return send(res, 200, fs.readFileSync(path.join(dataDir, 'photos', p.photo)), 'image/' + p.photo.split('.')[1]);
  }
  if (scope === 'selling' && route === 'POST sales') return recordSale(user, b, 'selling');
  if (scope !== 'main') throw new Fail(404, 'Tidak ditemukan.');
  return mainApi(user, req, res, route, b);
}

async function mainApi(user, req, res, route, b) {
  const owner = () => need(user.role === 'owner', 403, 'Hanya pemilik toko yang dapat melakukan ini.');
  let m;
  if (route === 'GET settings') return db.settings;
  if (route === 'PATCH settings') {
    owner();
    const s = { ...db.settings };
    if ('invoicePrinterName' in b) s.invoicePrinterName = text(b.invoicePrinterName, 'Printer', 300, false);
    if ('storeName' in b) s.storeName = text(b.storeName, 'Nama toko', 60);
    if ('receiptFormat' in b) { need(['58mm', '80mm', 'a4', 'custom'].includes(b.receiptFormat), 400, 'Ukuran kertas tidak valid.'); s.receiptFormat = b.receiptFormat; }
    if ('receiptWidthMm' in b) s.receiptWidthMm = Number(b.receiptWidthMm);
    if ('receiptHeightMm' in b) s.receiptHeightMm = Number(b.receiptHeightMm);
    if ('receiptMarginMm' in b) s.receiptMarginMm = Number(b.receiptMarginMm);
    for (const k of ['receiptAutoHeight', 'directPrintReceipt', 'autoPrintReceipt']) if (k in b) s[k] = b[k] === true;
    need(s.receiptWidthMm >= 30 && s.receiptWidthMm <= 300 && s.receiptHeightMm >= 30 && s.receiptHeightMm <= 3000, 400, 'Ukuran kertas khusus tidak valid.');
    need(s.receiptMarginMm >= 0 && s.receiptMarginMm <= 10, 400, 'Margin faktur 0–10 mm.');
    db.settings = s; save();
    return s;
  }
  if (route === 'GET settings/preview') return { html: invoiceHtml(sampleSale(), db.settings, false) };
  if (route === 'POST products') { owner(); return addProduct(b); }
  if (route === 'GET lookup') {
    const p = lookup(String(new URL(req.url, 'http://x').searchParams.get('code') || '').trim());
    need(p, 404, 'Produk tidak ditemukan.');
    return publicProduct(p);
  }
  if (route === 'GET export/products') {
    const cell = (v) => /[",\n]/.test(String(v)) ? '"' + String(v).replace(/"/g, '""') + '"' : String(v);
    const rows = [['sku', 'barcode', 'nama', 'harga', 'harga_modal', 'stok', 'stok_minimum'],
      ...db.products.map((p) => [p.sku, p.barcode, p.name, p.price, p.costPrice, p.stock, p.minStock])];
    return send(res, 200, '\ufeff' + rows.map((r) => r.map(cell).join(',')).join('\r\n') + '\r\n', 'text/csv; charset=utf-8',
      { 'Content-Disposition': 'attachment; filename="produk.csv"' });
  }
  if (route === 'GET users') { owner(); return db.users.map(publicUser); }
  if (route === 'POST users') {
    owner();
    const username = text(b.username, 'Nama pengguna', 40);
    need(/^[a-z0-9._-]+$/i.test(username), 400, 'Nama pengguna hanya huruf, angka, titik, minus dan garis bawah.');
    need(!db.users.some((u) => u.username === username), 409, 'Nama pengguna sudah dipakai.');
    need(String(b.password || '').length >= 6, 400, 'Kata sandi minimal 6 karakter.');
    const list = (v, ok) => (Array.isArray(v) ? v : []).filter((x) => ok.includes(x));
    const u = { id: ++db.seq.user, username, role: 'staff', permissions: list(b.permissions, ['cashier', 'customSales']), apps: list(b.apps, ['desktop']) };
    setPassword(u, b.password); db.users.push(u); save();
    return publicUser(u);
  }
  if (route === 'POST users/security') {
    need(b.action === 'password', 400, 'Tindakan tidak dikenal.');
    need(checkPassword(user, b.currentPassword || ''), 403, 'Kata sandi Anda salah.');
    const target = db.users.find((u) => u.id === Number(b.userId));
    need(target, 404, 'Pengguna tidak ditemukan.');
    need(user.role === 'owner' || target.id === user.id, 403, 'Hanya pemilik toko yang dapat melakukan ini.');
    const password = crypto.randomBytes(9).toString('base64url');
    setPassword(target, password); save();
    for (const [k, s] of sessions) if (s.userId === target.id && k !== readCookie(req, 'kc_session')) sessions.delete(k);
    return { password };
  }
  if (route === 'POST sales') { need(can(user, 'cashier'), 403, 'Akun ini tidak punya akses kasir.'); return recordSale(user, b, 'cashier'); }
  if ((m = /^GET invoices\/(\d+)\/(print|pdf)$/.exec(route))) {
    const sale = db.sales.find((x) => x.id === Number(m[1]));
    need(sale, 404, 'Faktur tidak ditemukan.');
    if (m[2] === 'pdf') return send(res, 200, invoicePdf(sale, db.settings), 'application/pdf');
    return send(res, 200, invoiceHtml(sale, db.settings, true), 'text/html; charset=utf-8');
  }
  if (route === 'POST labels/preview') {
    need(Array.isArray(b.items) && b.items.length, 400, 'Pilih produk untuk label.');
    const items = b.items.map((i) => {
      const product = db.products.find((p) => p.id === Number(i.productId)), qty = Number(i.quantity);
      need(product, 404, 'Produk tidak ditemukan.');
      need(Number.isInteger(qty) && qty > 0, 400, 'Jumlah label tidak valid.');
      return { product: { ...product }, qty };
    });
    const count = items.reduce((s, i) => s + i.qty, 0);
    need(count <= 900, 400, 'Maksimal 900 label sekali cetak.');
    items.forEach((i) => qrSvg(i.product.sku));
    const token = crypto.randomBytes(24).toString('hex');
    labelJobs.set(token, { items, at: Date.now() });
    return { url: '/prints/' + token, labels: count, pages: Math.ceil(count / 3) };
  }
  if (route === 'GET selling-admin' || route === 'PATCH selling-admin') {
    owner();
    if (route === 'PATCH selling-admin') {
      const port = Number(b.port ?? db.gateway.port);
      need(!b.enabled || (Number.isInteger(port) && port >= 1024 && port <= 65535), 400, 'Port gateway 1024–65535.');
      db.gateway = { enabled: b.enabled === true, workspaceEnabled: b.workspaceEnabled === true, port };
      save();
      await openGateway();
    }
    return { ...db.gateway, running: !!gateway, storeCode: db.storeCode };
  }
  throw new Fail(404, 'Tidak ditemukan.');
}

function workerApi(req, route, b) {
  need(printToken && req.headers['x-kc-print-worker'] === printToken, 403, 'Token pencetak tidak valid.');
  let m;
  if (route === 'POST claim') {
    need(typeof b.claimId === 'string' && b.claimId.length <= 100, 400, 'claimId wajib.');
    const now = Date.now();
    const job = db.jobs.find((j) => j.state === 'queued' || (j.state === 'claimed' && j.leaseUntil < now));
    if (!job) return { job: null };
    const installed = Array.isArray(b.installedPrinters) ? b.installedPrinters : [];
    Object.assign(job, { state: 'claimed', claimId: b.claimId, leaseUntil: now + 60000 }); save();
    const printerName = installed.includes(job.printerName) || !b.fallbackPrinterName ? job.printerName : String(b.fallbackPrinterName);
    log(`Struk #${job.id} ${job.invoiceNo} diambil untuk ${printerName}`);
    return { job: { id: job.id, invoiceNo: job.invoiceNo }, printerName, renewable: true };
  }
  if ((m = /^POST (\d+)\/lease$/.exec(route))) {
    const job = jobOf(m[1]);
    need(claimed(job, b.claimId), 409, 'Klaim cetak sudah berakhir.');
    job.leaseUntil = Date.now() + 60000; save();
    return { leaseUntil: job.leaseUntil };
  }
  if ((m = /^GET (\d+)\/html$/.exec(route))) {
    const job = jobOf(m[1]);
    need(claimed(job, req.headers['x-kc-print-claim']), 409, 'Klaim cetak sudah berakhir.');
    const sale = db.sales.find((s) => s.id === job.saleId);
    return { html: invoiceHtml(sale, db.settings, false) };
  }
  if ((m = /^POST (\d+)\/ack$/.exec(route))) {
    const job = jobOf(m[1]);
    need(claimed(job, b.claimId), 409, 'Klaim cetak bukan milik pencetak ini.');
    need(['submitted', 'failed', 'unknown'].includes(b.state), 400, 'Status cetak tidak valid.');
    Object.assign(job, { state: b.state, error: b.state === 'submitted' ? '' : String(b.error || ''), claimId: '', doneAt: Date.now() }); save();
    log(`Struk #${job.id} ${job.invoiceNo}: ${b.state}${job.error ? ' — ' + job.error : ''}`);
    return { ok: true };
  }
  throw new Fail(404, 'Tidak ditemukan.');
}

async function handle(req, res, onGateway) {
  try {
    const url = new URL(req.url, 'http://127.0.0.1');
    const p = url.pathname, method = req.method;
    let m;
    if (method !== 'GET' && method !== 'HEAD') need(req.headers['x-kc-request'] === '1', 403, 'Permintaan tanpa X-KC-Request ditolak.');
    const b = method === 'GET' || method === 'HEAD' ? {} : await readBody(req);
    if ((m = /^\/(?:selling\/|desktop-client\/)?assets\/([a-z]+\.[a-z]+)$/.exec(p)) && assets[m[1]])
      return send(res, 200, fs.readFileSync(path.join(here, 'public', m[1])), assets[m[1]] + (assets[m[1]].startsWith('text') ? '; charset=utf-8' : ''));
    const selling = !onGateway || db.gateway.workspaceEnabled;
    if (selling && p === '/selling') return send(res, 302, '', 'text/plain', { Location: '/selling/' });
    if (selling && p === '/selling/') return send(res, 200, shell('KC Selling', 'selling.js'), 'text/html; charset=utf-8');
    if (selling && (m = /^\/selling\/api\/(.+)$/.exec(p))) return reply(res, await sessionApi('selling', req, res, method + ' ' + m[1], b));
    if (onGateway) {
      if (p === '/' || p === '/desktop-client') return send(res, 302, '', 'text/plain', { Location: '/desktop-client/' });
      if (p === '/desktop-client/') return send(res, 200, shell('KC Kasir · PC kedua', 'client.js'), 'text/html; charset=utf-8');
      if ((m = /^\/desktop-client\/api\/(.+)$/.exec(p))) return reply(res, await sessionApi('client', req, res, method + ' ' + m[1], b));
      throw new Fail(404, 'Tidak ditemukan.');
    }
    if (p === '/') return send(res, 200, shell('KC Kasir', 'app.js'), 'text/html; charset=utf-8');
    if ((m = /^\/api\/selling-worker\/(.+)$/.exec(p))) {
      const out = workerApi(req, method + ' ' + m[1], b);
      return out.html ? send(res, 200, out.html, 'text/html; charset=utf-8') : send(res, 200, out);
    }
    if (p === '/api/setup' && method === 'POST') {
      need(!db.users.some((u) => u.role === 'owner'), 409, 'Pemilik toko sudah dibuat.');
      const username = text(b.username, 'Nama pengguna', 40);
      need(String(b.password || '').length >= 6, 400, 'Kata sandi minimal 6 karakter.');
      const u = { id: ++db.seq.user, username, role: 'owner', permissions: ['cashier', 'customSales'], apps: ['desktop'] };
      setPassword(u, b.password); db.users.push(u); save();
      signIn(res, 'main', u);
      log('Pemilik toko dibuat: ' + username);
      return send(res, 200, { user: publicUser(u) });
    }
    if ((m = /^\/api\/recovery\/(preview|confirm)$/.exec(p)) && method === 'POST') {
      need(recoveryToken && req.headers['x-kc-desktop-recovery'] === recoveryToken, 403, 'Pemulihan hanya dari aplikasi desktop.');
      const owner = db.users.find((u) => u.role === 'owner');
      need(owner, 404, 'Belum ada pemilik toko.');
      if (m[1] === 'preview') return send(res, 200, { username: owner.username });
      need(String(b.password || '').length >= 6, 400, 'Kata sandi minimal 6 karakter.');
      setPassword(owner, b.password); save();
      for (const [k, s] of sessions) if (s.userId === owner.id) sessions.delete(k);
      signIn(res, 'main', owner);
      log('Kata sandi pemilik dipulihkan dari desktop.');
      return send(res, 200, { user: publicUser(owner) });
    }
    if ((m = /^\/api\/(.+)$/.exec(p))) return reply(res, await sessionApi('main', req, res, method + ' ' + m[1], b));
    if ((m = /^\/prints\/([a-f0-9]{48})$/.exec(p))) {
      need(currentUser(req, 'main'), 401, 'Silakan masuk terlebih dahulu.');
      const job = labelJobs.get(m[1]);
      need(job, 404, 'Label sudah kedaluwarsa. Buka kembali dari Label QR.');
      return send(res, 200, labelHtml(job), 'text/html; charset=utf-8');
    }
    throw new Fail(404, 'Tidak ditemukan.');
  } catch (e) {
    if (!(e instanceof Fail)) log('Kesalahan: ' + (e.stack || e));
    if (!res.headersSent) send(res, e.status || 500, { error: e instanceof Fail ? e.message : 'Kesalahan layanan data.' });
  }
}

// ---------- start ----------
let main;
try {
  load(); save();
  main = http.createServer((req, res) => handle(req, res, false));
  await new Promise((resolve, reject) => { main.once('error', reject); main.listen(0, bindHost, resolve); });
} catch (e) {
  console.log(JSON.stringify({ error: 'Layanan data belum dapat dimulai: ' + e.message }));
  process.exit(1);
}
console.log(JSON.stringify({ ready: true, url: `http://127.0.0.1:${main.address().port}/` }));
if (isolated) log('Mode simulasi (data terpisah).');
if (db.gateway.enabled) openGateway().catch((e) => log(e.message));
const stop = () => {
  try { save(); } catch {}
  log('Layanan data berhenti.');
  process.exit(0);
};
process.stdin.on('end', stop);
process.stdin.on('close', stop);
process.stdin.resume();
