// Stand-in (KC Kasir data service): the store app on "/" — setup, sign-in, cashier, products,
// labels, settings with the invoice preview, users and the store gateway.
'use strict';
const M = window.KCSellingModel, $ = (s, r = document) => r.querySelector(s);
const state = window.state = { session: null, products: [], cart: [], view: 'cashier', query: '', lastSale: null, photos: [] };
const root = $('#app');
const webview = window.chrome && window.chrome.webview;
const shares = new Map();
let paste = null;

window.kcDesktopCanClose = () => state.cart.length
  ? { canClose: false, message: 'Keranjang masih berisi ' + M.count(state.cart) + ' pcs yang belum disimpan.' }
  : { canClose: true };

function field(label, input) { return h('label', { class: 'field' }, h('span', {}, label), input); }
function error(form, e) { const p = $('.error', form); if (p) p.textContent = e ? e.message || String(e) : ''; }

async function start() {
  state.session = await api('/api/session');
  const s = state.session;
  if (s.needsSetup) return authForm('setup');
  if (!s.authenticated) return authForm('login');
  state.products = await api('/api/products');
  renderApp();
}

function authForm(kind) {
  const form = h('form', { class: 'card login-card' },
    h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' }),
    h('h1', {}, kind === 'setup' ? 'Buat akun pemilik toko' : 'Masuk ke KC Kasir'),
    state.session.isolated ? h('p', { class: 'sim' }, 'SIMULASI') : null,
    field('Nama pengguna', h('input', { name: 'username', autocomplete: 'username', required: true })),
    field('Kata sandi', h('input', { name: 'password', type: 'password', autocomplete: kind === 'setup' ? 'new-password' : 'current-password', required: true })),
    h('button', { type: 'submit', class: 'primary' }, kind === 'setup' ? 'Buat akun' : 'Masuk'),
    state.session.desktopRecovery ? h('button', { type: 'button', class: 'link', onclick: recover }, 'Lupa kata sandi pemilik?') : null,
    h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    try {
      await api(kind === 'setup' ? '/api/setup' : '/api/login', { method: 'POST', body: JSON.stringify({ username: form.username.value, password: form.password.value }) });
      await start();
    } catch (x) { error(form, x); }
  };
  root.replaceChildren(h('div', { class: 'center' }, form));
}

async function recover() {
  const form = $('.login-card');
  try {
    const owner = await api('/api/recovery/preview', { method: 'POST' });
    const password = prompt('Kata sandi baru untuk pemilik "' + owner.username + '" (minimal 6 karakter):');
    if (!password) return;
    await api('/api/recovery/confirm', { method: 'POST', body: JSON.stringify({ password }) });
    await start();
  } catch (x) { error(form, x); }
}

function renderApp() {
  const s = state.session, owner = s.user.role === 'owner';
  const views = [['cashier', 'Kasir'], ['products', 'Produk'], ...(owner ? [['settings', 'Pengaturan']] : [])];
  root.replaceChildren(h('div', { class: 'app' },
    h('header', { class: 'topbar' },
      h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' }), h('strong', {}, s.storeName),
      s.isolated ? h('span', { class: 'sim' }, 'SIMULASI') : null,
      h('nav', {}, views.map(([id, label]) => h('button', { type: 'button', 'data-view': id, class: state.view === id ? 'active' : null, onclick: () => show(id) }, label))),
      h('span', { class: 'who' }, s.user.username),
      h('button', { type: 'button', onclick: async () => { if (state.cart.length && !confirm(kcDesktopCanClose().message + ' Tetap keluar?')) return; await api('/api/logout', { method: 'POST' }); state.cart = []; start(); } }, 'Keluar')),
    h('main', { class: 'view' })));
  show(state.view);
}

function show(view) {
  state.view = view;
  document.querySelectorAll('nav [data-view]').forEach((b) => b.classList.toggle('active', b.dataset.view === view));
  const main = $('main.view');
  main.className = 'view view-' + view;
  main.replaceChildren(...({ cashier, products, settings }[view])());
  if (view === 'cashier') { renderGrid(); renderCart(); $('#scan-code').focus(); }
}

