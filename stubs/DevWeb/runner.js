// Stand-in for the script runner DevWeb.exe (started by DevWeb.exe beside it):
//   runner.js -inspect -ide vugen [-iterations N -pacing S] <script folder>
// runs <script folder>/main.js once per iteration, with the global `load` that the breakpoint
// conditions read, and logs each iteration's start and end.
'use strict';
const fs = require('fs');
const inspector = require('inspector');
const path = require('path');
const vm = require('vm');

const args = process.argv.slice(2);
let iterations = 1;
let pacing = 0;
let folder = '.';
for (let i = 0; i < args.length; i++) {
    if (args[i] === '-iterations') {
        iterations = parseInt(args[++i], 10);
    } else if (args[i] === '-pacing') {
        pacing = parseInt(args[++i], 10);
    } else if (args[i] === '-ide') {
        i++;
    } else if (!args[i].startsWith('-')) {
        folder = args[i];
    }
}

global.load = { config: { runtime: { iteration: 0 } }, params: {} };

async function run() {
    const file = path.resolve(folder, 'main.js');
    // Wrapped on its own lines' numbers, so that each iteration has its own declarations and may
    // await; the sourceURL names the script by its path, the name the editor sets breakpoints on.
    const source = '(async () => {' + fs.readFileSync(file, 'utf8') + '\n})()';
    const script = new vm.Script(source + '\n//# sourceURL=' + file);
    for (let iteration = 1; iteration <= iterations; iteration++) {
        load.config.runtime.iteration = iteration;
        console.log(`Starting iteration ${iteration}`);
        await script.runInThisContext();
        console.log(`Ending iteration ${iteration}`);
        if (iteration < iterations && pacing > 0) {
            await new Promise(resolve => setTimeout(resolve, pacing * 1000));
        }
    }
}

run().then(() => 0, error => {
    console.log(`Error: ${error && error.message || error}`);
    return 1;
}).then(code => {
    // Closing the inspector first lets the attached debugger go: node would wait for it otherwise.
    inspector.close();
    process.exit(code);
});
