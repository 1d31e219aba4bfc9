(args) => {
  // Fits the label content of every .paper.labels page into the printer's printable area
  // (millimetres from the page's top-left corner). The paper size and the page count never
  // change: the content is moved, and scaled down only when it is larger than the area. Every
  // call first undoes the previous fit, so the same page and area always give the same answer.
  const select = document.querySelector('[data-label-printer]');
  if (location.href !== args.address || window.__kcLabelFitRequest !== args.request || (select ? select.value : '') !== args.printer) return { stale: true };
  const selector = '.qr,.label-name,.label-sku,.label-text';
  const pages = [...document.querySelectorAll('.paper.labels')];
  const elements = pages.flatMap(page => [...page.querySelectorAll(selector)]);
  for (const element of elements) {
    if (element.dataset.kcFitTransform === undefined) continue;
    element.style.transform = element.dataset.kcFitTransform;
    element.style.transformOrigin = element.dataset.kcFitOrigin;
    delete element.dataset.kcFitTransform;
    delete element.dataset.kcFitOrigin;
  }
  if (args.simple) return { ok: true, changed: false, restored: true };
  const mm = px => px * 25.4 / 96;
  const round = value => Math.round(value * 1000) / 1000;
  const boxes = pages.flatMap(page => {
    const r = page.getBoundingClientRect();
    return [...page.querySelectorAll(selector)].filter(e => e.getClientRects().length).map(e => {
      const b = e.getBoundingClientRect();
      return { element: e, page: r, l: mm(b.left - r.left), t: mm(b.top - r.top), r: mm(b.right - r.left), b: mm(b.bottom - r.top) };
    });
  });
  if (!boxes.length) return { ok: false, message: 'Isi label belum terbaca. Tutup pratinjau lalu buka kembali.' };
  const left = Math.min(...boxes.map(b => b.l)), top = Math.min(...boxes.map(b => b.t));
  const right = Math.max(...boxes.map(b => b.r)), bottom = Math.max(...boxes.map(b => b.b));
  // A small inset keeps rounding of the rendered position inside the area.
  const inset = 0.05;
  const areaLeft = args.left + inset, areaTop = args.top + inset;
  const areaRight = args.left + args.width - inset, areaBottom = args.top + args.height - inset;
  const scale = Math.min(1, (areaRight - areaLeft) / (right - left), (areaBottom - areaTop) / (bottom - top));
  // Below half size the label text is no longer readable, so the fit is refused.
  if (!(scale >= 0.5)) return { ok: false, message: 'Isi label tidak muat di area cetak printer (' + round(args.width) + ' × ' + round(args.height) + ' mm). Kecilkan isi label melalui Edit template. Label belum dicetak.' };
  const newLeft = Math.min(Math.max(left, areaLeft), areaRight - (right - left) * scale);
  const newTop = Math.min(Math.max(top, areaTop), areaBottom - (bottom - top) * scale);
  const moveX = round(newLeft - left), moveY = round(newTop - top);
  const changed = scale < 1 || moveX !== 0 || moveY !== 0;
  if (changed) {
    // Each element keeps its place relative to the others: a point p of the content box moves
    // to newTopLeft + scale × (p − topLeft), done per element from its own top-left corner.
    for (const box of boxes) {
      const element = box.element;
      const tx = (newLeft - box.l) + scale * (box.l - left), ty = (newTop - box.t) + scale * (box.t - top);
      element.dataset.kcFitTransform = element.style.transform;
      element.dataset.kcFitOrigin = element.style.transformOrigin;
      element.style.transformOrigin = '0 0';
      element.style.transform = 'translate(' + tx + 'mm,' + ty + 'mm) scale(' + scale + ')' + (element.dataset.kcFitTransform ? ' ' + element.dataset.kcFitTransform : '');
    }
  }
  return { ok: true, changed, moveX, moveY, scale: round(scale), area: { left: round(args.left), top: round(args.top), width: round(args.width), height: round(args.height) } };
}
