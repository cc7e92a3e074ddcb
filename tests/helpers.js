// Shared by the tests: runs the built YiJian.exe under mono as its own process, from a temporary copy so
// that each run has its own YiJian-data, with a browser stand-in that stays open until the test ends it;
// and makes the network namespaces the LAN tests run in.
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { chromium } = require('playwright-core');

const EXE = path.join(__dirname, '..', 'bin', 'Release', 'net48', 'YiJian.exe');

const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));

async function waitFor(what, check, ms = 20000) {
  for (const end = Date.now() + ms; Date.now() < end; await sleep(100)) {
    const value = await check();
    if (value) return value;
  }
  throw new Error('timed out waiting for ' + what);
}

// browserBody is the stand-in's shell code after it records its pid.
async function startLauncher({ ns = null, browserBody = 'exec sleep 600' } = {}) {
  const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'yijian-'));
  const exe = path.join(dir, 'YiJian.exe');
  const browser = path.join(dir, 'xdg', 'Google', 'Chrome', 'Application', 'chrome.exe');
  fs.copyFileSync(EXE, exe);
  fs.mkdirSync(path.dirname(browser), { recursive: true });
  fs.writeFileSync(browser, '#!/bin/sh\necho $$ > "' + dir + '/browser.pid"\n' + browserBody + '\n', { mode: 0o755 });
  const command = ns ? ['ip', 'netns', 'exec', ns, 'mono', exe] : ['mono', exe];
  const proc = spawn(command[0], command.slice(1), {
    env: { ...process.env, XDG_DATA_HOME: path.join(dir, 'xdg') },
    stdio: 'ignore'
  });
  const exited = new Promise(resolve => proc.on('exit', resolve));
  const logFile = path.join(dir, 'YiJian-data', 'launcher.log');
  const log = () => (fs.existsSync(logFile) ? fs.readFileSync(logFile, 'utf8') : '');
  const port = await waitFor('the launcher to listen', () => (/listening on 127\.0\.0\.1:(\d+)/.exec(log()) || [])[1]);
  const browserPid = await waitFor('the browser stand-in', () =>
    fs.existsSync(path.join(dir, 'browser.pid')) && Number(fs.readFileSync(path.join(dir, 'browser.pid'), 'utf8')));
  return {
    dir, log, exited, browserPid,
    url: 'http://127.0.0.1:' + port,
    async stop() {
      try { process.kill(browserPid, 'SIGKILL'); } catch (error) { /* already gone */ }
      proc.kill('SIGKILL');
      await exited;
      fs.rmSync(dir, { recursive: true, force: true });
    }
  };
}

// Two namespaces joined by a veth pair: a at 10.231.0.1, b at 10.231.0.2. Nothing leaves them.
function makeNamespaces() {
  const a = 'yj' + process.pid + 'a', b = 'yj' + process.pid + 'b';
  execFileSync('sh', ['-ec', [
    `ip netns add ${a}`, `ip netns add ${b}`,
    `ip link add ${a}v netns ${a} type veth peer name ${b}v netns ${b}`,
    `ip -n ${a} addr add 10.231.0.1/24 dev ${a}v`, `ip -n ${b} addr add 10.231.0.2/24 dev ${b}v`,
    `ip -n ${a} link set ${a}v up`, `ip -n ${b} link set ${b}v up`,
    `ip -n ${a} link set lo up`, `ip -n ${b} link set lo up`
  ].join('\n')]);
  return {
    a, b,
    remove() { execFileSync('sh', ['-c', `ip netns del ${a}; ip netns del ${b}`]); }
  };
}

// An HTTP request made from inside a namespace, where its launcher's loopback server is; with an origin,
// as a page of that origin would make it.
function nsRequest(ns, url, body, origin) {
  const args = ['netns', 'exec', ns, 'curl', '-sf', url];
  if (body) args.push('-d', JSON.stringify(body));
  if (origin) args.push('-H', 'Origin: ' + origin);
  return JSON.parse(execFileSync('ip', args, { encoding: 'utf8' }));
}

// Headless Chromium for the page; in a namespace through a wrapper, since Playwright's pipe crosses it.
// The wrapper goes in the namespace's launcher's folder, which its stop() removes.
function launchBrowser(ns, dir) {
  let executablePath = '/usr/bin/chromium';
  if (ns) {
    executablePath = path.join(dir, 'chromium');
    fs.writeFileSync(executablePath, `#!/bin/sh\nexec ip netns exec ${ns} /usr/bin/chromium "$@"\n`, { mode: 0o755 });
  }
  return chromium.launch({ executablePath, args: ['--disable-gpu'] });
}

module.exports = { sleep, waitFor, startLauncher, makeNamespaces, nsRequest, launchBrowser };
