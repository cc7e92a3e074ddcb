// The launcher's own jobs: unpack and serve the page, hand the browser off, and the UDP LAN service.
const { test } = require('node:test');
const assert = require('node:assert');
const { execFileSync } = require('node:child_process');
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

  // Only the launcher's own page may send: a page of another site, in any browser here, is refused.
  const join = { ip: '10.231.0.1', port: 45455, data: { type: 'join', room: 'r1' } };
  assert.throws(() => nsRequest(ns.b, b.url + '/lan/send', join, 'http://example.com'));
  nsRequest(ns.b, b.url + '/lan/send', join);
  const inbox = await waitFor('the message on A', () => {
    const reply = nsRequest(ns.a, a.url + '/lan/inbox?since=0&wait=2000');
    return reply.blobs.length && reply;
  });
  assert.deepStrictEqual(inbox.blobs, [{ ip: '10.231.0.2', port: 45455, data: { type: 'join', room: 'r1' } }]);
  // The returned cursor asks only for what came after it.
  assert.deepStrictEqual(nsRequest(ns.a, a.url + '/lan/inbox?since=' + inbox.cursor).blobs, []);

  // A long game: at 2000 messages the inbox drops its oldest 1000, and a cursor from before still gets
  // the message that came after it.
  const fromB = (count, data) => execFileSync('ip', ['netns', 'exec', ns.b, 'bash', '-c', `for i in $(seq ${count}); do
    printf 'YJS\\t%s' '${data}' > /dev/udp/10.231.0.1/45455; [ $((i % 50)) != 0 ] || sleep 0.02; done`]);
  let cursor;
  while ((cursor = nsRequest(ns.a, a.url + '/lan/inbox?since=100000').cursor) < 2000) {
    fromB(2000 - cursor, '{}');
    await sleep(300);
  }
  fromB(1, '{"type":"last"}');
  assert.deepStrictEqual(nsRequest(ns.a, a.url + '/lan/inbox?wait=3000&since=' + cursor).blobs.map(blob => blob.data),
    [{ type: 'last' }]);

  // With rooms on both sides, each answers the other's broadcasts but not its answers.
  nsRequest(ns.b, b.url + '/lan/announce', { room: { id: 'r2', name: '乙' } });
  await waitFor('the room on A', () => nsRequest(ns.a, a.url + '/lan/rooms').rooms[0]);
  const received = () => JSON.parse(execFileSync('ip', ['-n', ns.a, '-s', '-j', 'link', 'show', ns.a + 'v'],
    { encoding: 'utf8' }))[0].stats64.rx.packets;
  const before = received();
  await sleep(3000);
  const packets = received() - before;
  assert.ok(packets < 20, 'packets in 3 s: ' + packets);
  nsRequest(ns.b, b.url + '/lan/announce', { stop: true });

  nsRequest(ns.a, a.url + '/lan/announce', { stop: true });
  await waitFor('the room to go', () => nsRequest(ns.b, b.url + '/lan/rooms').rooms.length === 0, 15000);
});