// ---------- cashier ----------
function cashier() {
  const scan = h('input', { id: 'scan-code', placeholder: 'Scan barcode / ketik SKU lalu Enter', autocomplete: 'off' });
  scan.addEventListener('keydown', (e) => {
    if (e.key !== 'Enter') return;
    e.preventDefault();
    const code = scan.value.trim();
    scan.value = '';
    if (code) addByCode(code);
  });
  const search = h('input', { id: 'product-search', type: 'search', placeholder: 'Cari produk', value: state.query });
  search.addEventListener('input', () => { state.query = search.value; renderGrid(); });
  return [
    h('section', { class: 'catalog card' }, search, h('div', { class: 'product-grid' })),
    h('aside', { class: 'cart card' }, field('Scan barcode', scan),
      h('h2', {}, 'Keranjang ', h('span', { class: 'cart-count' }, '0 pcs')), h('ul', { class: 'cart-lines' }),
      h('div', { class: 'cart-total' }), h('button', { type: 'button', class: 'checkout-btn primary', onclick: checkout }, 'Bayar'),
      h('p', { class: 'error cart-error' }), h('div', { class: 'last-sale' })),
    h('dialog', { class: 'checkout-dialog' })];
}
function renderGrid() {
  const grid = $('.product-grid');
  if (!grid) return;
  const q = state.query.trim().toLowerCase();
  const list = state.products.filter((p) => !q || (p.name + ' ' + p.sku + ' ' + p.barcode).toLowerCase().includes(q));
  grid.replaceChildren(...list.map((p) => h('button', { type: 'button', class: 'product-card', 'data-product': p.id, disabled: p.stock <= 0, onclick: () => add(p) },
    h('img', { src: KCMedia.productImage(p), alt: '' }), h('strong', {}, p.name), h('span', { class: 'mono' }, p.sku),
    h('span', {}, M.rupiah(p.price) + ' · stok ' + p.stock))),
  list.length ? '' : h('p', { class: 'empty' }, state.products.length ? 'Tidak ada produk yang cocok.' : 'Belum ada produk. Tambahkan di menu Produk.'));
}
function add(product) {
  try { M.add(state.cart, product); error($('.cart')); } catch (e) { error($('.cart'), e); }
  renderCart();
}
async function addByCode(code) {
  let p = state.products.find((x) => x.barcode === code) || state.products.find((x) => x.sku === code);
  if (!p) {
    try { p = await api('/api/lookup?code=' + encodeURIComponent(code)); state.products.push(p); } catch (e) { return error($('.cart'), new Error('Kode ' + code + ' tidak ditemukan.')); }
  }
  add(p);
}
function renderCart() {
  const lines = $('.cart-lines');
  if (!lines) return;
  lines.replaceChildren(...state.cart.map((l) => h('li', {}, h('span', { class: 'line-name' }, l.name), h('span', {}, l.qty + ' × ' + M.rupiah(l.price)),
    h('button', { type: 'button', class: 'link', 'aria-label': 'Hapus ' + l.name, onclick: () => { state.cart = state.cart.filter((x) => x !== l); renderCart(); } }, 'Hapus'))));
  $('.cart-count').textContent = M.count(state.cart) + ' pcs';
  $('.cart-total').textContent = 'Total ' + M.rupiah(M.total(state.cart));
  $('.checkout-btn').disabled = !state.cart.length;
  renderLastSale();
}
function checkout() {
  const dialog = $('.checkout-dialog'), total = M.total(state.cart);
  const paid = h('input', { name: 'paid', type: 'number', min: total, step: 1, value: total, required: true });
  const form = h('form', { method: 'dialog' }, h('h2', {}, 'Pembayaran'), h('p', {}, M.count(state.cart) + ' pcs · Total ' + M.rupiah(total)),
    field('Uang diterima', paid),
    h('div', { class: 'row' }, h('button', { type: 'button', onclick: () => dialog.close() }, 'Batal'), h('button', { type: 'submit', class: 'primary' }, 'Simpan penjualan')),
    h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    try {
      const { sale } = await api('/api/sales', { method: 'POST', body: JSON.stringify({ items: M.items(state.cart), paid: Number(paid.value) }) });
      state.cart = []; state.lastSale = sale;
      dialog.close();
      state.products = await api('/api/products');
      renderGrid(); renderCart();
    } catch (x) { error(form, x); }
  };
  dialog.replaceChildren(form);
  dialog.showModal();
}
function renderLastSale() {
  const box = $('.last-sale'), sale = state.lastSale;
  if (!box || !sale || box.dataset.sale === String(sale.id)) return;
  box.dataset.sale = sale.id;
  box.replaceChildren(h('strong', {}, 'Penjualan tersimpan'),
    h('div', { class: 'invoice-meta' }, 'No. ', h('span', { class: 'mono' }, sale.invoiceNo), ' · ' + M.rupiah(sale.total) + ' · kembali ' + M.rupiah(sale.change)),
    h('div', { class: 'row' }, h('a', { href: '/api/invoices/' + sale.id + '/print', target: '_blank', class: 'button' }, 'Buka faktur'),
      h('button', { type: 'button', class: 'invoice-share-action', onclick: () => shareInvoice(sale, box) }, 'Bagikan faktur')),
    h('p', { class: 'invoice-share-note' }));
}
async function shareInvoice(sale, box) {
  const note = $('.invoice-share-note', box);
  if (!window.kcDesktopInvoiceShare || !webview) { note.textContent = 'Bagikan faktur tersedia di aplikasi desktop KC Kasir.'; return; }
  note.textContent = 'Menyiapkan faktur…';
  try {
    const r = await fetch('/api/invoices/' + sale.id + '/pdf');
    if (!r.ok) throw new Error('Faktur belum dapat dibuat.');
    const bytes = new Uint8Array(await r.arrayBuffer());
    let binary = '';
    for (let i = 0; i < bytes.length; i += 8192) binary += String.fromCharCode(...bytes.subarray(i, i + 8192));
    const requestId = 'WA-' + crypto.randomUUID();
    shares.set(requestId, note);
    webview.postMessage({ type: 'kc-share-invoice', requestId, name: 'Faktur-' + sale.invoiceNo + '.pdf', data: btoa(binary) });
  } catch (e) { note.textContent = e.message; }
}

