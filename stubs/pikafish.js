/* Stand-in for Pikafish's browser build, the xiangqi UCI engine, which no registry here serves. It takes
   the same command lines as the real engine but does no search of its own and ignores the limits: of the
   moves after "searchmoves" it plays the one that captures the most valuable piece, else the first. */

const PIECE_VALUES = { r: 9, c: 4.5, n: 4, a: 2, b: 2, p: 1 };

function Pikafish(print) {
  let board = {};   // ICCS square name -> FEN piece letter

  function setPosition(words) {
    board = {};
    words[2].split('/').forEach((row, i) => {
      let file = 0;
      for (const ch of row) {
        if (ch >= '1' && ch <= '9') file += Number(ch);
        else board['abcdefghi'[file++] + (9 - i)] = ch;
      }
    });
    const moves = words.indexOf('moves');
    if (moves < 0) return;
    for (const move of words.slice(moves + 1)) {
      board[move.slice(2, 4)] = board[move.slice(0, 2)];
      delete board[move.slice(0, 2)];
    }
  }

  function bestMove(words) {
    const listed = words.indexOf('searchmoves') < 0 ? [] : words.slice(words.indexOf('searchmoves') + 1);
    let best = listed[0] || '(none)', bestValue = 0;
    for (const move of listed) {
      const value = PIECE_VALUES[(board[move.slice(2, 4)] || '').toLowerCase()] || 0;
      if (value > bestValue) {
        best = move;
        bestValue = value;
      }
    }
    return best;
  }

  return function command(line) {
    const words = line.trim().split(/\s+/);
    if (words[0] === 'uci') print('uciok');
    else if (words[0] === 'isready') print('readyok');
    else if (words[0] === 'position' && words[1] === 'fen') setPosition(words);
    else if (words[0] === 'go') print('bestmove ' + bestMove(words));
  };
}
