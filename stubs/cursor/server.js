// Stand-in for Cursor started with a Chrome DevTools port: serves /json/version and /json/list
// with one workbench page target. Usage: node server.js <port>
const http = require('http');
const crypto = require('crypto');

const port = Number(process.argv[2] || 9333);
const pageId = crypto.randomUUID();

http.createServer((req, res) => {
  const path = new URL(req.url, 'http://localhost').pathname.replace(/\/$/, '');
  let body;
  if (path === '/json/version')
    body = { Browser: 'Cursor-stand-in/1.0', 'Protocol-Version': '1.3', webSocketDebuggerUrl: `ws://127.0.0.1:${port}/devtools/browser/${pageId}` };
  else if (path === '/json/list')
    body = [{
      id: pageId,
      type: 'page',
      title: 'Cursor',
      url: 'vscode-file://vscode-app/resources/app/out/vs/code/electron-sandbox/workbench/workbench.html',
      webSocketDebuggerUrl: `ws://127.0.0.1:${port}/devtools/page/${pageId}`,
    }];
  res.writeHead(body ? 200 : 404, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body ?? { error: 'not found' }));
}).listen(port, '127.0.0.1', () => console.log(`Cursor DevTools stand-in on 127.0.0.1:${port}`));