// ---------- desktop messages: share results and clipboard attachments ----------
if (webview) webview.addEventListener('message', (e) => {
  const m = e.data || {};
  if (m.type === 'kc-invoice-share-result' && shares.has(m.requestId)) {
    shares.get(m.requestId).textContent = m.shared ? 'Pilih aplikasi untuk mengirim faktur.' : 'Faktur belum dapat dibagikan. Coba lagi.';
    shares.delete(m.requestId);
  } else if (m.type === 'kc-attachment-paste-chunk' && paste && m.id === paste.id) {
    const file = paste.files[m.index] || (paste.files[m.index] = { name: m.name, mime: m.mime, parts: [] });
    file.parts.push(Uint8Array.from(atob(m.data), (c) => c.charCodeAt(0)));
    webview.postMessage({ type: 'kc-attachment-next', requestId: m.id, sequence: m.sequence });
  } else if (m.type === 'kc-attachment-paste-result' && paste && m.requestId === paste.id) {
    const done = paste; paste = null;
    if (m.error) return attachmentError(m.error);
    addPhotos(done.files.filter(Boolean).map((f) => new File(f.parts, f.name, { type: f.mime })));
  }
});
function requestPaste(command) {
  const free = 1 - state.photos.length;
  if (free < 1) return attachmentError('Foto produk sudah dipilih. Hapus dulu untuk menggantinya.');
  paste = { id: [...crypto.getRandomValues(new Uint8Array(12))].map((b) => b.toString(16).padStart(2, '0')).join(''), files: [] };
  attachmentError('');
  webview.postMessage({ type: 'kc-attachment-paste', requestId: paste.id, command, format: 'photo', count: String(free) });
}
function attachmentError(message) { const p = $('.attachment-error'); if (p) p.textContent = message; }
function addPhotos(files) {
  const ok = [...files].filter((f) => /^image\/(jpeg|png|webp)$/.test(f.type) && f.size <= 4 << 20);
  if (ok.length !== files.length) attachmentError('Pilih foto JPG, PNG, atau WebP maksimal 4 MB.');
  state.photos = state.photos.concat(ok).slice(0, 1);
  renderPhotos();
}
function renderPhotos() {
  const list = $('.attachment-list');
  if (!list) return;
  list.replaceChildren(...state.photos.map((f) => h('li', {}, h('img', { src: URL.createObjectURL(f), alt: '' }), h('span', {}, f.name + ' · ' + Math.ceil(f.size / 1024) + ' KB'),
    h('button', { type: 'button', class: 'link', onclick: () => { state.photos = state.photos.filter((x) => x !== f); renderPhotos(); } }, 'Hapus'))));
}
function attachmentField() {
  const input = h('input', { type: 'file', accept: 'image/jpeg,image/png,image/webp', hidden: true, onchange: () => { addPhotos(input.files); input.value = ''; } });
  const box = h('div', { class: 'attachment-field', tabindex: 0 },
    h('span', {}, 'Foto produk (tempel Ctrl+V atau pilih berkas)'),
    h('div', { class: 'row' }, window.kcDesktopAttachmentPaste ? h('button', { type: 'button', onclick: () => requestPaste('menu') }, 'Tempel') : null,
      h('button', { type: 'button', onclick: () => input.click() }, 'Pilih berkas'), input),
    h('ul', { class: 'attachment-list' }), h('p', { class: 'error attachment-error' }));
  box.addEventListener('keydown', (e) => {
    if (window.kcDesktopAttachmentPaste && webview && e.ctrlKey && !e.repeat && e.key.toLowerCase() === 'v') { e.preventDefault(); requestPaste('shortcut'); }
  });
  box.addEventListener('paste', (e) => { if (!window.kcDesktopAttachmentPaste) { e.preventDefault(); addPhotos(e.clipboardData.files); } });
  setTimeout(renderPhotos);
  return box;
}

