/* The AI Worker: each message from the page is one UCI command line for the engine, and each line the
   engine answers is posted back to the page. */
importScripts('pikafish.js');

const engine = Pikafish(line => postMessage(line));

onmessage = event => engine(event.data);
