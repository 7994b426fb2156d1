// Stand-in for the Proxmox VE REST API (the part the Proxmox connector calls), for tests on one machine.
// It serves HTTPS with the certificate in TLS_CERT/TLS_KEY, accepts only "PVEAPIToken=<TOKEN>", and
// keeps a custom node certificate in DATA_DIR/<node>/pveproxy-ssl.pem and .key as Proxmox does.
//   GET  /api2/json/version
//   POST /api2/json/nodes/{node}/certificates/custom   (certificates, key, force, restart)
//   GET  /api2/json/nodes/{node}/certificates/info
// Start: PORT=5180 TLS_CERT=cert.pem TLS_KEY=key.pem TOKEN='root@pam!qt=secret' DATA_DIR=/tmp/pve node stubs/proxmox/server.js
const https = require('https');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const { PORT = '5180', TLS_CERT, TLS_KEY, TOKEN, DATA_DIR, NODE = 'pve' } = process.env;

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function info(dir) {
  const pem = fs.readFileSync(path.join(dir, 'pveproxy-ssl.pem'), 'utf8');
  const x = new crypto.X509Certificate(pem);
  return {
    filename: 'pveproxy-ssl.pem', pem, fingerprint: x.fingerprint256, subject: x.subject, issuer: x.issuer,
    notbefore: Math.floor(Date.parse(x.validFrom) / 1000), notafter: Math.floor(Date.parse(x.validTo) / 1000),
  };
}

function upload(dir, form) {
  const certs = form.get('certificates'), keyPem = form.get('key');
  if (!certs) throw new Error("parameter verification failed - 'certificates': property is missing");
  const leaf = new crypto.X509Certificate(certs);
  if (keyPem && !leaf.checkPrivateKey(crypto.createPrivateKey(keyPem))) throw new Error('private key does not match certificate');
  if (fs.existsSync(path.join(dir, 'pveproxy-ssl.pem')) && form.get('force') !== '1')
    throw new Error('Custom certificate file exists but force flag is not set.');
  fs.mkdirSync(dir, { recursive: true });
  fs.writeFileSync(path.join(dir, 'pveproxy-ssl.pem'), certs);
  if (keyPem) fs.writeFileSync(path.join(dir, 'pveproxy-ssl.key'), keyPem, { mode: 0o600 });
  return info(dir);
}

https.createServer({ cert: fs.readFileSync(TLS_CERT), key: fs.readFileSync(TLS_KEY) }, (req, res) => {
  let body = '';
  req.on('data', (d) => { body += d; });
  req.on('end', () => {
    if (req.headers.authorization !== 'PVEAPIToken=' + TOKEN) return send(res, 401, { data: null, message: 'invalid token value!' });
    const url = new URL(req.url, 'https://localhost');
    if (req.method === 'GET' && url.pathname === '/api2/json/version') return send(res, 200, { data: { version: '8.2', release: '8.2', repoid: 'stand-in' } });
    const m = url.pathname.match(/^\/api2\/json\/nodes\/([^/]+)\/certificates\/(custom|info)$/);
    if (!m) return send(res, 501, { data: null, message: `Method '${req.method} ${url.pathname}' not implemented` });
    if (decodeURIComponent(m[1]) !== NODE) return send(res, 595, { data: null, message: `no such node '${m[1]}'` });
    const dir = path.join(DATA_DIR, NODE);
    try {
      if (req.method === 'POST' && m[2] === 'custom') return send(res, 200, { data: upload(dir, new URLSearchParams(body)) });
      if (req.method === 'GET' && m[2] === 'info') return send(res, 200, { data: fs.existsSync(path.join(dir, 'pveproxy-ssl.pem')) ? [info(dir)] : [] });
      return send(res, 501, { data: null, message: `Method '${req.method} ${url.pathname}' not implemented` });
    } catch (e) {
      return send(res, 500, { data: null, message: e.message });
    }
  });
}).listen(Number(PORT), '127.0.0.1', () => console.log(`proxmox stand-in on https://127.0.0.1:${PORT}`));
