/* The AI levels the page offers: a name and the limits sent with the engine's "go". */
const AI_LEVELS = [
  { name: '入门', go: 'depth 1' },
  { name: '业余', go: 'depth 6' },
  { name: '大师', go: 'depth 12' }
];
