// Stand-in (KC Kasir data service): the second-PC app on /desktop-client/ of the store gateway —
// sign-in and the store's shared inventory, on the main PC's data.
'use strict';
const M = window.KCSellingModel, $ = (s, r = document) => r.querySelector(s), root = $('#app');
let query = '';
const mark = h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' });

async function start() {
  const [s] = await Promise.all([api('api/session'), mark.decode().catch(() => {})]);
  if (!s.authenticated) return login(s);
  const products = await api('api/products');
  const table = h('tbody');
  const fill = () => {
    const q = query.toLowerCase();
    table.replaceChildren(...products.filter((p) => (p.sku + ' ' + p.name + ' ' + p.barcode).toLowerCase().includes(q)).map((p) => h('tr', {},
      h('td', {}, h('img', { class: 'thumb', src: KCMedia.productImage(p), alt: '' })), h('td', { class: 'mono' }, p.sku), h('td', {}, p.name),
      h('td', { class: p.stock <= p.minStock ? 'low' : null }, p.stock), h('td', {}, M.rupiah(p.price)))));
  };
  const search = h('input', { type: 'search', placeholder: 'Cari SKU atau nama', value: query, oninput: () => { query = search.value; fill(); } });
  root.replaceChildren(h('div', { class: 'app' },
    h('header', { class: 'topbar' }, h('img', { class: 'brand-mark', src: KCMedia.brand, alt: '' }), h('strong', {}, s.storeName + ' · PC kedua'),
      h('span', { class: 'who' }, s.user.username),
      h('button', { type: 'button', onclick: async () => { await api('api/logout', { method: 'POST' }); start(); } }, 'Keluar')),
    h('main', { class: 'view' }, h('section', { class: 'card' }, h('h2', {}, 'Stok toko (' + products.length + ' produk)'), search,
      h('div', { class: 'scroll' }, h('table', { class: 'inventory' }, h('thead', {}, h('tr', {}, ['', 'SKU', 'Nama', 'Stok', 'Harga'].map((t) => h('th', {}, t)))), table))))));
  fill();
}
function login(s) { KCLogin(mark, 'KC Kasir · PC kedua', s.storeName, start); }
start().catch((e) => root.replaceChildren(h('p', { class: 'error' }, 'PC utama belum dapat dihubungi: ' + e.message)));
