// Stand-in for the Temple runtime that Ixdaro.exe starts as `node.exe server.mjs --data DIR`: only
// what the launcher calls. It prints the handshake as its first stdout line, serves a page and
// stops on an authorized POST /api/shutdown. Node's own modules only.
import { createServer } from 'node:http';
import { randomBytes } from 'node:crypto';

const data = process.argv[process.argv.indexOf('--data') + 1];
const token = randomBytes(32).toString('hex');

const server = createServer((request, response) => {
  if (request.method === 'GET' && request.url === '/') {
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end('<!doctype html><title>Temple</title><h1>Your Temple is running.</h1>');
  } else if (request.method === 'POST' && request.url === '/api/shutdown') {
    if (request.headers.authorization !== 'Bearer ' + token) {
      response.writeHead(401).end();
      return;
    }
    response.writeHead(200, { 'Content-Type': 'application/json' }).end('{}', () => {
      console.error('Temple runtime stopped on request');
      server.close(() => process.exit(0));
      server.closeAllConnections();
    });
  } else {
    response.writeHead(404).end();
  }
});

server.listen(0, '127.0.0.1', () => {
  console.error('Temple runtime started with data folder ' + data);
  console.log(JSON.stringify({ origin: 'http://127.0.0.1:' + server.address().port, token }));
});
