/* The game record: each move is added to the page's list in ICCS as it is made; the list numbers them. */

function recordAdd(move) {
  const item = document.createElement('li');
  item.textContent = move;
  document.getElementById('record').appendChild(item);
}

function recordClear() {
  document.getElementById('record').innerHTML = '';
}
