// Stand-in for the WebView2 browser engine: keeps one page session in jsdom between the commands
// that WebView2.cs writes on stdin, one JSON line each, and answers each with one line on stdout.
const { JSDOM } = require('jsdom');
const fs = require('fs');
const send = o => process.stdout.write(JSON.stringify(o) + '\n');
console.log = console.error; // stdout carries only the replies and the page's events
let dom;
require('readline').createInterface({ input: process.stdin }).on('line', line => {
  const c = JSON.parse(line);
  let reply;
  try {
    if (c.file) {
      if (dom) dom.window.close();
      dom = new JSDOM(fs.readFileSync(c.file, 'utf8'), { url: c.url, runScripts: 'dangerously', beforeParse(window) {
        window.chrome = { webview: { postMessage: x => send({ message: JSON.stringify(x), source: window.location.href }) } };
        window.open = url => { send({ open: String(url) }); return null; };
        c.scripts.forEach(s => window.eval(s));
      } });
      reply = 'true';
    } else {
      const result = dom.window.eval(c.code);
      reply = result === undefined ? 'null' : JSON.stringify(result);
    }
  } catch (e) {
    console.error(e);
    reply = c.file ? null : 'null';
  }
  send({ reply });
}).on('close', () => process.exit(0));
