'use strict';
// The page speaks to MainWindow only through window.chrome.webview: {action, payload} out, {type, ...} in.
const $ = id => document.getElementById(id);
const post = (action, payload) => window.chrome.webview.postMessage(payload === undefined ? { action } : { action, payload });
const load = (k, d) => { try { return JSON.parse(localStorage.getItem(k)) ?? d; } catch { return d; } };
const store = (k, v) => localStorage.setItem(k, JSON.stringify(v));
const on = (id, f) => $(id).addEventListener('click', f);
const newId = () => 'p' + Array.from(crypto.getRandomValues(new Uint8Array(8)), b => b.toString(16).padStart(2, '0')).join('');

// ---------- title bar, tabs, links, toast ----------
// The webview swallows the mouse, so the host moves and sizes the window natively.
$('drag').addEventListener('mousedown', e => { if (e.button === 0) post('windowDrag'); });
document.querySelectorAll('.edge').forEach(d =>
  d.addEventListener('mousedown', e => { if (e.button === 0) post('windowResize', { edge: d.dataset.edge }); }));
on('win-min', () => post('windowMinimize'));
on('win-max', () => post('windowMaximize'));
on('win-close', () => post('windowClose'));

document.querySelectorAll('nav button').forEach(b => b.addEventListener('click', () => {
  document.querySelectorAll('nav button, section').forEach(x => x.classList.remove('on'));
  b.classList.add('on');
  $(b.dataset.tab).classList.add('on');
}));

// Navigation away from the app is cancelled by the host, so outside links go to the system browser.
document.addEventListener('click', e => {
  const a = e.target.closest('a[href]');
  if (a && a.origin !== location.origin) { e.preventDefault(); post('openUrl', { url: a.href }); }
});

let toastTimer;
function toast(text) {
  const t = $('toast');
  t.textContent = text;
  t.style.display = 'block';
  clearTimeout(toastTimer);
  toastTimer = setTimeout(() => t.style.display = 'none', 3500);
}

// Every field of a result object, one per line.
function showResult(el, r) {
  r = r || {};
  el.textContent = Object.entries(r).map(([k, v]) => k.padEnd(12) + ' ' + (v !== null && typeof v === 'object' ? JSON.stringify(v) : v)).join('\n');
  el.className = 'kv ' + (r.reachable === false || r.error ? 'bad' : 'ok');
}

// ---------- log ----------
const logLines = [];
function log(text, level) {
  level = level || 'info';
  const line = new Date().toLocaleTimeString() + ' [' + level + '] ' + text;
  const box = $('log'), atEnd = box.scrollTop + box.clientHeight >= box.scrollHeight - 4;
  const d = document.createElement('div');
  d.className = 'l-' + level;
  d.textContent = line;
  logLines.push(line);
  box.append(d);
  if (logLines.length > 2000) { logLines.shift(); box.firstChild.remove(); }
  if (atEnd) box.scrollTop = box.scrollHeight;
}
on('log-export', () => post('saveFile', { name: 'fenletra-log.txt', content: logLines.join('\r\n') + '\r\n' }));
on('log-clear', () => { logLines.length = 0; $('log').textContent = ''; });

// ---------- settings ----------
const settings = Object.assign({ closeToTray: true, killSwitch: false, autoStart: false, ipv6Shield: false }, load('settings', {}));
const saveSettings = () => post('saveSettings', { settings: { closeToTray: settings.closeToTray, killSwitch: settings.killSwitch, autoStart: settings.autoStart } });
document.querySelectorAll('[data-s]').forEach(el => {
  const k = el.dataset.s;
  el.checked = settings[k];
  el.addEventListener('change', () => {
    settings[k] = el.checked;
    store('settings', settings);
    if (k === 'ipv6Shield') return post('setIpv6Shield', { enabled: el.checked });
    saveSettings();
    if (k === 'killSwitch') post('setKillSwitch', { enabled: el.checked });
  });
});
on('wifi-query', () => { $('wifi-state').textContent = 'Checking…'; post('queryWifi'); });

// ---------- VPN profiles ----------
let profiles = load('profiles', []), sel = load('selected', null);
const pings = {};
const cur = () => profiles.find(p => p.id === sel);
const saveProfiles = () => store('profiles', profiles);
const fields = document.querySelectorAll('[data-f]');

function renderProfiles() {
  const ul = $('profiles');
  ul.textContent = '';
  if (!profiles.length) ul.innerHTML = '<li class="muted">No profiles yet. Import a .ovpn or .conf file.</li>';
  for (const p of profiles) {
    const li = document.createElement('li'), ms = pings[p.id];
    li.className = p.id === sel ? 'sel' : '';
    li.dataset.id = p.id;
    li.innerHTML = '<span></span><span class="ping"></span>';
    li.firstChild.textContent = p.name || '(unnamed)';
    li.lastChild.textContent = ms === undefined ? p.server : ms === null ? '…' : ms < 0 ? 'unreachable' : ms + ' ms';
    li.onclick = () => select(p.id);
    ul.append(li);
  }
}

