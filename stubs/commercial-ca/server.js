// Stand-in for the commercial CAs' REST APIs (not the vendors' services), the calls DigiCertCa, SectigoCa and
// GlobalSignCa make, for tests on one machine. Certificates are signed by openssl with a test CA that it makes
// on first start in DATA_DIR (ca.pem, ca.key), which also signs its own TLS certificate for 127.0.0.1.
//   DigiCert CertCentral  <base>/services/v2   header X-DC-DEVKEY = KEY
//     POST order/certificate/{product}, GET order/certificate/{id}, GET certificate/{id}/download/format/pem_all
//   Sectigo SCM           <base>/api           headers login, password = KEY, customerUri
//     POST ssl/v1/enroll, GET ssl/v1/collect/{sslId}/x509
//   GlobalSign Atlas      https://…/v2         only over TLS with a client certificate issued by CLIENT_CA (mTLS)
//     POST login (api_key, api_secret = KEY), POST certificates, GET certificates/{id}, GET trustchain
// An order stays pending for its first PENDING_CHECKS status queries (0: issued at once), as while the CA validates.
// Start: PORT=5121 TLS_PORT=5122 KEY=test-key DATA_DIR=/tmp/cca [CLIENT_CA=client-ca.pem] [PENDING_CHECKS=1] node stubs/commercial-ca/server.js
const http = require('http');
const https = require('https');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { execFileSync } = require('child_process');

const { PORT = '5121', TLS_PORT = '5122', KEY = 'test-key', DATA_DIR = '/tmp/commercial-ca-stub', CLIENT_CA } = process.env;
const PENDING = Number(process.env.PENDING_CHECKS || 0);
const file = (n) => path.join(DATA_DIR, n);
const openssl = (...args) => execFileSync('openssl', args, { stdio: ['ignore', 'pipe', 'pipe'] }).toString();

fs.mkdirSync(DATA_DIR, { recursive: true });
if (!fs.existsSync(file('ca.pem')))
  openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', file('ca.key'), '-out', file('ca.pem'), '-days', '3650',
    '-subj', '/CN=Commercial CA stand-in', '-addext', 'basicConstraints=critical,CA:TRUE', '-addext', 'keyUsage=critical,keyCertSign,cRLSign');
const caPem = fs.readFileSync(file('ca.pem'), 'utf8');

// Signs a leaf for names[] (CN = names[0]) over the public key of a CSR ({csr}) or a bare key ({publicKey}).
function sign({ csr, publicKey, names, days }) {
  const id = crypto.randomUUID();
  const ext = file(id + '.ext');
  fs.writeFileSync(ext, `basicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n` +
    `subjectAltName=${names.map((n) => (/^[\d.]+$/.test(n) ? 'IP:' : 'DNS:') + n).join(',')}\n`);
  const common = ['-CA', file('ca.pem'), '-CAkey', file('ca.key'), '-set_serial', '0x' + crypto.randomBytes(16).toString('hex'),
    '-days', String(Math.max(1, Math.round(days))), '-extfile', ext, '-subj', '/CN=' + names[0]];
  try {
    if (csr) {
      fs.writeFileSync(file(id + '.csr'), csr);
      return openssl('x509', '-req', '-in', file(id + '.csr'), ...common);
    }
    fs.writeFileSync(file(id + '.pub'), publicKey);
    return openssl('x509', '-new', '-force_pubkey', file(id + '.pub'), ...common);
  } finally {
    for (const n of ['.ext', '.csr', '.pub']) fs.rmSync(file(id + n), { force: true });
  }
}

const cnOf = (csr) => {
  fs.writeFileSync(file('cn.csr'), csr);
  return /CN\s*=\s*([^,\n]+)/.exec(openssl('req', '-in', file('cn.csr'), '-noout', '-subject'))?.[1].trim();
};

// Orders of every CA: id -> { pem, checks }; issued once queried more than PENDING times.
const orders = new Map();
let next = 1000;
function order(pem) { const id = String(next++); orders.set(id, { pem, checks: 0 }); return id; }
function issued(id) { const o = orders.get(id); if (!o) return undefined; o.checks++; return o.checks > PENDING ? o.pem : null; }

