// One test a job of CadRotHelper, each called through edge-js as the Node program calls it,
// against CAD stand-ins started through their own start (stubs/Host.cs); then the error paths
// and branches the jobs rest on.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('fs');
const os = require('os');
const path = require('path');

const dir = fs.mkdtempSync(path.join(os.tmpdir(), 'cadrot-'));
process.env.HOME = dir; // RotSendWithResult's files go to ~/@lisp/tmp; Mono reads HOME as it starts
const edge = require('edge-js');

function call(typeName, methodName, input) {
  const assemblyFile = path.join(__dirname, '..', 'build', typeName.split('.')[0] + '.dll');
  return edge.func({ assemblyFile, typeName, methodName })(input, true);
}
const rot = (method, input) => call('CadRotHelper.ConnectionManager', method, input);
const start = (name, version) => call('CadStub.Host', 'Start', { name, version });
const enumerate = () => call('CadRotHelper.RotEnumerator', 'EnumerateAll', {});
const window = (moniker) => call('CadStub.Host', 'Window', { hwnd: enumerate().find((e) => e.name === moniker).hwnd });
const busy = (key) => rot('RotIsBusy', { key }).isBusy;

// Starts a new CAD stand-in and connects key to it; gives its moniker.
function connect(key, name = 'AutoCAD') {
  const moniker = start(name, '24.3s');
  assert.strictEqual(rot('RotConnect', { key, moniker }).success, true);
  return moniker;
}

test('EnumerateAll lists each running CAD with its pid, window and version', () => {
  const moniker = start('GStarCAD', '2024');
  const entry = enumerate().find((e) => e.name === moniker);
  assert.deepStrictEqual({ ...entry, hwnd: entry.hwnd > 0 },
    { name: moniker, appName: 'GStarCAD', pid: process.pid, hwnd: true, version: '2024' });
});

test('RotConnect reports platform, version and pid', () => {
  const moniker = start('ZWCAD', '2024');
  assert.deepStrictEqual(rot('RotConnect', { key: 'connect', moniker }),
    { success: true, platform: 'ZWCAD', version: '2024', pid: process.pid });
});

test('RotDisconnect forgets the key', () => {
  connect('disconnect');
  assert.deepStrictEqual(rot('RotDisconnect', { key: 'disconnect' }), { success: true });
  assert.deepStrictEqual(rot('RotSendCommand', { key: 'disconnect', code: 'LINE' }), { success: false, error: 'Not connected' });
});

test('RotSendCommand runs its line in the active drawing', () => {
  connect('command');
  assert.deepStrictEqual(rot('RotSendCommand', { key: 'command', code: '(setq answer 42)' }), { success: true });
  assert.strictEqual(rot('RotSendWithResult', { key: 'command', code: 'answer', encoding: null }).result, '42');
});

test('RotSendWithResult gives the value of the AutoLISP back', () => {
  connect('lisp');
  assert.deepStrictEqual(rot('RotSendWithResult', { key: 'lisp', code: '(* 6 7)', encoding: null }), { success: true, result: '42' });
});

test('RotIsBusy is true while a command waits for input', () => {
  connect('busy');
  assert.strictEqual(busy('busy'), false);
  rot('RotSendCommand', { key: 'busy', code: 'LINE' });
  assert.strictEqual(busy('busy'), true);
  rot('RotSendCommand', { key: 'busy', code: '' });
  assert.strictEqual(busy('busy'), false);
});

test('RotHasDoc counts the open drawings', () => {
  connect('hasdoc');
  assert.deepStrictEqual(rot('RotHasDoc', { key: 'hasdoc' }), { hasDoc: true, docCount: 1 });
});

test('RotGetActiveDocInfo gives the active drawing', () => {
  connect('info');
  assert.deepStrictEqual(rot('RotGetActiveDocInfo', { key: 'info' }),
    { hasDoc: true, docCount: 1, docName: 'Drawing1.dwg', docPath: '' });
});

test('RotBringToFront makes the window visible', () => {
  const moniker = connect('front');
  assert.strictEqual(window(moniker).visible, false);
  assert.deepStrictEqual(rot('RotBringToFront', { key: 'front' }), { success: true });
  assert.strictEqual(window(moniker).visible, true);
});

test('RotSendEsc cancels the waiting command from the foreground', () => {
  const moniker = connect('esc');
  rot('RotSendCommand', { key: 'esc', code: 'LINE' });
  assert.deepStrictEqual(rot('RotSendEsc', { key: 'esc', front: true }), { success: true });
  assert.strictEqual(busy('esc'), false);
  assert.strictEqual(window(moniker).foreground, true);
});

test('RotNewDoc adds a blank drawing and makes it active', () => {
  connect('new');
  assert.deepStrictEqual(rot('RotNewDoc', { key: 'new' }), { success: true });
  assert.deepStrictEqual(rot('RotGetActiveDocInfo', { key: 'new' }),
    { hasDoc: true, docCount: 2, docName: 'Drawing2.dwg', docPath: '' });
});

