// Stand-in (KC Kasir data service): the Selling app on /selling/ — staff with the 'customSales'
// permission sign in, pick products and record sales; a receipt is queued for the main PC.
'use strict';
const M = window.KCSellingModel, $ = (s, r = document) => r.querySelector(s), root = $('#app');
const sell = { user: null, products: [], cart: [], result: null };

async function start() {
  const s = await api('api/session');
  if (!s.authenticated) return login(s);
  sell.user = s.user;
  sell.products = await api('api/products');
  render();
}
function login(s) { KCLogin(h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' }), 'KC Selling', s.storeName, start); }
function render() {
  root.replaceChildren(h('div', { class: 'app' },
    h('header', { class: 'topbar' }, h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' }), h('strong', {}, 'KC Selling'),
      h('span', { class: 'who' }, sell.user.username),
      h('button', { type: 'button', onclick: async () => { await api('api/logout', { method: 'POST' }); sell.cart = []; start(); } }, 'Keluar')),
    h('div', { class: 'selling-app' },
      h('section', { class: 'selling-grid' }, sell.products.map((p) => h('button', { type: 'button', class: 'product-card card', 'data-product': p.id, disabled: p.stock <= 0, onclick: () => add(p) },
        h('img', { src: KCMedia.productImage(p), alt: '' }), h('strong', {}, p.name), h('span', { class: 'mono' }, p.sku), h('span', {}, M.rupiah(p.price) + ' · stok ' + p.stock)))),
      h('aside', { class: 'selling-cart card' }, h('h2', {}, 'Pesanan · ', h('span', { class: 'selling-count' }, M.count(sell.cart) + ' pcs')),
        h('ul', { class: 'cart-lines' }, sell.cart.map((l) => h('li', {}, h('span', { class: 'line-name' }, l.name), h('span', {}, l.qty + ' × ' + M.rupiah(l.price)),
          h('button', { type: 'button', class: 'link', onclick: () => { sell.cart = sell.cart.filter((x) => x !== l); render(); } }, 'Hapus')))),
        h('div', { class: 'cart-total' }, 'Total ' + M.rupiah(M.total(sell.cart))),
        h('button', { type: 'button', class: 'primary selling-submit', disabled: !sell.cart.length, onclick: submit }, 'Simpan penjualan'),
        h('p', { class: 'error' }), sell.result ? h('p', { class: 'selling-result' }, sell.result) : null))));
}
function add(p) {
  try { M.add(sell.cart, p); render(); } catch (e) { render(); $('.selling-cart .error').textContent = e.message; }
}
async function submit() {
  try {
    const r = await api('api/sales', { method: 'POST', body: JSON.stringify({ items: M.items(sell.cart) }) });
    sell.cart = [];
    sell.result = 'Penjualan tersimpan · ' + r.sale.invoiceNo + ' · ' + M.rupiah(r.sale.total) + '. ' +
      (r.printQueued ? 'Struk dikirim ke printer kasir.' : 'Printer struk belum diatur di PC utama.');
    sell.products = await api('api/products');
    render();
  } catch (e) { $('.selling-cart .error').textContent = e.message; }
}
start().catch((e) => root.replaceChildren(h('p', { class: 'error' }, 'KC Selling belum dapat dimuat: ' + e.message)));