const tokens = new Set();
function send(res, status, body, headers = {}) {
  res.writeHead(status, { 'Content-Type': typeof body === 'string' ? 'text/plain' : 'application/json', ...headers });
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

function digicert(req, res, p, body) {
  if (req.headers['x-dc-devkey'] !== KEY) return send(res, 401, { errors: [{ code: 'invalid_api_key', message: 'Invalid API key.' }] });
  let m;
  if (req.method === 'POST' && (m = p.match(/^order\/certificate\/[\w-]+$/))) {
    const c = body.certificate || {};
    if (!c.csr || !c.common_name || !Number.isInteger(body.organization?.id)) return send(res, 400, { errors: [{ code: 'invalid_request', message: 'csr, common_name and organization.id are required' }] });
    const pem = sign({ csr: c.csr, names: [c.common_name, ...(c.dns_names || [])], days: body.order_validity?.days || 397 });
    const id = order(pem);
    if (PENDING === 0) return send(res, 201, { id: Number(id), certificate_id: Number(id), certificate_chain: [{ pem }, { pem: caPem }] });
    return send(res, 201, { id: Number(id), requests: [{ id: Number(id), status: 'pending' }] });
  }
  if (req.method === 'GET' && (m = p.match(/^order\/certificate\/(\d+)$/))) {
    const pem = issued(m[1]);
    if (pem === undefined) return send(res, 404, { errors: [{ code: 'not_found', message: 'Order not found.' }] });
    return send(res, 200, { id: Number(m[1]), status: pem ? 'issued' : 'pending', certificate: { id: Number(m[1]) } });
  }
  if (req.method === 'GET' && (m = p.match(/^certificate\/(\d+)\/download\/format\/pem_all$/)) && orders.has(m[1]))
    return send(res, 200, orders.get(m[1]).pem + caPem);
  return send(res, 404, { errors: [{ code: 'not_found', message: p }] });
}

function sectigo(req, res, p, body) {
  if (!req.headers.login || req.headers.password !== KEY || !req.headers.customeruri) return send(res, 401, { code: -16, description: 'Unknown user' });
  let m;
  if (req.method === 'POST' && p === 'ssl/v1/enroll') {
    if (!body.csr || !Number.isInteger(body.orgId) || !Number.isInteger(body.term)) return send(res, 400, { code: -1, description: 'csr, orgId and term are required' });
    const names = [cnOf(body.csr), ...String(body.subjAltNames || '').split(',').filter(Boolean)];
    const id = order(sign({ csr: body.csr, names, days: body.term }));
    return send(res, 200, { sslId: Number(id), renewId: crypto.randomBytes(8).toString('hex') });
  }
  if (req.method === 'GET' && (m = p.match(/^ssl\/v1\/collect\/(\d+)\/x509$/))) {
    const pem = issued(m[1]);
    if (pem === undefined) return send(res, 404, { code: -110, description: 'Certificate not found' });
    if (!pem) return send(res, 400, { code: -1400, description: 'Certificate is being processed by Sectigo' });
    return send(res, 200, pem + caPem);
  }
  return send(res, 404, { code: -1, description: p });
}

function globalsign(req, res, p, body) {
  if (!req.socket.authorized) return send(res, 401, { description: 'a client certificate issued for the account is required (mTLS)' });
  if (req.method === 'POST' && p === 'login') {
    if (!body.api_key || body.api_secret !== KEY) return send(res, 401, { description: 'invalid credentials' });
    const t = crypto.randomBytes(24).toString('hex');
    tokens.add(t);
    return send(res, 200, { access_token: t });
  }
  if (!tokens.has((req.headers.authorization || '').replace(/^Bearer /, ''))) return send(res, 401, { description: 'invalid token' });
  let m;
  if (req.method === 'POST' && p === 'certificates') {
    const cn = body.subject_dn?.common_name, v = body.validity || {};
    if (!cn || !body.public_key || !v.not_after) return send(res, 422, { description: 'subject_dn.common_name, public_key and validity are required' });
    const names = [cn, ...(body.san?.dns_names || []).filter((n) => n !== cn)];
    const id = order(sign({ publicKey: body.public_key, names, days: (v.not_after - (v.not_before || Date.now() / 1000)) / 86400 }));
    return send(res, 201, '', { Location: '/v2/certificates/' + id });
  }
  if (req.method === 'GET' && (m = p.match(/^certificates\/(\d+)$/))) {
    const pem = issued(m[1]);
    if (pem === undefined) return send(res, 404, { description: 'not found' });
    return send(res, 200, pem ? { status: 'ISSUED', certificate: pem } : { status: 'PENDING' });
  }
  if (req.method === 'GET' && p === 'trustchain') return send(res, 200, [caPem]);
  return send(res, 404, { description: p });
}

function handler(req, res) {
  let raw = '';
  req.on('data', (d) => { raw += d; });
  req.on('end', () => {
    let body = {};
    try { if (raw) body = JSON.parse(raw); } catch { return send(res, 400, { description: 'invalid JSON' }); }
    const url = new URL(req.url, 'http://localhost');
    let m;
    try {
      if ((m = url.pathname.match(/^\/services\/v2\/(.*)$/))) return digicert(req, res, m[1], body);
      if ((m = url.pathname.match(/^\/api\/(.*)$/))) return sectigo(req, res, m[1], body);
      if ((m = url.pathname.match(/^\/v2\/(.*)$/)) && req.socket.encrypted) return globalsign(req, res, m[1], body);
      return send(res, 404, { description: url.pathname });
    } catch (e) {
      return send(res, 500, { description: e.message });
    }
  });
}

// Its own TLS certificate for 127.0.0.1 from the test CA.
const tlsKey = crypto.generateKeyPairSync('rsa', { modulusLength: 2048 });
const tlsCert = sign({ publicKey: tlsKey.publicKey.export({ type: 'spki', format: 'pem' }), names: ['127.0.0.1', 'localhost'], days: 30 });
http.createServer(handler).listen(Number(PORT), '127.0.0.1', () => console.log(`commercial CA stand-in on http://127.0.0.1:${PORT}`));
https.createServer({
  key: tlsKey.privateKey.export({ type: 'pkcs8', format: 'pem' }), cert: tlsCert, requestCert: true, rejectUnauthorized: false,
  ca: CLIENT_CA ? fs.readFileSync(CLIENT_CA) : undefined,
}, handler).listen(Number(TLS_PORT), '127.0.0.1', () => console.log(`commercial CA stand-in on https://127.0.0.1:${TLS_PORT} (CA ${file('ca.pem')})`));
