// Example host: the Node program's part and no more. It starts one CAD stand-in (stubs/) per
// argument written Name=Version and prints each moniker, then, for each line of standard input
// written "<Method> <json input>", calls CadRotHelper through edge-js and prints the result as
// one line of JSON (an exception as its message).
const edge = require('edge-js');
const path = require('path');
const readline = require('readline');

function call(typeName, methodName, input) {
  const assemblyFile = path.join(__dirname, '..', 'build', typeName.split('.')[0] + '.dll');
  return edge.func({ assemblyFile, typeName, methodName })(input, true);
}

for (const arg of process.argv.slice(2)) {
  const [name, version] = arg.split('=');
  console.log(call('CadStub.Host', 'Start', { name, version }));
}

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  if (!line.trim()) return;
  const space = line.indexOf(' ');
  const method = space < 0 ? line : line.slice(0, space);
  const typeName = method === 'EnumerateAll' ? 'CadRotHelper.RotEnumerator' : 'CadRotHelper.ConnectionManager';
  try {
    console.log(JSON.stringify(call(typeName, method, JSON.parse(line.slice(space + 1)))));
  } catch (error) {
    console.log(error.message);
  }
});
