/* 弈鉴: the game. Squares are 0..89, square = rank * 9 + file, with rank 0 on red's side and file 0
   on red's left, as in ICCS coordinates (a0..i9), the form the engine speaks. Pieces are FEN letters:
   upper case red, lower case black. */

const START_FEN = 'rnbakabnr/9/1c5c1/p1p1p1p1p/9/9/P1P1P1P1P/1C5C1/9/RNBAKABNR w';
const PIECE_NAMES = {
  K: '帥', A: '仕', B: '相', R: '俥', N: '傌', C: '炮', P: '兵',
  k: '將', a: '士', b: '象', r: '車', n: '馬', c: '砲', p: '卒'
};
const SIDE_NAMES = { w: '红方', b: '黑方' };
const ORTHOGONAL = [[1, 0], [-1, 0], [0, 1], [0, -1]];
const DIAGONAL = [[1, 1], [1, -1], [-1, 1], [-1, -1]];

let game = null;        // { board, turn: 'w' | 'b', winner: null | 'w' | 'b' }
let mode = 'local';     // 'local' (two players on this screen), 'ai' or 'lan'
let lanSide = null;     // in a LAN game, the side this page plays
let thinking = false;   // the AI is working on its reply
let selected = -1;
let worker = null;

function parseFen(fen) {
  const [placement, turn] = fen.split(' ');
  const board = new Array(90).fill(null);
  placement.split('/').forEach((row, i) => {
    let file = 0;
    for (const ch of row) {
      if (ch >= '1' && ch <= '9') file += Number(ch);
      else board[(9 - i) * 9 + file++] = ch;
    }
  });
  return { board, turn: turn || 'w', winner: null };
}

function toFen(position) {
  const rows = [];
  for (let rank = 9; rank >= 0; rank--) {
    let row = '', empty = 0;
    for (let file = 0; file < 9; file++) {
      const piece = position.board[rank * 9 + file];
      if (!piece) { empty++; continue; }
      row += (empty || '') + piece;
      empty = 0;
    }
    rows.push(row + (empty || ''));
  }
  return rows.join('/') + ' ' + position.turn;
}

function sideOf(piece) {
  return piece ? (piece === piece.toUpperCase() ? 'w' : 'b') : null;
}

function square(file, rank) {
  return file >= 0 && file < 9 && rank >= 0 && rank < 10 ? rank * 9 + file : -1;
}

function iccs(sq) {
  return 'abcdefghi'[sq % 9] + Math.floor(sq / 9);
}

function squareOf(name) {
  return square('abcdefghi'.indexOf(name[0]), Number(name[1]));
}

// Red's half is ranks 0-4, black's 5-9; each palace is files d-f of the three back ranks.
function onOwnHalf(sq, side) {
  return side === 'w' ? sq < 45 : sq >= 45;
}

function inPalace(sq, side) {
  const file = sq % 9;
  return file >= 3 && file <= 5 && (side === 'w' ? sq < 27 : sq >= 63);
}

/* Squares the piece on `from` reaches by its own rule, before the general's safety is looked at. */
function targets(board, from) {
  const piece = board[from], side = sideOf(piece), kind = piece.toUpperCase();
  const file = from % 9, rank = Math.floor(from / 9), out = [];
  const add = sq => { if (sq >= 0 && sideOf(board[sq]) !== side) out.push(sq); };
  if (kind === 'R' || kind === 'C') {
    // A chariot takes the first piece in its line; a cannon needs exactly one screen before it.
    for (const [df, dr] of ORTHOGONAL) {
      let screened = false;
      for (let f = file + df, r = rank + dr; square(f, r) >= 0; f += df, r += dr) {
        const sq = square(f, r);
        if (!board[sq]) { if (!screened) out.push(sq); continue; }
        if (kind === 'R' || screened) { add(sq); break; }
        screened = true;
      }
    }
  } else if (kind === 'N') {
    // One straight step, which must be empty, then one diagonal step outwards.
    for (const [df, dr] of ORTHOGONAL) {
      const leg = square(file + df, rank + dr);
      if (leg < 0 || board[leg]) continue;
      add(square(file + 2 * df + dr, rank + 2 * dr + df));
      add(square(file + 2 * df - dr, rank + 2 * dr - df));
    }
  } else if (kind === 'B') {
    for (const [df, dr] of DIAGONAL) {
      const eye = square(file + df, rank + dr), sq = square(file + 2 * df, rank + 2 * dr);
      if (sq >= 0 && !board[eye] && onOwnHalf(sq, side)) add(sq);
    }
  } else if (kind === 'A' || kind === 'K') {
    for (const [df, dr] of kind === 'A' ? DIAGONAL : ORTHOGONAL) {
      const sq = square(file + df, rank + dr);
      if (sq >= 0 && inPalace(sq, side)) add(sq);
    }
  } else if (kind === 'P') {
    add(square(file, rank + (side === 'w' ? 1 : -1)));
    if (!onOwnHalf(from, side)) {
      add(square(file - 1, rank));
      add(square(file + 1, rank));
    }
  }
  return out;
}

function generalsFace(board) {
  const red = board.indexOf('K'), black = board.indexOf('k');
  if (red % 9 !== black % 9) return false;
  for (let sq = red + 9; sq < black; sq += 9) {
    if (board[sq]) return false;
  }
  return true;
}

