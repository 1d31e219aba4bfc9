// Stand-in (KC Kasir data service): shared sale model and media helpers of the store apps.
window.KCSellingModel = {
  rupiah: (n) => 'Rp' + Math.round(n).toString().replace(/\B(?=(\d{3})+(?!\d))/g, '.'),
  add(lines, product, qty = 1) {
    const line = lines.find((l) => l.productId === product.id);
    const next = (line ? line.qty : 0) + qty;
    if (next > product.stock) throw new Error('Stok ' + product.name + ' tinggal ' + product.stock + '.');
    if (line) line.qty = next; else lines.push({ productId: product.id, sku: product.sku, name: product.name, price: product.price, qty });
    return lines;
  },
  count: (lines) => lines.reduce((s, l) => s + l.qty, 0),
  total: (lines) => lines.reduce((s, l) => s + l.qty * l.price, 0),
  items: (lines) => lines.map((l) => ({ productId: l.productId, quantity: l.qty })),
};
window.KCMedia = {
  brand: 'assets/brand.svg',
  productImage(product, base = '') {
    if (product.photo) return base + 'api/products/' + product.id + '/photo';
    const initials = product.name.split(/\s+/).slice(0, 2).map((w) => w[0] || '').join('').toUpperCase();
    return 'data:image/svg+xml,' + encodeURIComponent('<svg xmlns="http://www.w3.org/2000/svg" width="48" height="48"><rect width="48" height="48" fill="#dfe9e5"/><text x="24" y="30" font-family="sans-serif" font-size="16" text-anchor="middle" fill="#1f6f5c">' + initials.replace(/[<&]/g, '') + '</text></svg>');
  },
};
window.api = async (path, options = {}) => {
  const r = await fetch(path, { ...options, headers: { 'X-KC-Request': '1', 'Content-Type': 'application/json', ...(options.headers || {}) } });
  const text = await r.text();
  let data;
  try { data = text ? JSON.parse(text) : {}; } catch { data = { error: text }; }
  if (!r.ok) throw new Error(data.error || 'HTTP ' + r.status);
  return data;
};
window.h = (tag, attrs, ...kids) => {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(attrs || {})) {
    if (v == null || v === false) continue;
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v); else e.setAttribute(k, v === true ? '' : v);
  }
  for (const k of kids.flat()) if (k != null && k !== false) e.append(k);
  return e;
};
// The sign-in card of the Selling and second-PC apps; a signed-in user goes on to start().
window.KCLogin = (mark, title, storeName, start) => {
  const form = h('form', { class: 'card login-card' }, mark,
    h('h1', {}, title), h('p', {}, storeName),
    h('label', { class: 'field' }, h('span', {}, 'Nama pengguna'), h('input', { name: 'username', autocomplete: 'username', required: true })),
    h('label', { class: 'field' }, h('span', {}, 'Kata sandi'), h('input', { name: 'password', type: 'password', autocomplete: 'current-password', required: true })),
    h('button', { type: 'submit', class: 'primary' }, 'Masuk'), h('p', { class: 'error' }));
  form.onsubmit = async (e) => {
    e.preventDefault();
    try {
      await api('api/login', { method: 'POST', body: JSON.stringify({ username: form.username.value, password: form.password.value }) });
      await start();
    } catch (x) { form.querySelector('.error').textContent = x.message; }
  };
  document.querySelector('#app').replaceChildren(h('div', { class: 'center' }, form));
};
