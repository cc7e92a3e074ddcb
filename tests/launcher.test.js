// The launcher's own jobs: unpack and serve the page, hand the browser off, and the UDP LAN service.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { sleep, waitFor, startLauncher, makeNamespaces, nsRequest } = require('./helpers');

const NINE = ['index.html', 'styles.css', 'ai-data.js', 'app.js', 'records.js', 'net.js', 'pikafish.js',
  'ai-worker-bootstrap.js', 'xiangqi-kai.woff2'];

test('starts, serves the unpacked page and exits when the browser closes', async t => {
  const started = Date.now();
  const launcher = await startLauncher();
  t.after(() => launcher.stop());
  for (const name of NINE) {
    assert.ok(fs.existsSync(path.join(launcher.dir, 'YiJian-data', 'app', name)), name);
  }
  const index = await fetch(launcher.url + '/index.html?desktop=1');
  assert.strictEqual(index.status, 200);
  assert.match(index.headers.get('content-type'), /^text\/html/);
  assert.match(await index.text(), /<title>弈鉴<\/title>/);
  assert.strictEqual((await fetch(launcher.url + '/missing.js')).status, 404);
  assert.strictEqual((await fetch(launcher.url + '/..%2F..%2FYiJian.exe')).status, 403);
  const hello = await (await fetch(launcher.url + '/lan/hello')).json();
  assert.strictEqual(hello.ok, true);
  assert.strictEqual(hello.active, true);

  // A browser that runs past 6 s is a real session: its exit ends the launcher.
  await sleep(Math.max(0, started + 7000 - Date.now()));
  process.kill(launcher.browserPid);
  await launcher.exited;
  assert.match(launcher.log(), /browser closed normally\n.*exit\n$/);
});

test('a browser that ends at once is taken as a hand-off, and the launcher waits for its window', async t => {
  const launcher = await startLauncher({ browserBody: 'exit 0' });
  t.after(() => launcher.stop());
  await waitFor('the hand-off', () => /assuming a hand-off/.test(launcher.log()), 10000);
  assert.doesNotMatch(launcher.log(), /exit\n$/);
  await launcher.exited;
  assert.match(launcher.log(), /window open = False[\s\S]*exit\n$/);
});

test('two launchers on a LAN find a room and carry messages', async t => {
  const ns = makeNamespaces();
  const launchers = [];
  t.after(async () => {
    await Promise.all(launchers.map(launcher => launcher.stop()));
    ns.remove();
  });
  const a = await startLauncher({ ns: ns.a });
  launchers.push(a);
  const b = await startLauncher({ ns: ns.b });
  launchers.push(b);

  nsRequest(ns.a, a.url + '/lan/announce', { room: { id: 'r1', name: '房间' } });
  const rooms = await waitFor('the room on B', () => nsRequest(ns.b, b.url + '/lan/rooms').rooms[0]);
  assert.deepStrictEqual([rooms.id, rooms.name, rooms.ip, rooms.port], ['r1', '房间', '10.231.0.1', 45455]);

  nsRequest(ns.b, b.url + '/lan/send', { ip: '10.231.0.1', port: 45455, data: { type: 'join', room: 'r1' } });
  const inbox = await waitFor('the message on A', () => {
    const reply = nsRequest(ns.a, a.url + '/lan/inbox?since=0&wait=2000');
    return reply.blobs.length && reply;
  });
  assert.deepStrictEqual(inbox.blobs, [{ ip: '10.231.0.2', port: 45455, data: { type: 'join', room: 'r1' } }]);
  // The returned cursor asks only for what came after it.
  assert.deepStrictEqual(nsRequest(ns.a, a.url + '/lan/inbox?since=' + inbox.cursor).blobs, []);

  nsRequest(ns.a, a.url + '/lan/announce', { stop: true });
  await waitFor('the room to go', () => nsRequest(ns.b, b.url + '/lan/rooms').rooms.length === 0, 15000);
});
