// The page the launcher opens, in headless Chromium: play by clicks, the rules, the AI and LAN play.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { startLauncher, makeNamespaces, launchBrowser } = require('./helpers');

let launcher, browser;

before(async () => {
  launcher = await startLauncher();
  browser = await launchBrowser();
});

after(async () => {
  await browser.close();
  await launcher.stop();
});

async function openPage(url = launcher.url, context = browser) {
  const page = await context.newPage();
  await page.goto(url + '/index.html?desktop=1');
  return page;
}

const pieceOn = (page, sq) => page.locator(`[data-sq=${sq}]`);
const record = page => page.locator('#record li').allTextContents();

async function move(page, from, to) {
  await pieceOn(page, from).click();
  await pieceOn(page, to).click();
}

test('a legal move by two clicks is played and recorded; an illegal one changes nothing', async () => {
  const page = await openPage();
  const start = await page.evaluate(() => toFen(game));
  await move(page, 'h0', 'h4');   // the horse can't reach h4
  await move(page, 'b9', 'c7');   // black's horse, but red is to move
  assert.strictEqual(await page.evaluate(() => toFen(game)), start);
  assert.deepStrictEqual(await record(page), []);

  await move(page, 'h2', 'e2');
  assert.strictEqual(await pieceOn(page, 'e2').textContent(), '炮');
  assert.strictEqual(await pieceOn(page, 'h2').textContent(), '');
  assert.deepStrictEqual(await record(page), ['h2e2']);
  assert.match(await page.locator('#status').textContent(), /^黑方走棋/);

  await page.click('#new-game');
  assert.deepStrictEqual(await record(page), []);
  await page.close();
});

test('the rules: legs, eyes, river, screens, soldiers, the own general and mate', async () => {
  const page = await openPage();
  const moves = await page.evaluate(() => ({
    start: legalMoves(parseFen(START_FEN)),
    // Red: general e0, chariot e1 pinned by black's chariot e6, elephant c4 with its eye d3 taken,
    // soldiers d3 (home side), g5 (across the river) and i3, cannon i0; black general f9.
    custom: legalMoves(parseFen('5k3/8n/9/4r4/6P1p/2B6/3P4P/9/4R4/4K3C w'))
  }));
  const legal = ['b0c2', 'h2h9', 'b2b9', 'e3e4'];
  const illegal = ['b0d1', 'h2h7', 'e3d3', 'e3e2'];
  for (const m of legal) assert.ok(moves.start.includes(m), m);
  for (const m of illegal) assert.ok(!moves.start.includes(m), m);

  const customLegal = ['c4a2', 'd3d4', 'g5g6', 'g5f5', 'g5h5', 'e1e5', 'e1e6', 'e0d0', 'i0i2', 'i0i5'];
  const customIllegal = ['c4e2', 'c4a6', 'd3c3', 'g5g4', 'e1d1', 'e0f0', 'i0i4', 'i0i8'];
  for (const m of customLegal) assert.ok(moves.custom.includes(m), m);
  for (const m of customIllegal) assert.ok(!moves.custom.includes(m), m);

  // Two chariots: a8 holds rank 8, b0b9 checks along rank 9 and black has no move left.
  const mate = await page.evaluate(() => {
    game = parseFen('4k4/R8/9/9/9/9/9/9/9/1R1K5 w');
    return [play('b0b9'), game.winner, document.getElementById('status').textContent, takesClicks()];
  });
  assert.deepStrictEqual(mate, [true, 'w', '红方胜', false]);
  await page.close();
});

test('against the AI: red takes the horse, the AI takes the cannon', async () => {
  const page = await openPage();
  await page.selectOption('#mode', 'ai');
  assert.ok(await page.locator('#level').isVisible());
  await move(page, 'h2', 'h9');
  await page.waitForFunction(() => document.querySelectorAll('#record li').length === 2);
  assert.deepStrictEqual(await record(page), ['h2h9', 'i9h9']);
  assert.strictEqual(await pieceOn(page, 'h9').textContent(), '車');
  assert.match(await page.locator('#status').textContent(), /^红方走棋/);
  await page.close();
});

test('LAN play between two launchers: host, join and moves both ways', async t => {
  const ns = makeNamespaces();
  const launchers = [], browsers = [];
  t.after(async () => {
    await Promise.all(browsers.map(b => b.close()));
    await Promise.all(launchers.map(l => l.stop()));
    ns.remove();
  });
  for (const name of [ns.a, ns.b]) {
    const launcher = await startLauncher({ ns: name });
    launchers.push(launcher);
    browsers.push(await launchBrowser(name, launcher.dir));
  }
  const a = await openPage(launchers[0].url, browsers[0]);
  const b = await openPage(launchers[1].url, browsers[1]);
  await a.locator('#lan-info').filter({ hasText: '10.231.0.1' }).waitFor();

  await a.fill('#room-name', '甲的房间');
  await a.click('#host');
  await b.locator('#rooms li', { hasText: '甲的房间（10.231.0.1）' }).getByRole('button').click();
  await a.locator('#status', { hasText: '你执红' }).waitFor();
  await b.locator('#status', { hasText: '你执黑' }).waitFor();

  await move(a, 'h2', 'e2');
  await b.locator('[data-sq=e2]', { hasText: '炮' }).waitFor();
  await move(b, 'h9', 'g7');
  await a.locator('[data-sq=g7]', { hasText: '馬' }).waitFor();
  assert.deepStrictEqual(await record(a), ['h2e2', 'h9g7']);
  assert.deepStrictEqual(await record(b), ['h2e2', 'h9g7']);
});
