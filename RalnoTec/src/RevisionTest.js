// KC Kasir desktop self-test (embedded as RalnoTec.RevisionTest.js, run by RunRevisionTestAsync in
// MainWindow.RevisionSelfTestRun.cs on the signed-in store app): real typing into the cashier
// search, the cashier at wide, medium, mobile and restored window sizes, and the settings' invoice
// preview frame. The page asks through window.__kcRevision {stage, typing, done, ok, error, steps};
// the desktop answers with window.__kcTyped = token and window.__kcContinue = stage.
(() => {
  const R = window.__kcRevision = { stage: null, typing: null, done: false, ok: false, error: null, steps: [] };
  const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
  const $ = (selector) => document.querySelector(selector);
  const until = async (check, label, ms = 15000) => {
    for (const end = Date.now() + ms; Date.now() < end; await sleep(100)) { try { if (check()) return; } catch (e) { /* not ready yet */ } }
    throw new Error('Revision self-test timed out: ' + label);
  };
  const expect = (ok, message) => { if (!ok) throw new Error(message); };
  const box = (selector) => { const e = $(selector); expect(e, 'Missing ' + selector); return e.getBoundingClientRect(); };
  const inView = (selector) => {
    const r = box(selector);
    expect(r.width > 0 && r.height > 0 && r.left >= -1 && r.top >= -1 && r.right <= innerWidth + 1 && r.bottom <= innerHeight + 1,
      selector + ' is not fully visible at ' + innerWidth + 'x' + innerHeight);
  };
  const noHorizontalScroll = () => expect(document.documentElement.scrollWidth <= document.documentElement.clientWidth + 2,
    'Horizontal overflow at ' + innerWidth + ' px');
  const stage = async (name, check, step) => {
    window.__kcContinue = null;
    R.stage = name;
    await until(() => window.__kcContinue === name, 'desktop stage ' + name, 30000);
    await sleep(100);
    check();
    R.steps.push(step + ' (' + innerWidth + 'x' + innerHeight + ')');
  };
  const type = async (token, text) => {
    window.__kcTyped = null;
    R.typing = { token, text };
    await until(() => window.__kcTyped === token, 'desktop typing ' + token, 30000);
    R.typing = null;
  };
  const open = async (view, selector) => {
    $('nav [data-view=' + view + ']').click();
    await until(() => $(selector), view + ' view');
  };
  (async () => {
    await open('cashier', '#product-search');
    const cards = () => [...document.querySelectorAll('.product-grid [data-product]')];
    const before = cards().length;
    expect(before > 0, 'The cashier lists no products.');
    const word = cards()[0].querySelector('strong').textContent.trim().split(/\s+/).pop();
    const search = $('#product-search');
    let trusted = 0;
    const count = (e) => { if (e.isTrusted) trusted++; };
    search.addEventListener('input', count);
    const typeInto = async (token, text) => {
      search.value = '';
      search.dispatchEvent(new Event('input'));
      trusted = 0;
      search.focus();
      await type(token, text);
      expect(search.value === text, 'Typed search reads "' + search.value + '" instead of "' + text + '".');
      expect(trusted >= text.length, 'Typing arrived as ' + trusted + ' trusted input events for ' + text.length + ' characters.');
    };
    const missing = 'tidak-ada-' + Date.now().toString(36);
    await typeInto('search-1', missing);
    expect(cards().length === 0 && $('.product-grid .empty'), 'Search for "' + missing + '" still lists products.');
    await typeInto('search-2', word);
    search.removeEventListener('input', count);
    expect(cards().length > 0 && cards().every((c) => c.textContent.toLowerCase().includes(word.toLowerCase())), 'Search did not filter the products by "' + word + '".');
    R.steps.push('Desktop key events typed into the cashier search: "' + missing + '" lists no product, "' + word + '" lists ' + cards().length + ' of ' + before);
    search.value = '';
    search.dispatchEvent(new Event('input'));
    expect(cards().length === before, 'Clearing the search did not restore the product list.');

    const sideBySide = () => box('.cart').left >= box('.catalog').right - 1;
    await stage('cashier-wide', () => {
      expect(innerWidth >= 1400, 'Window was not widened for the wide cashier (width ' + innerWidth + ').');
      ['#scan-code', '.cart-count', '.checkout-btn', '.catalog'].forEach(inView);
      expect(sideBySide(), 'Catalog and cart are not side by side on a wide screen.');
    }, 'Wide cashier shows catalog, scanner, cart and checkout on one screen without scrolling');
    await stage('medium', () => {
      noHorizontalScroll();
      ['#scan-code', '.checkout-btn'].forEach(inView);
      expect(sideBySide(), 'Catalog and cart are not side by side at medium width.');
    }, 'Medium window keeps catalog and cart side by side without horizontal overflow');
    await stage('mobile', () => {
      expect(innerWidth <= 500, 'Window was not narrowed for mobile (width ' + innerWidth + ').');
      noHorizontalScroll();
      expect(box('.cart').top >= box('.catalog').bottom - 1, 'Cart is not stacked below the catalog on a narrow window.');
      inView('#scan-code');
    }, 'Narrow window stacks catalog and cart with the scanner visible and no horizontal overflow');

    window.__kcNativeInvoicePreviewLoaded = undefined;
    await open('settings', 'iframe[name=kc-invoice-preview]');
    await until(() => window.__kcNativeInvoicePreviewLoaded === true, 'desktop report of the settings invoice preview load');
    await stage('settings-preview', () => {
      const frame = $('iframe[name=kc-invoice-preview]'), doc = new DOMParser().parseFromString(frame.srcdoc, 'text/html');
      const r = frame.getBoundingClientRect();
      expect(r.width > 100 && r.height > 100 && r.right <= innerWidth + 1, 'Invoice preview frame is not laid out inside the window.');
      expect(frame.hasAttribute('sandbox') && !/allow-scripts/.test(frame.getAttribute('sandbox')), 'Invoice preview frame may run scripts.');
      expect(doc.querySelector('meta[name=kc-invoice-format]')?.content === $('select[name=receiptFormat]').value, 'Preview paper differs from the chosen receipt format.');
      expect(doc.querySelector('.metadata strong')?.textContent.startsWith('CASH-BUY-') && !doc.scripts.length && !doc.querySelector('.toolbar'), 'Preview is not a plain sample invoice.');
      noHorizontalScroll();
    }, 'Settings show the sandboxed sample invoice preview, loaded in the desktop, in the receipt format chosen');
    await stage('settings-restored', () => {
      noHorizontalScroll();
      $('.invoice-settings-preview-panel').scrollIntoView({ block: 'start' });
      inView('.invoice-settings-preview-panel h2');
      expect(box('.invoice-settings-preview-panel').left >= box('.receipt-settings').right - 1, 'Settings cards do not use the restored width.');
    }, 'Restored window lays the settings cards side by side without horizontal overflow');

    await open('cashier', '#scan-code');
    await stage('cashier-restored', () => {
      ['#scan-code', '.checkout-btn'].forEach(inView);
      expect($('.cart-count').textContent === '0 pcs' && [...window.state.cart].length === 0, 'The cart changed during the revision checks.');
    }, 'Restored window returns to the cashier with an empty cart');
    R.ok = true;
  })().catch((e) => { R.ok = false; R.error = String(e && e.message || e); }).finally(() => { R.stage = null; R.done = true; });
})();