function credState(has) {
  $('cred-state').textContent = has ? 'saved login' : '';
  $('forget').hidden = !has;
}

function select(id) {
  sel = id;
  store('selected', id);
  const p = cur();
  fields.forEach(el => {
    const v = p ? p[el.dataset.f] : '';
    if (el.type === 'checkbox') el.checked = !!v; else el.value = v ?? '';
    el.disabled = !p;
  });
  $('p-user').value = $('p-pass').value = '';
  credState(false);
  if (p) post('queryCredential', { profileId: p.id });
  renderProfiles();
}

fields.forEach(el => el.addEventListener('input', () => {
  const p = cur();
  if (!p) return;
  p[el.dataset.f] = el.type === 'checkbox' ? el.checked : el.value;
  saveProfiles();
  renderProfiles();
}));

function addProfile(p) {
  p = Object.assign({ id: newId(), name: 'New profile', config: '', server: '', port: '', protocol: 'openvpn-udp', driver: 'wintun',
    tunnelMode: 'full', splitRules: '', dnsProtection: false, dnsProvider: 'cloudflare' }, p);
  profiles.push(p);
  saveProfiles();
  select(p.id);
}

// Server and port come from the config so the profile can be pinged and connected as imported.
function importFile(name, content) {
  const base = name.replace(/\.[^.]*$/, '');
  if (/\.conf$/i.test(name)) {
    const m = /^\s*Endpoint\s*=\s*\[?([^\]\s]+?)\]?:(\d+)\s*$/mi.exec(content) || [];
    return addProfile({ name: base, config: content, protocol: 'wireguard', server: m[1] || '', port: m[2] || '' });
  }
  const m = /^\s*remote\s+(\S+)(?:\s+(\d+))?(?:\s+(\S+))?/mi.exec(content) || [];
  const port = m[2] || (/^\s*port\s+(\d+)/mi.exec(content) || [])[1] || '1194';
  const tcp = /^tcp/i.test(m[3] || '') || /^\s*proto\s+tcp/mi.test(content);
  addProfile({ name: base, config: content, protocol: tcp ? 'openvpn-tcp' : 'openvpn-udp', server: m[1] || '', port });
}

on('profile-new', () => addProfile({}));
on('profile-delete', () => {
  const p = cur();
  if (!p) return;
  post('deleteCredential', { profileId: p.id });
  profiles = profiles.filter(x => x !== p);
  saveProfiles();
  select(profiles.length ? profiles[0].id : null);
});
on('import-btn', () => $('import').click());
$('import').addEventListener('change', async e => {
  for (const f of e.target.files) importFile(f.name, await f.text());
  e.target.value = '';
});
on('ping', () => {
  const items = profiles.filter(p => p.server).map(p => ({ id: p.id, host: p.server, port: String(p.port || ''), tcp: true }));
  items.forEach(i => pings[i.id] = null);
  renderProfiles();
  post('pingHosts', { items });
});
on('forget', () => {
  const p = cur();
  if (!p) return;
  post('deleteCredential', { profileId: p.id });
  post('queryCredential', { profileId: p.id });
});

on('connect', () => {
  const p = cur();
  if (!p) return toast('Choose or import a profile first.');
  const username = $('p-user').value, password = $('p-pass').value;
  if ($('remember').checked && username && password) {
    post('saveCredential', { profileId: p.id, username, password });
    post('queryCredential', { profileId: p.id });
  }
  // The host reads port, server, protocol and config as strings and the two switches as booleans.
  post('connect', {
    profileId: p.id, config: String(p.config), server: String(p.server), port: String(p.port), protocol: String(p.protocol),
    username, password, driver: p.driver, killSwitch: !!settings.killSwitch, dnsProtection: !!p.dnsProtection,
    dnsProvider: p.dnsProvider, tunnelMode: p.tunnelMode, splitRules: p.splitRules.split('\n').map(s => s.trim()).filter(Boolean)
  });
});
on('disconnect', () => post('disconnect'));

function showStatus(status, info) {
  const s = $('status');
  s.textContent = status || 'DISCONNECTED';
  s.className = status === 'CONNECTED' ? 'ok' : /ERROR|FAIL/i.test(status) ? 'bad' : 'muted';
  $('status-info').textContent = info || '';
  if (status !== 'CONNECTED') $('traffic').textContent = '';
}

const size = n => n < 1024 ? n + ' B' : n < 1048576 ? (n / 1024).toFixed(1) + ' KB' : n < 1073741824 ? (n / 1048576).toFixed(1) + ' MB' : (n / 1073741824).toFixed(2) + ' GB';

