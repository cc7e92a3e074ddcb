/* LAN play. A page can't reach UDP, so it talks to the launcher's /lan routes on the same origin: the
   launcher broadcasts the room this page announces, lists the rooms it hears and carries messages
   ("blobs") between pages. The host plays red, the guest black. */

let lanPeer = null;      // { ip, port } of the other page's launcher in a LAN game
let lanHosting = null;   // id of the room this page announces while it waits for a guest
let lanJoining = null;   // the room this page asked to join

function lanPost(route, body) {
  return fetch(route, { method: 'POST', body: JSON.stringify(body) });
}

function lanSendMove(move) {
  lanPost('/lan/send', { ip: lanPeer.ip, port: lanPeer.port, data: { type: 'move', move } });
}

function lanBegin(peer, side) {
  lanPeer = peer;
  document.getElementById('mode').value = 'lan';
  newGame(side);
}

function lanHost() {
  lanHosting = Math.random().toString(36).slice(2);
  const name = document.getElementById('room-name').value || '弈鉴房间';
  lanPost('/lan/announce', { room: { id: lanHosting, name } });
  document.getElementById('host').hidden = true;
  document.getElementById('cancel').hidden = false;
}

function lanStopHosting() {
  lanHosting = null;
  lanPost('/lan/announce', { stop: true });
  document.getElementById('host').hidden = false;
  document.getElementById('cancel').hidden = true;
}

function lanJoin(room) {
  lanJoining = room;
  lanPost('/lan/send', { ip: room.ip, port: room.port, data: { type: 'join', room: room.id } });
}

/* One message from the inbox. The host answers a join at the address it came from. */
function lanReceive(blob) {
  const data = blob.data || {};
  const from = { ip: blob.ip, port: blob.port };
  if (data.type === 'join' && lanHosting && data.room === lanHosting) {
    lanStopHosting();
    lanPost('/lan/send', { ip: from.ip, port: from.port, data: { type: 'start', room: data.room } });
    lanBegin(from, 'w');
  } else if (data.type === 'start' && lanJoining && data.room === lanJoining.id) {
    lanJoining = null;
    lanBegin(from, 'b');
  } else if (data.type === 'move' && mode === 'lan' && lanSide && game.turn !== lanSide &&
             lanPeer && from.ip === lanPeer.ip) {
    play(data.move);
  }
}

async function lanPollRooms() {
  const list = document.getElementById('rooms');
  if (mode === 'lan' && lanSide) {
    list.innerHTML = '';
    return;
  }
  const { rooms } = await (await fetch('/lan/rooms')).json();
  list.innerHTML = '';
  for (const room of rooms) {
    const item = document.createElement('li');
    const join = document.createElement('button');
    item.textContent = room.name + '（' + room.ip + '） ';
    join.textContent = '加入';
    join.onclick = () => lanJoin(room);
    item.appendChild(join);
    list.appendChild(item);
  }
}

async function lanInboxLoop() {
  let cursor = 0;
  for (;;) {
    try {
      const inbox = await (await fetch('/lan/inbox?since=' + cursor + '&wait=20000')).json();
      cursor = inbox.cursor;
      inbox.blobs.forEach(lanReceive);
    } catch (error) {
      await new Promise(resolve => setTimeout(resolve, 1000));
    }
  }
}

/* LAN play is on only in the launcher's window (?desktop=1) and while its UDP service runs. */
async function lanStart() {
  if (new URLSearchParams(location.search).get('desktop') !== '1') return;
  let hello;
  try {
    hello = await (await fetch('/lan/hello')).json();
  } catch (error) {
    return;
  }
  if (!hello.active) return;
  document.getElementById('lan-info').textContent = '本机地址：' + (hello.ips.join('，') || '无');
  document.getElementById('lan-controls').hidden = false;
  document.getElementById('host').onclick = lanHost;
  document.getElementById('cancel').onclick = lanStopHosting;
  setInterval(() => lanPollRooms().catch(() => {}), 1500);
  lanInboxLoop();
}

lanStart();