// ---------- products and labels ----------
function products() {
  const input = (name, attrs = {}) => h('input', { name, ...attrs });
  const form = h('form', { class: 'card product-form' }, h('h2', {}, 'Tambah produk'),
    h('div', { class: 'grid2' },
      field('SKU', input('sku', { required: true })), field('Barcode', input('barcode')),
      field('Nama produk', input('name', { required: true })), field('Harga jual', input('price', { type: 'number', min: 0, required: true })),
      field('Harga modal', input('costPrice', { type: 'number', min: 0 })), field('Stok awal', input('initialStock', { type: 'number', min: 0, value: 0 })),
      field('Stok minimum', input('minStock', { type: 'number', min: 0, value: 0 }))),
    attachmentField(),
    h('button', { type: 'submit', class: 'primary' }, 'Simpan produk'), h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    try {
      const body = Object.fromEntries(new FormData(form));
      delete body[''];
      if (state.photos[0]) body.photo = await new Promise((resolve) => { const r = new FileReader(); r.onload = () => resolve(r.result); r.readAsDataURL(state.photos[0]); });
      await api('/api/products', { method: 'POST', body: JSON.stringify(body) });
      state.photos = [];
      state.products = await api('/api/products');
      show('products');
    } catch (x) { error(form, x); }
  };
  const rows = state.products.map((p) => {
    const qty = h('input', { type: 'number', min: 1, value: 3, class: 'qty', 'aria-label': 'Jumlah label ' + p.name });
    return h('tr', {}, h('td', {}, h('img', { src: KCMedia.productImage(p), alt: '', class: 'thumb' })), h('td', { class: 'mono' }, p.sku), h('td', {}, p.name),
      h('td', {}, M.rupiah(p.price)), h('td', { class: p.stock <= p.minStock ? 'low' : null }, p.stock),
      h('td', {}, h('div', { class: 'row' }, qty, h('button', { type: 'button', onclick: () => openLabels(p, Number(qty.value)) }, 'Label QR'))));
  });
  return [form, h('section', { class: 'card product-list' }, h('div', { class: 'row' }, h('h2', {}, 'Produk (' + state.products.length + ')'),
    h('a', { href: '/api/export/products', download: 'produk.csv', class: 'button' }, 'Ekspor CSV')),
  h('div', { class: 'scroll' }, h('table', {}, h('thead', {}, h('tr', {}, ['', 'SKU', 'Nama', 'Harga', 'Stok', 'Label'].map((t) => h('th', {}, t)))), h('tbody', {}, rows))))];
}
function openLabels(product, quantity) {
  const popup = window.open('about:blank', 'kc-label-' + product.id);
  api('/api/labels/preview', { method: 'POST', body: JSON.stringify({ items: [{ productId: product.id, quantity }], urlOnly: true }) })
    .then((job) => popup.location.replace(location.origin + job.url))
    .catch((e) => { if (popup) popup.close(); alert(e.message); });
}

