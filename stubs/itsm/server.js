// Stand-in for the ITSM REST APIs (not ServiceNow's or Atlassian's services), the calls ServiceNowClient and
// JiraClient make, for tests on one machine. Both answer at the same instance URL; every ticket is kept in
// DATA_DIR/tickets.json (reference -> system, summary, description, notes). Sign-in: Basic USER:TOKEN, or
// Bearer TOKEN (a Jira personal access token / OAuth token).
//   ServiceNow Table API: POST /api/now/table/{table}, GET /api/now/table/{table}?sysparm_query=number=…,
//                         PATCH /api/now/table/{table}/{sys_id} (work_notes)
//   Jira REST v2:         POST /rest/api/2/issue, POST /rest/api/2/issue/{key}/comment
// Start: PORT=5123 USER=qt TOKEN=secret DATA_DIR=/tmp/itsm node stubs/itsm/server.js
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const { PORT = '5123', USER = '', TOKEN = 'secret', DATA_DIR = '/tmp/itsm-stub' } = process.env;
const store = path.join(DATA_DIR, 'tickets.json');
fs.mkdirSync(DATA_DIR, { recursive: true });
const tickets = fs.existsSync(store) ? JSON.parse(fs.readFileSync(store, 'utf8')) : {};
const save = () => fs.writeFileSync(store, JSON.stringify(tickets, null, 2));
const count = (prefix) => Object.keys(tickets).filter((k) => k.startsWith(prefix)).length + 1;

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function authorized(h = '') {
  if (h === 'Bearer ' + TOKEN) return true;
  return USER !== '' && h === 'Basic ' + Buffer.from(`${USER}:${TOKEN}`).toString('base64');
}

function servicenow(req, res, url, table, sysId, body) {
  const prefix = { incident: 'INC', change_request: 'CHG', sc_request: 'REQ' }[table] || 'TKT';
  if (req.method === 'POST' && !sysId) {
    if (!body.short_description) return send(res, 400, { error: { message: 'short_description is mandatory' } });
    const number = prefix + String(count(prefix) + 10000).padStart(7, '0');
    const rec = { system: 'ServiceNow', table, sys_id: crypto.randomBytes(16).toString('hex'), number,
      short_description: body.short_description, description: body.description || '', assignment_group: body.assignment_group || '', notes: [] };
    tickets[number] = rec;
    save();
    return send(res, 201, { result: { sys_id: rec.sys_id, number, short_description: rec.short_description } });
  }
  if (req.method === 'GET' && !sysId) {
    const q = /^number=(.+)$/.exec(url.searchParams.get('sysparm_query') || '');
    const found = Object.values(tickets).filter((t) => t.system === 'ServiceNow' && t.table === table && (!q || t.number === q[1]));
    return send(res, 200, { result: found.slice(0, Number(url.searchParams.get('sysparm_limit') || 10000)).map((t) => ({ sys_id: t.sys_id })) });
  }
  if (req.method === 'PATCH' && sysId) {
    const rec = Object.values(tickets).find((t) => t.sys_id === sysId && t.table === table);
    if (!rec) return send(res, 404, { error: { message: 'No Record found' } });
    if (body.work_notes) rec.notes.push(body.work_notes);
    save();
    return send(res, 200, { result: { sys_id: rec.sys_id, number: rec.number } });
  }
  return send(res, 405, { error: { message: 'Method not supported' } });
}

function jira(req, res, key, body) {
  if (req.method === 'POST' && !key) {
    const f = body.fields || {};
    if (!f.project?.key || !f.summary || !f.issuetype?.name) return send(res, 400, { errorMessages: [], errors: { project: 'project, summary and issuetype are required' } });
    const k = `${f.project.key}-${count(f.project.key + '-')}`;
    tickets[k] = { system: 'Jira', key: k, type: f.issuetype.name, summary: f.summary, description: f.description || '', notes: [] };
    save();
    return send(res, 201, { id: String(10000 + Object.keys(tickets).length), key: k, self: `http://127.0.0.1:${PORT}/rest/api/2/issue/${k}` });
  }
  if (req.method === 'POST' && key) {
    const t = tickets[key];
    if (!t || t.system !== 'Jira') return send(res, 404, { errorMessages: ['Issue does not exist or you do not have permission to see it.'], errors: {} });
    t.notes.push(body.body || '');
    save();
    return send(res, 201, { id: String(t.notes.length), body: body.body });
  }
  return send(res, 405, { errorMessages: ['Method not allowed'] });
}

http.createServer((req, res) => {
  let raw = '';
  req.on('data', (d) => { raw += d; });
  req.on('end', () => {
    if (!authorized(req.headers.authorization)) return send(res, 401, { error: { message: 'User Not Authenticated' } });
    let body = {};
    try { if (raw) body = JSON.parse(raw); } catch { return send(res, 400, { error: { message: 'invalid JSON' } }); }
    const url = new URL(req.url, 'http://localhost');
    let m;
    if ((m = url.pathname.match(/^\/api\/now\/table\/(\w+)(?:\/(\w+))?$/))) return servicenow(req, res, url, m[1], m[2], body);
    if ((m = url.pathname.match(/^\/rest\/api\/2\/issue(?:\/([\w-]+)\/comment)?$/))) return jira(req, res, m[1], body);
    return send(res, 404, { error: { message: url.pathname } });
  });
}).listen(Number(PORT), '127.0.0.1', () => console.log(`ITSM stand-in (ServiceNow, Jira) on http://127.0.0.1:${PORT}`));
