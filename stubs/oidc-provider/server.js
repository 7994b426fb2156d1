// Stand-in identity provider for QuavoTix's OpenID Connect single sign-on: the npm package
// oidc-provider serving one client, with a small sign-in form checking the accounts of a JSON
// file. Usage: node server.js <config.json>, where the file holds
//   { "port": 5142, "clientId": "quavotix", "clientSecret": "...",
//     "redirectUris": ["http://127.0.0.1:5104/signin-oidc"],
//     "accounts": { "alice": { "password": "...", "name": "Alice", "groups": ["qtx-admins"] } } }
// It listens on 127.0.0.1 only; the issuer is http://127.0.0.1:<port>.
import { createServer } from 'node:http';
import { generateKeyPairSync, randomBytes } from 'node:crypto';
import { readFileSync } from 'node:fs';
import Provider from 'oidc-provider';

const cfg = JSON.parse(readFileSync(process.argv[2], 'utf8'));
const accounts = cfg.accounts ?? {};
const esc = (s) => String(s).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);

const provider = new Provider(`http://127.0.0.1:${cfg.port}`, {
  clients: [{
    client_id: cfg.clientId,
    client_secret: cfg.clientSecret,
    redirect_uris: cfg.redirectUris,
    grant_types: ['authorization_code'],
    response_types: ['code'],
    token_endpoint_auth_method: 'client_secret_post',
  }],
  jwks: { keys: [{ ...generateKeyPairSync('rsa', { modulusLength: 2048 }).privateKey.export({ format: 'jwk' }), use: 'sig' }] },
  cookies: { keys: [randomBytes(32).toString('hex')] },
  claims: { openid: ['sub'], profile: ['preferred_username', 'name'], groups: ['groups'] },
  // The scope's claims go into the ID token, where the app reads them.
  conformIdTokenClaims: false,
  features: { devInteractions: { enabled: false } },
  findAccount: (ctx, id) => accounts[id] && {
    accountId: id,
    claims: () => ({ sub: id, preferred_username: id, name: accounts[id].name ?? id, groups: accounts[id].groups ?? [] }),
  },
});

const form = (uid, error) => `<!doctype html><html><body><h1>Sign in</h1>${error ? `<p>${esc(error)}</p>` : ''}
<form method="post" action="/interaction/${esc(uid)}/login">
<input name="login" placeholder="Username" autofocus> <input name="password" type="password" placeholder="Password">
<button type="submit">Sign in</button></form></body></html>`;

async function readForm(req) {
  let body = '';
  for await (const chunk of req) body += chunk;
  return new URLSearchParams(body);
}

// The sign-in and consent steps of an authorization request; everything else is the provider's.
async function interaction(req, res, uid, action) {
  const details = await provider.interactionDetails(req, res);
  if (details.prompt.name === 'login') {
    if (action !== 'login') return res.writeHead(200, { 'content-type': 'text/html' }).end(form(uid));
    const f = await readForm(req);
    const account = accounts[f.get('login')];
    if (!account || account.password !== f.get('password'))
      return res.writeHead(200, { 'content-type': 'text/html' }).end(form(uid, 'Invalid username or password'));
    return provider.interactionFinished(req, res, { login: { accountId: f.get('login') } }, { mergeWithLastSubmission: false });
  }
  // Consent: the one client is the app itself, so the requested scopes are granted.
  const grant = details.grantId ? await provider.Grant.find(details.grantId)
    : new provider.Grant({ accountId: details.session.accountId, clientId: details.params.client_id });
  if (details.prompt.details.missingOIDCScope) grant.addOIDCScope(details.prompt.details.missingOIDCScope.join(' '));
  if (details.prompt.details.missingOIDCClaims) grant.addOIDCClaims(details.prompt.details.missingOIDCClaims);
  return provider.interactionFinished(req, res, { consent: { grantId: await grant.save() } }, { mergeWithLastSubmission: true });
}

const handle = provider.callback();
createServer((req, res) => {
  const m = /^\/interaction\/([\w-]+)(?:\/(login))?$/.exec(req.url);
  if (!m) return handle(req, res);
  interaction(req, res, m[1], m[2]).catch((e) => res.writeHead(400, { 'content-type': 'text/plain' }).end(String(e.message)));
}).listen(cfg.port, '127.0.0.1', () => console.log(`oidc stand-in listening on http://127.0.0.1:${cfg.port}`));
