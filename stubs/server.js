// Stand-in for the browser app's local HTTP service, run as `node server.js [PORT]`.
// It listens on 127.0.0.1 at PORT (23567 when none), answers POST /api/shutdown, then exits.
const http = require('http');
const port = Number(process.argv[2] || 23567);
http.createServer((req, res) => {
    if (req.method === 'POST' && req.url === '/api/shutdown') {
        res.end('ok', () => process.exit(0));
        return;
    }
    res.statusCode = 404;
    res.end();
}).listen(port, '127.0.0.1');
