// Stands in for the Premiere server the installer ships: the hub that the ObraRa panel in Premiere
// Pro checks in with, run by the app as `node server.js [port]` (PremiereService.HubPort, 47616).
// Plain Node.js, no npm dependency. Listens on 127.0.0.1 only.
//   POST /checkin  the panel is alive                         -> {"ok": true}
//   GET  /panel    seconds since the last check-in, or null   -> {"seconds": 1.5}
// Stops on SIGTERM/SIGINT, and by itself once the process that started it is gone, so a hub
// never outlives the app and holds the port.
'use strict';
const http = require('http');

const port = Number(process.argv[2]) || 47616;
let lastCheckin = null;

const server = http.createServer((req, res) => {
  const send = (status, body) => {
    res.writeHead(status, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(body));
  };
  const path = req.url.split('?')[0];
  req.resume();
  if (req.method === 'POST' && path === '/checkin') {
    lastCheckin = Date.now();
    send(200, { ok: true });
  } else if (req.method === 'GET' && path === '/panel') {
    send(200, { seconds: lastCheckin === null ? null : (Date.now() - lastCheckin) / 1000 });
  } else {
    send(404, { error: 'not found' });
  }
});

server.listen(port, '127.0.0.1', () => console.log(`premiere hub on 127.0.0.1:${port}`));

const parent = process.ppid;
setInterval(() => {
  try { process.kill(parent, 0); } catch { process.exit(0); }
}, 2000);
for (const signal of ['SIGTERM', 'SIGINT']) process.on(signal, () => process.exit(0));