test('RotOpenDoc opens a drawing saved by RotSaveDoc', () => {
  connect('open');
  const saved = path.join(dir, 'saved.dwg');
  rot('RotSendCommand', { key: 'open', code: 'CIRCLE\n\n' });
  rot('RotSaveDoc', { key: 'open', filePath: saved });
  rot('RotNewDoc', { key: 'open' });
  assert.deepStrictEqual(rot('RotOpenDoc', { key: 'open', filePath: saved }), { success: true, name: saved });
  assert.strictEqual(rot('RotGetActiveDocInfo', { key: 'open' }).docName, 'saved.dwg');
  const copy = path.join(dir, 'copy.dwg');
  rot('RotSaveDoc', { key: 'open', filePath: copy });
  assert.strictEqual(fs.readFileSync(copy, 'utf8'), fs.readFileSync(saved, 'utf8'));
});

test('RotSaveDoc saves as filePath, then to the same file', () => {
  connect('save');
  const file = path.join(dir, 'plan.dwg');
  assert.deepStrictEqual(rot('RotSaveDoc', { key: 'save', filePath: file }), { success: true, name: file });
  rot('RotSendCommand', { key: 'save', code: 'LINE' });
  assert.deepStrictEqual(rot('RotSaveDoc', { key: 'save', filePath: null }), { success: true, name: file });
  assert.strictEqual(fs.readFileSync(file, 'utf8').trim(), 'LINE');
  assert.strictEqual(rot('RotGetActiveDocInfo', { key: 'save' }).docPath, file);
});

test('an unknown key answers not connected in every job', () => {
  const notConnected = { success: false, error: 'Not connected' };
  const noDoc = { hasDoc: false, docCount: 0 };
  const answers = {
    RotSendCommand: notConnected,
    RotSendWithResult: notConnected,
    RotIsBusy: { isBusy: false },
    RotHasDoc: noDoc,
    RotGetActiveDocInfo: { ...noDoc, docName: '', docPath: '' },
    RotBringToFront: notConnected,
    RotSendEsc: notConnected,
    RotNewDoc: notConnected,
    RotOpenDoc: notConnected,
    RotSaveDoc: notConnected,
  };
  for (const [method, answer] of Object.entries(answers)) {
    const input = { key: 'nobody', code: 'LINE', encoding: null, front: true, filePath: null };
    assert.deepStrictEqual(rot(method, input), answer, method);
  }
});

test('RotConnect to an unknown moniker fails', () => {
  assert.deepStrictEqual(rot('RotConnect', { key: 'x', moniker: '!Nothing.Application.9' }),
    { success: false, error: 'ROT moniker not found: !Nothing.Application.9' });
});

test('a LISP error comes back as success:false with its message', () => {
  connect('lisperror');
  assert.deepStrictEqual(rot('RotSendWithResult', { key: 'lisperror', code: '(foo)', encoding: null }),
    { success: false, error: 'no function definition: FOO' });
});

test('RotSendWithResult of code that waits on the user fails after its wait; the CAD goes on', () => {
  connect('prompt');
  assert.deepStrictEqual(rot('RotSendWithResult', { key: 'prompt', code: '(getstring "Name: ")', encoding: null }),
    { success: false, error: 'Timed out waiting for the result' });
  assert.strictEqual(busy('prompt'), true);
  rot('RotSendCommand', { key: 'prompt', code: 'Ada' });
  assert.strictEqual(busy('prompt'), false);
  assert.deepStrictEqual(fs.readdirSync(path.join(dir, '@lisp', 'tmp')).filter((f) => f.endsWith('.lsp')), []);
});

test('RotOpenDoc needs a filePath that exists', () => {
  connect('openerror');
  const missing = path.join(dir, 'missing.dwg');
  assert.deepStrictEqual(rot('RotOpenDoc', { key: 'openerror', filePath: null }), { success: false, error: 'filePath is required' });
  assert.deepStrictEqual(rot('RotOpenDoc', { key: 'openerror', filePath: missing }), { success: false, error: 'File not found: ' + missing });
});

test('RotSaveDoc of a never-saved drawing fails', () => {
  connect('saveerror');
  assert.strictEqual(rot('RotSaveDoc', { key: 'saveerror', filePath: null }).success, false);
});

test('RotIsBusy asks ZWCAD through GetZcadState', () => {
  connect('zwcad', 'ZWCAD');
  rot('RotSendCommand', { key: 'zwcad', code: 'LINE' });
  assert.strictEqual(busy('zwcad'), true);
});

test('RotSendEsc with front:false leaves the window behind', () => {
  const moniker = connect('behind');
  rot('RotSendCommand', { key: 'behind', code: 'LINE' });
  assert.deepStrictEqual(rot('RotSendEsc', { key: 'behind', front: false }), { success: true });
  assert.strictEqual(busy('behind'), false);
  assert.strictEqual(window(moniker).foreground, false);
});