// ---------- proxy ----------
const P = load('proxy', {});
if (!P.id) { P.id = newId(); store('proxy', P); }
for (const k of ['type', 'host', 'port', 'user', 'remember', 'system', 'bypass', 'pretest']) {
  const el = $('proxy-' + k), box = el.type === 'checkbox';
  if (P[k] !== undefined) box ? el.checked = P[k] : el.value = P[k];
  el.addEventListener('input', () => { P[k] = box ? el.checked : el.value; store('proxy', P); });
}
const proxyFields = () => ({ id: P.id, type: $('proxy-type').value, host: $('proxy-host').value.trim(), port: $('proxy-port').value.trim(),
  user: $('proxy-user').value, pass: $('proxy-pass').value });
on('proxy-test', () => {
  $('proxy-result').textContent = 'Testing…';
  post('proxyTest', Object.assign({ tag: 'test:' + P.id }, proxyFields()));
});
on('proxy-connect', () => {
  const f = proxyFields();
  // A remembered login lets the password stay blank next time: the host fills it from the vault.
  if (f.user && f.pass) {
    if ($('proxy-remember').checked) post('saveCredential', { profileId: 'proxy-' + P.id, username: f.user, password: f.pass });
    else post('deleteCredential', { profileId: 'proxy-' + P.id });
  }
  post('proxyConnect', Object.assign(f, { systemProxy: $('proxy-system').checked, bypassLocal: $('proxy-bypass').checked, pretest: $('proxy-pretest').checked }));
});
on('proxy-disconnect', () => post('proxyDisconnect'));

// ---------- apps ----------
on('app-pick', () => post('pickApp'));
const launch = via => {
  const path = $('app-path').value.trim();
  if (!path) return toast('Pick a program first.');
  post('launchApp', { path, via });
};
on('app-launch-proxy', () => launch('proxy'));
on('app-launch-vpn', () => launch('vpn'));
on('gateway-check', () => { $('gateway-result').textContent = 'Checking…'; post('gatewayCheck'); });

// ---------- messages from the host ----------
function handle(m) {
  switch (m.type) {
    case 'windowStateChanged': {
      const max = m.state === 'Maximized';
      document.body.classList.toggle('max', max);
      $('win-max').textContent = max ? '❐' : '□';
      $('win-max').title = max ? 'Restore' : 'Maximize';
      break;
    }
    case 'hostInfo': $('version').textContent = m.version; break;
    case 'importFile': importFile(m.name, m.content); toast('Imported ' + m.name); break;
    case 'log': log(m.text, m.level); break;
    case 'toast': toast(m.text); break;
    case 'statusChanged': showStatus(m.status, m.info); break;
    case 'statusQueryResponse': showStatus(m.status || (m.isRunning ? 'CONNECTED' : 'DISCONNECTED'), m.ipAssigned ? 'Address ' + m.ipAssigned : ''); break;
    case 'pingResult': for (const i of m.items) pings[i.id] = i.ping; renderProfiles(); break;
    case 'credentialState': if (m.profileId === sel) credState(m.has); break;
    case 'wifiState': $('wifi-state').textContent = m.ssid ? 'Connected to ' + m.ssid : 'Not on Wi-Fi'; break;
    case 'proxyTestResult': showResult($('proxy-result'), Object.assign({ tag: m.tag }, m.result)); break;
    case 'proxyStatus': {
      const s = $('proxy-status');
      s.className = m.state === 'connected' ? 'ok' : m.state === 'error' ? 'bad' : 'muted';
      s.textContent = m.state === 'connected' ? 'Connected through ' + m.label + '. Local proxy 127.0.0.1:' + m.port + (m.systemProxy ? ', set as the Windows proxy.' : ', Windows proxy not set.')
        : m.state === 'error' ? 'Error: ' + m.message : m.state === 'connecting' ? 'Connecting…' : 'Disconnected';
      break;
    }
    case 'appPicked': $('app-path').value = m.path; $('app-name').textContent = m.name; break;
    case 'gatewayStatus':
      $('gateway-status').textContent = m.state === 'on' ? 'On, 127.0.0.1:' + m.port : 'Off';
      $('gateway-status').className = m.state === 'on' ? 'ok' : 'muted';
      break;
    case 'gatewayCheckResult': showResult($('gateway-result'), m.result); break;
    case 'traffic': $('traffic').textContent = `↓ ${size(m.rx)} (${size(m.rxRate)}/s) · ↑ ${size(m.tx)} (${size(m.txRate)}/s)`; break;
  }
}

// On load, so the bridge script is in place wherever the host injected it.
window.addEventListener('load', () => {
  window.chrome.webview.addEventListener('message', e => handle(e.data));
  post('ready');
  select(cur() ? sel : profiles.length ? profiles[0].id : null);
  post('queryStatus');
  saveSettings();
  post('setIpv6Shield', { enabled: settings.ipv6Shield });
});