function inCheck(board, side) {
  const general = board.indexOf(side === 'w' ? 'K' : 'k');
  for (let sq = 0; sq < 90; sq++) {
    if (board[sq] && sideOf(board[sq]) !== side && targets(board, sq).includes(general)) return true;
  }
  return generalsFace(board);
}

/* Every legal move of the side to move, in ICCS. */
function legalMoves(position) {
  const moves = [];
  for (let from = 0; from < 90; from++) {
    if (sideOf(position.board[from]) !== position.turn) continue;
    for (const to of targets(position.board, from)) {
      const board = position.board.slice();
      board[to] = board[from];
      board[from] = null;
      if (!inCheck(board, position.turn)) moves.push(iccs(from) + iccs(to));
    }
  }
  return moves;
}

/* Plays an ICCS move if it is legal for the side to move; returns whether it was played. */
function play(move) {
  if (game.winner || !legalMoves(game).includes(move)) return false;
  const from = squareOf(move.slice(0, 2)), to = squareOf(move.slice(2, 4));
  game.board[to] = game.board[from];
  game.board[from] = null;
  game.turn = game.turn === 'w' ? 'b' : 'w';
  // A side with no legal move has lost, whether it is mated or stalemated.
  const replies = legalMoves(game);
  if (!replies.length) game.winner = game.turn === 'w' ? 'b' : 'w';
  selected = -1;
  recordAdd(move);
  render();
  if (mode === 'lan' && lanSide && game.turn !== lanSide) lanSendMove(move);
  if (mode === 'ai' && game.turn === 'b' && !game.winner) askAI(replies);
  return true;
}

/* Asks the engine for black's reply, of the legal moves `replies`. */
function askAI(replies) {
  if (!worker) {
    worker = new Worker('ai-worker-bootstrap.js');
    worker.onmessage = event => {
      const reply = /^bestmove (\S+)/.exec(event.data);
      if (!reply || !thinking) return;
      thinking = false;
      if (!play(reply[1])) render();
    };
  }
  thinking = true;
  render();
  const level = AI_LEVELS[document.getElementById('level').value];
  worker.postMessage('position fen ' + toFen(game));
  worker.postMessage('go ' + level.go + ' searchmoves ' + replies.join(' '));
}

function takesClicks() {
  if (game.winner || thinking) return false;
  if (mode === 'ai') return game.turn === 'w';
  if (mode === 'lan') return game.turn === lanSide;
  return true;
}

function onSquare(sq) {
  if (!takesClicks()) return;
  if (sideOf(game.board[sq]) === game.turn) {
    selected = sq;
    render();
  } else if (selected >= 0) {
    play(iccs(selected) + iccs(sq));
  }
}

function statusText() {
  if (game.winner) return SIDE_NAMES[game.winner] + '胜';
  if (mode === 'lan' && !lanSide) return '请在局域网面板建房或加入房间';
  if (thinking) return '电脑思考中…';
  return SIDE_NAMES[game.turn] + '走棋' +
    (mode === 'lan' ? '（你执' + (lanSide === 'w' ? '红' : '黑') + '）' : '') +
    (inCheck(game.board, game.turn) ? '，将军！' : '');
}

function render() {
  const cells = document.getElementById('cells');
  cells.innerHTML = '';
  for (let row = 0; row < 10; row++) {
    for (let file = 0; file < 9; file++) {
      const sq = (9 - row) * 9 + file, piece = game.board[sq], cell = document.createElement('div');
      cell.className = sq === selected ? 'cell selected' : 'cell';
      cell.dataset.sq = iccs(sq);
      if (piece) {
        const disc = document.createElement('span');
        disc.className = 'piece ' + (sideOf(piece) === 'w' ? 'red' : 'black');
        disc.textContent = PIECE_NAMES[piece];
        cell.appendChild(disc);
      }
      cell.onclick = () => onSquare(sq);
      cells.appendChild(cell);
    }
  }
  document.getElementById('status').textContent = statusText();
}

function newGame(side) {
  mode = document.getElementById('mode').value;
  lanSide = side || null;
  thinking = false;
  selected = -1;
  game = parseFen(START_FEN);
  document.getElementById('level').hidden = mode !== 'ai';
  recordClear();
  render();
}

/* The board's lines: 9 files by 10 ranks, the river between ranks 4 and 5, and the palaces' diagonals. */
function drawBoard() {
  const line = (x1, y1, x2, y2) => '<line x1="' + (50 + 100 * x1) + '" y1="' + (50 + 100 * y1) +
    '" x2="' + (50 + 100 * x2) + '" y2="' + (50 + 100 * y2) + '"/>';
  let svg = '';
  for (let i = 0; i < 10; i++) svg += line(0, i, 8, i);
  for (let i = 0; i < 9; i++) svg += i === 0 || i === 8 ? line(i, 0, i, 9) : line(i, 0, i, 4) + line(i, 5, i, 9);
  svg += line(3, 0, 5, 2) + line(5, 0, 3, 2) + line(3, 7, 5, 9) + line(5, 7, 3, 9);
  svg += '<text x="250" y="500">楚 河</text><text x="650" y="500">汉 界</text>';
  document.getElementById('lines').innerHTML = svg;
}

document.addEventListener('DOMContentLoaded', () => {
  drawBoard();
  const level = document.getElementById('level');
  AI_LEVELS.forEach((entry, i) => level.add(new Option(entry.name, i)));
  document.getElementById('mode').onchange = () => newGame();
  document.getElementById('new-game').onclick = () => newGame();
  newGame();
});