// ---------- settings ----------
function settings() {
  const box = h('div', { class: 'settings-grid' });
  Promise.all([api('/api/settings'), api('/api/settings/preview'), api('/api/selling-admin'), api('/api/users')]).then(([s, preview, gate, users]) => {
    box.replaceChildren(receiptSettings(s), previewPanel(preview.html), gatewaySettings(gate), userSettings(users));
  }).catch((e) => box.replaceChildren(h('p', { class: 'error' }, e.message)));
  return [box];
}
function receiptSettings(s) {
  const check = (name, label) => h('label', { class: 'check' }, h('input', { type: 'checkbox', name, checked: s[name] }), label);
  const form = h('form', { class: 'card receipt-settings' }, h('h2', {}, 'Struk & printer'),
    field('Nama toko', h('input', { name: 'storeName', value: s.storeName, required: true })),
    field('Printer struk', h('input', { name: 'invoicePrinterName', value: s.invoicePrinterName, placeholder: 'Nama printer Windows' })),
    field('Ukuran kertas', h('select', { name: 'receiptFormat' }, ['58mm', '80mm', 'a4', 'custom'].map((f) => h('option', { value: f, selected: s.receiptFormat === f }, f === 'custom' ? 'Ukuran khusus' : f.toUpperCase())))),
    h('div', { class: 'grid2' }, field('Lebar khusus (mm)', h('input', { name: 'receiptWidthMm', type: 'number', min: 30, max: 300, value: s.receiptWidthMm })),
      field('Tinggi khusus (mm)', h('input', { name: 'receiptHeightMm', type: 'number', min: 30, max: 3000, value: s.receiptHeightMm })),
      field('Margin (mm)', h('input', { name: 'receiptMarginMm', type: 'number', min: 0, max: 10, step: 0.5, value: s.receiptMarginMm }))),
    check('receiptAutoHeight', 'Tinggi otomatis (ukuran khusus)'), check('directPrintReceipt', 'Cetak langsung ke printer struk'),
    check('autoPrintReceipt', 'Cetak otomatis saat faktur dibuka'),
    h('button', { type: 'submit', class: 'primary' }, 'Simpan pengaturan'), h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    const f = form.elements;
    try {
      await api('/api/settings', { method: 'PATCH', body: JSON.stringify({ storeName: f.storeName.value, invoicePrinterName: f.invoicePrinterName.value,
        receiptFormat: f.receiptFormat.value, receiptWidthMm: Number(f.receiptWidthMm.value), receiptHeightMm: Number(f.receiptHeightMm.value),
        receiptMarginMm: Number(f.receiptMarginMm.value), receiptAutoHeight: f.receiptAutoHeight.checked, directPrintReceipt: f.directPrintReceipt.checked,
        autoPrintReceipt: f.autoPrintReceipt.checked }) });
      state.session = await api('/api/session');
      renderApp();
    } catch (x) { error(form, x); }
  };
  return form;
}
function previewPanel(html) {
  const frame = h('iframe', { name: 'kc-invoice-preview', sandbox: '', title: 'Pratinjau faktur' });
  frame.srcdoc = html;
  return h('section', { class: 'card invoice-settings-preview-panel' }, h('h2', {}, 'Pratinjau faktur'), frame);
}
function gatewaySettings(g) {
  const form = h('form', { class: 'card store-gateway' }, h('h2', {}, 'PC kedua & Selling'),
    h('p', {}, 'Kode toko untuk PC kedua: ', h('strong', { class: 'mono store-code' }, g.storeCode)),
    h('label', { class: 'check' }, h('input', { type: 'checkbox', name: 'enabled', checked: g.enabled }), 'Aktifkan gateway toko'),
    h('label', { class: 'check' }, h('input', { type: 'checkbox', name: 'workspaceEnabled', checked: g.workspaceEnabled }), 'Buka aplikasi Selling lewat gateway'),
    field('Port gateway', h('input', { name: 'port', type: 'number', min: 1024, max: 65535, value: g.port || 8765 })),
    h('p', { class: 'gateway-status' }, g.running ? 'Gateway aktif di port ' + g.port + '.' : 'Gateway tidak aktif.'),
    h('button', { type: 'submit', class: 'primary' }, 'Simpan'), h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    const f = form.elements;
    try {
      const r = await api('/api/selling-admin', { method: 'PATCH', body: JSON.stringify({ enabled: f.enabled.checked, workspaceEnabled: f.workspaceEnabled.checked, port: Number(f.port.value) }) });
      $('.gateway-status', form).textContent = r.running ? 'Gateway aktif di port ' + r.port + '.' : 'Gateway tidak aktif.';
      error(form);
    } catch (x) { error(form, x); }
  };
  return form;
}
function userSettings(users) {
  const add = h('form', { class: 'user-form' }, h('h3', {}, 'Tambah pengguna'),
    h('div', { class: 'grid2' }, field('Nama pengguna', h('input', { name: 'username', required: true })), field('Kata sandi', h('input', { name: 'password', type: 'password', required: true }))),
    h('label', { class: 'check' }, h('input', { type: 'checkbox', name: 'cashier', checked: true }), 'Kasir'),
    h('label', { class: 'check' }, h('input', { type: 'checkbox', name: 'customSales' }), 'Selling'),
    h('label', { class: 'check' }, h('input', { type: 'checkbox', name: 'desktop' }), 'PC kedua'),
    h('button', { type: 'submit', class: 'primary' }, 'Tambah'), h('p', { class: 'error' }));
  add.onsubmit = async (e) => {
    e.preventDefault();
    const f = add.elements;
    try {
      await api('/api/users', { method: 'POST', body: JSON.stringify({ username: f.username.value, password: f.password.value,
        permissions: ['cashier', 'customSales'].filter((p) => f[p].checked), apps: f.desktop.checked ? ['desktop'] : [] }) });
      show('settings');
    } catch (x) { error(add, x); }
  };
  const out = h('p', { class: 'password-result' });
  const reset = async (u) => {
    const currentPassword = prompt('Kata sandi Anda untuk mengatur ulang kata sandi ' + u.username + ':');
    if (!currentPassword) return;
    try {
      const r = await api('/api/users/security', { method: 'POST', body: JSON.stringify({ currentPassword, action: 'password', userId: u.id }) });
      out.replaceChildren('Kata sandi baru ' + u.username + ': ', h('strong', { class: 'mono' }, r.password));
    } catch (x) { out.textContent = x.message; }
  };
  return h('section', { class: 'card users' }, h('h2', {}, 'Pengguna'),
    h('ul', { class: 'user-list' }, users.map((u) => h('li', {}, h('strong', {}, u.username), h('span', {}, u.role === 'owner' ? 'pemilik' : [...u.permissions, ...u.apps].join(', ') || '—'),
      h('button', { type: 'button', class: 'link', onclick: () => reset(u) }, 'Atur ulang sandi')))), out, add);
}

start().catch((e) => root.replaceChildren(h('p', { class: 'error' }, 'KC Kasir belum dapat dimuat: ' + e.message)));
