// KC Kasir desktop self-test (embedded as RalnoTec.SellingUiTest.js, run by RunSellingVisualTest in
// Program.cs on /selling/): signs in as the prepared employee, checks the 15 prepared products,
// asks the desktop for phone and tablet window sizes and captures (window.__sellingNative, cleared
// by the desktop when done), checks for horizontal overflow, records a sale and reports in
// window.__sellingResult.
(() => {
  const result = { ok: false, steps: [] };
  const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));
  const $ = (selector) => document.querySelector(selector);
  const until = async (check, label, ms = 15000) => {
    for (const end = Date.now() + ms; Date.now() < end; await sleep(100)) { try { if (check()) return; } catch (e) { /* not ready yet */ } }
    throw new Error('Selling self-test timed out: ' + label);
  };
  const expect = (ok, message) => { if (!ok) throw new Error(message); };
  const native = async (request) => {
    window.__sellingNative = request;
    await until(() => window.__sellingNative === null, 'desktop request ' + JSON.stringify(request), 30000);
  };
  const cards = () => [...document.querySelectorAll('[data-product]')];
  (async () => {
    const form = $('form.login-card');
    expect(form, 'Selling login card is missing.');
    form.username.value = 'employee-simulation';
    form.password.value = 'sim123';
    form.requestSubmit();
    await until(() => cards().length > 0, 'product list after sign-in');
    const names = cards().map((c) => c.querySelector('strong').textContent);
    expect(names.length === 15 && names.includes('Baut simulasi'), 'Expected the 15 prepared products, found ' + names.length + '.');
    result.steps.push('Employee signed in and sees the 15 prepared products');
    for (const [name, width, height] of [['phone', 390, 844], ['tablet', 820, 1180]]) {
      await native({ width, height });
      await until(() => Math.abs(innerWidth - width) <= 4, name + ' width ' + width + ' (page is ' + innerWidth + ')', 5000);
      const scrollWidth = document.documentElement.scrollWidth, clientWidth = document.documentElement.clientWidth;
      expect(scrollWidth <= clientWidth + 1, name + ' overflows horizontally: ' + scrollWidth + ' > ' + clientWidth);
      expect(cards().every((c) => c.getBoundingClientRect().right <= clientWidth + 1), name + ': a product card lies outside the window.');
      await native({ capture: name });
      result[name] = { width: innerWidth, height: innerHeight, scrollWidth };
      result.steps.push(name + ' ' + innerWidth + 'x' + innerHeight + ' without horizontal overflow');
    }
    const bolt = () => cards().find((c) => c.querySelector('strong').textContent === 'Baut simulasi');
    bolt().click();
    await until(() => $('.selling-count')?.textContent === '1 pcs', 'one item in the order');
    bolt().click();
    await until(() => $('.selling-count')?.textContent === '2 pcs', 'two items in the order');
    $('.selling-submit').click();
    await until(() => $('.selling-result')?.textContent.includes('Penjualan tersimpan'), 'saved sale');
    result.invoiceNo = /CASH-BUY-[0-9-]+/.exec($('.selling-result').textContent)?.[0];
    const stock = bolt().textContent;
    expect(result.invoiceNo && /stok 8\b/.test(stock), 'Sale was not recorded against the stock (' + stock + ').');
    result.steps.push('Sale ' + result.invoiceNo + ' recorded and stock reduced from 10 to 8');
    result.ok = true;
  })().catch((e) => { result.error = String(e && e.message || e); }).finally(() => { window.__sellingResult = result; });
})();
