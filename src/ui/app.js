'use strict';
// Oberfläche von DALNOZO-Transfer. Texte vom Programm kommen nur als Textknoten ins Dokument.
const $ = id => document.getElementById(id);
const CONN = 'Keine Verbindung zu DALNOZO-Transfer – läuft das Programm noch?';
const RIGHTS = [['full', 'Vollzugriff'], ['write', 'Schreiben'], ['read', 'Lesen']];
const RIGHT = { full: 'Vollzugriff', write: 'Schreiben', read: 'Lesen', owner: 'Besitzer' };
const STATE = { active: 'aktiv', pending: 'wartet auf Freigabe', renamed_pending: 'Umbenennung ausstehend',
  key_reset: 'Schlüssel erneuert', declined: 'abgelehnt', blocked: 'gesperrt', removed: 'entfernt' };
const ICON_TYPES = [['standard', 'Standard'], ['dokumente', 'Dokumente'], ['bilder', 'Bilder'], ['musik', 'Musik'], ['arbeit', 'Arbeit']];
const ICON_COLORS = [['blau', 'Blau'], ['gruen', 'Grün'], ['rot', 'Rot'], ['gelb', 'Gelb'], ['grau', 'Grau']];
const FILL = { ok: 'ausreichend', warn: 'fast voll', full: 'voll' };
const KIND = { access: 'Zugriff', file: 'Datei', folder: 'Ordner', error: 'Fehler' };
const ACTIVITY = [['downloaded', 'empfangen'], ['uploaded', 'gesendet'], ['deletedLocal', 'hier gelöscht'], ['deletedRemote', 'für alle gelöscht'],
  ['conflicts', 'Konflikte'], ['waiting', 'warten'], ['skipped', 'übersprungen']];
const SETTINGS = ['autostart', 'warnPercent', 'updateCheck', 'updateAuto', 'notifyNewFiles',
  'desktopStatus', 'explorerStatus', 'theme', 'autoBackupDays'];

let token = '', page = '', stopped = false, polling = false, timer = 0;
let seqSent = 0, seqShown = 0, seqSettings = 0, settingsDirty = false, products = [];
const cards = new Map();

// ---------- Hilfen ----------
function h(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const k in props || {}) {
    const v = props[k];
    if (v == null) continue;
    if (k === 'class') e.className = v;
    else if (k in e) e[k] = v;
    else e.setAttribute(k, v);
  }
  for (const c of kids.flat(3)) if (c != null && c !== false && c !== '') e.append(c instanceof Node ? c : String(c));
  return e;
}
function btn(label, fn) {
  const b = h('button', { type: 'button' }, label);
  b.addEventListener('click', () => act(b, fn));
  return b;
}
function select(opts, value) {
  const s = h('select', null, opts.map(([v, l]) => h('option', { value: v }, l)));
  if (value != null) s.value = value;
  return s;
}
const kv = pairs => h('dl', { class: 'kv' }, pairs.filter(p => p[1] != null && p[1] !== '').map(([k, v]) => [h('dt', null, k), h('dd', null, v)]));
// Bereich nur neu zeichnen, wenn sich seine Daten geändert haben und niemand darin tippt oder auswählt.
function put(el, data, fn) {
  const k = JSON.stringify(data === undefined ? null : data), a = document.activeElement;
  if (el._k === k || (el.contains(a) && /^(INPUT|SELECT)$/.test(a.tagName))) return;
  el._k = k;
  el.replaceChildren(...[fn()].flat(3).filter(Boolean));
}
// Zeiten von Programm und Server sind UTC; ohne Zonenangabe („2026-01-31 12:00:00“) wird „Z“ ergänzt.
function fmtDate(s) {
  if (!s) return '–';
  const d = new Date(/^\d{4}-\d\d-\d\d[ T][\d:.]+$/.test(s) ? s.replace(' ', 'T') + 'Z' : s);
  if (isNaN(d)) return String(s);
  return /^\d{4}-\d\d-\d\d$/.test(s) ? d.toLocaleDateString('de-DE', { timeZone: 'UTC' }) : d.toLocaleString('de-DE');
}
function fmtBytes(n) {
  n = Number(n) || 0;
  const g = 1073741824;
  return n >= g ? (n / g).toLocaleString('de-DE', { maximumFractionDigits: 2 }) + ' GB'
    : (n / 1048576).toLocaleString('de-DE', { maximumFractionDigits: 1 }) + ' MB';
}
const fmtEuro = c => (Number(c) / 100).toLocaleString('de-DE', { style: 'currency', currency: 'EUR' });
// Laufende Übertragung und Zahlen des letzten Abgleichs, z. B. „Empfange a.txt (40 %) · 2 empfangen“.
function activityText(a) {
  if (!a) return '';
  const now = a.phase ? [a.phase + ' ' + (a.file || '') + (a.total > 0 ? ' (' + Math.round(a.done * 100 / a.total) + ' %)' : '')] : [];
  return now.concat(ACTIVITY.filter(([k]) => a[k] > 0).map(([k, l]) => a[k] + ' ' + l)).join(' · ');
}
const val = id => $(id).value.trim();

function showMsg(text, isError) {
  if (!$('msg')) return;
  $('msg-text').textContent = text;
  $('msg').className = isError ? 'error' : '';
  $('msg').hidden = false;
}
const fail = text => showMsg(text, true);

async function api(path, data) {
  let res, j = null;
  try {
    res = await fetch('/api/' + path, { method: 'POST', headers: { 'x-dalnozo': token, 'Content-Type': 'application/json' },
      body: JSON.stringify(data || {}) });
  } catch (e) { if (!stopped) fail(CONN); return null; }
  try { j = await res.json(); } catch (e) { }
  if (!res.ok || !j || j.error) {
    fail(j && j.error ? String(j.error) : 'Fehler ' + res.status + ' bei der Anfrage.');
    return null;
  }
  if (j.ok === false && j.cancelled) return null;
  if ($('msg') && $('msg-text').textContent === CONN) $('msg').hidden = true;
  return j;
}
// Knopf während der Aktion sperren, danach den Status neu holen.
async function act(el, fn) {
  if (el) el.disabled = true;
  try { await fn(); } catch (e) { fail('Fehler: ' + e.message); }
  if (el) el.disabled = false;
  loadStatus();
}
const onClick = (id, fn) => $(id).addEventListener('click', ev => act(ev.currentTarget, fn));
// Einfache Aktion: Anfrage senden (data darf eine Funktion sein), bei Erfolg Meldung zeigen.
const call = (path, data, ok) => async () => {
  const r = await api(path, typeof data === 'function' ? data() : data);
  if (r && ok) showMsg(ok);
  return r;
};

// ---------- Status ----------
async function loadStatus(path = 'status') {
  if (stopped || !token) return;
  const my = ++seqSent, s = await api(path);
  if (s && !stopped && my > seqShown) { seqShown = my; render(s, my); }
}
function applyTheme(t) {
  if (t !== 'light' && t !== 'dark') t = matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light';
  document.documentElement.dataset.theme = t;
}
const storageText = st => !st ? '' : (st.quota > 0
  ? fmtBytes(st.used) + ' von ' + fmtBytes(st.quota) + ' belegt (' + Math.round(st.used * 100 / st.quota) + ' %)' : fmtBytes(st.used) + ' belegt') +
  (st.state ? ' – ' + (FILL[st.state] || st.state) : '');

function render(s, seq) {
  const set = s.settings || {}, folders = s.folders || [], req = s.requests || [], st = s.storage;
  applyTheme(set.theme);
  $('head-info').textContent = (s.pcName || '') + (s.app ? ' · Version ' + s.app : '');
  $('problem').textContent = s.problem || '';
  $('problem').hidden = !s.problem;
  put($('overview'), [s.pcName, s.registered, s.app, s.lastState, st], () => kv([
    ['Dieser PC', s.pcName || '–'],
    ['Angemeldet', s.registered ? 'ja' : 'nein – noch nicht beim Server angemeldet'],
    ['Speicherplatz', storageText(st) || '–'],
    ['Letzter Stand vom Server', fmtDate(s.lastState)],
    ['Version', s.app || '–']]));
  put($('requests'), req, () => req.length ? [h('h3', null, 'Beitrittsanfragen'), req.map(requestCard)] : []);
  renderFolders(folders);
  $('explorer-status').textContent = s.explorerStatus || '–';
  if (!settingsDirty && seq > seqSettings) fillSettings(set);
  put($('backup-info'), [s.lastExportUtc, s.lastAutoBackupUtc, s.emergencyFile], () => kv([
    ['Letzter Export', fmtDate(s.lastExportUtc)],
    ['Letzte automatische Sicherung', fmtDate(s.lastAutoBackupUtc)],
    ['Notfall-Sicherung', s.emergencyFile || '–']]));
  put($('update-info'), [s.app, s.update, s.updateStatus], () => kv([
    ['Installierte Version', s.app || '–'],
    ['Verfügbares Update', s.update ? s.update.version : 'keines bekannt'],
    ['Neuerungen', s.update && s.update.notes ? h('div', { class: 'pre' }, s.update.notes) : ''],
    ['Update-Status', s.updateStatus]]));
  $('update-install-btn').hidden = !s.update;
  put($('storage'), st, () => !st ? h('p', { class: 'muted' }, 'Noch keine Angaben vom Server.') : [kv([
    ['Belegt', storageText(st)],
    ['', st.quota > 0 ? h('meter', { min: 0, max: st.quota, value: st.used }) : ''],
    ['Grundspeicher', st.base ? fmtBytes(st.base) : ''],
    ['Gültig bis', st.validUntil && fmtDate(st.validUntil)],
    ['Nächster Ablauf', st.nextExpiry && fmtDate(st.nextExpiry)]]),
  (st.packages || []).length && table(['Paket', 'Gültig bis', 'Aktiv', 'Herkunft'],
    st.packages.map(p => [fmtBytes(p.bytes), fmtDate(p.validUntil), p.active ? 'ja' : 'nein', p.source || '–']))]);
  $('shop').hidden = !s.shop;
}
const table = (head, rows) => h('table', null, h('thead', null, h('tr', null, head.map(t => h('th', null, t)))),
  h('tbody', null, rows.map(r => h('tr', null, r.map(c => h('td', null, c))))));

// ---------- Beitrittsanfragen ----------
function requestCard(q) {
  const rights = select(RIGHTS, 'write');
  const decide = (action, label, ok) => btn(label, call('decide', () => ({ folder: q.folderId, install: q.installId, action, rights: rights.value }), ok));
  return h('div', { class: 'card request' },
    h('div', null, h('strong', null, q.pcLabel || q.pcName || 'Unbekannter PC'),
      q.pcName && q.pcName !== q.pcLabel ? ' (' + q.pcName + ')' : '',
      ' möchte dem Ordner „', h('strong', null, q.folderName || '?'), '“ beitreten', q.at ? ' – ' + fmtDate(q.at) : ''),
    h('div', null, 'Fingerabdruck – bitte mit dem anderen PC vergleichen:'),
    h('div', { class: 'fp' }, q.fingerprint || '(kein Fingerabdruck übermittelt)'),
    h('div', { class: 'actions' }, h('label', null, 'Rechte ', rights),
      decide('accept', 'Annehmen', 'Anfrage angenommen.'), decide('decline', 'Ablehnen', 'Anfrage abgelehnt.'),
      decide('block', 'Sperren', 'PC gesperrt.')));
}

// ---------- Ordner ----------
function renderFolders(list) {
  const box = $('folders');
  $('folders-empty').hidden = list.length > 0;
  const seen = new Set();
  list.forEach((f, i) => {
    let c = cards.get(f.id);
    if (!c) cards.set(f.id, c = folderCard(f.id, f.icon));
    c.update(f);
    seen.add(f.id);
    // Nur verschieben, wenn nötig: ein verschobenes Element verliert den Eingabefokus.
    if (box.children[i] !== c.el) box.insertBefore(c.el, box.children[i] || null);
  });
  for (const [id, c] of cards) if (!seen.has(id)) { c.el.remove(); cards.delete(id); }
}

function folderCard(id, icon) {
  let f = null;
  const title = h('h3'), info = h('div'), activity = h('div', { class: 'muted' }), code = h('div'), members = h('div'), trash = h('div');
  const nameIn = h('input', { type: 'text', class: 'rename' });
  const [it, ic] = String(icon || '').split('-');
  const typeSel = select(ICON_TYPES, ICON_TYPES.some(x => x[0] === it) ? it : null);
  const colSel = select(ICON_COLORS, ICON_COLORS.some(x => x[0] === ic) ? ic : null);
  const deskBtn = btn('Desktop-Verknüpfung anlegen', call('folder/desktop', { id }, 'Desktop-Verknüpfung angelegt.'));
  const rmBtn = btn('', async () => {
    const owner = f.role === 'owner', n = '„' + (f.localName || f.name) + '“';
    if (!confirm(owner ? 'Ordner ' + n + ' für alle löschen?\nAlle Mitglieder verlieren den Zugriff.'
      : 'Ordner ' + n + ' verlassen?\nDieser PC gleicht den Ordner danach nicht mehr ab.')) return;
    if (await api('folder/remove', { id })) showMsg(owner ? 'Ordner gelöscht.' : 'Ordner verlassen.');
  });
  async function loadTrash() {
    const r = await api('folder/trash', { id });
    if (!r) return;
    const items = r.items || [];
    trash.replaceChildren(h('h3', null, 'Papierkorb'), items.length ? h('ul', { class: 'plain' }, items.map(x => {
      const li = h('li', null, h('strong', null, x.path || x.pathId), ' ', h('small', null, 'gelöscht am ' + fmtDate(x.deletedAt)), ' ');
      // Der Server führt die Datei im Papierkorb, bis der nächste Abgleich sie wieder hochgeladen hat.
      li.append(btn('Wiederherstellen', async () => {
        if (await api('folder/restore', { id, pathId: x.pathId })) { showMsg('„' + (x.path || x.pathId) + '“ wiederhergestellt.'); li.remove(); }
      }));
      return li;
    })) : h('p', { class: 'muted' }, 'Der Papierkorb ist leer.'));
  }
  const el = h('div', { class: 'card folder', id: 'folder-' + id }, title, info, activity, code,
    h('div', { class: 'actions' }, btn('Öffnen', call('folder/open', { id })), btn('Papierkorb anzeigen', loadTrash), deskBtn, rmBtn),
    h('div', { class: 'actions' }, h('label', null, 'Neuer Name ', nameIn), btn('Umbenennen', async () => {
      const name = nameIn.value.trim();
      if (!name) return fail('Bitte einen neuen Namen eingeben.');
      if (await api('folder/rename', { id, name })) { nameIn.value = ''; showMsg('Ordner umbenannt.'); }
    })),
    h('div', { class: 'actions' }, h('label', null, 'Symbol ', typeSel), h('label', null, 'Farbe ', colSel), btn('Symbol setzen',
      call('folder/icon', () => ({ id, type: typeSel.value, color: colSel.value }), 'Symbol geändert.'))),
    members, trash);

  function showCode(c) {
    put(code, c, () => c && [h('span', null, 'Einladungscode: '), h('strong', { class: 'code' }, c), ' ', btn('Neuer Code', async () => {
      const r = await api('folder/newcode', { id });
      if (r && r.code) { showCode(r.code); showMsg('Neuer Einladungscode erstellt.'); }
    })]);
  }
  function update(nf) {
    f = nf;
    const shown = f.localName || f.name;
    put(title, [f.name, f.localName], () => [shown, f.name && f.name !== shown && h('small', null, ' (' + f.name + ')')]);
    put(info, [f.localPath, f.status, f.role, f.rights, f.owner, f.storage], () => kv([
      ['Ordner auf diesem PC', f.localPath || '–'],
      ['Status', STATE[f.status] || f.status || '–'],
      ['Rechte', f.role === 'owner' ? 'Besitzer' : RIGHT[f.rights] || '–'],
      ['Besitzer-PC', f.owner],
      ['Speicherplatz', storageText(f.storage)]]));
    put(activity, f.activity, () => {
      const t = activityText(f.activity), e = f.activity && f.activity.error;
      return [t && 'Abgleich: ' + t, e && h('div', { class: 'err' }, 'Fehler: ' + e)];
    });
    showCode(f.code);
    put(members, [f.members, f.role], renderMembers);
    deskBtn.hidden = !f.desktopLink;
    rmBtn.textContent = f.role === 'owner' ? 'Für alle löschen' : 'Ordner verlassen';
  }
  function renderMembers() {
    const ms = f.members || [], old = {};
    members.querySelectorAll('input').forEach(i => { old[i.dataset.install] = i.value; }); // Getipptes bleibt erhalten
    return ms.length && [h('h3', null, 'Mitglieder'), h('ul', { class: 'plain' }, ms.map(m => {
      const label = m.pcLabel || m.name || m.pcName || '?', alias = h('input', { type: 'text', placeholder: 'Eigener Name für diesen PC', size: 24, value: old[m.installId] || '' });
      alias.dataset.install = m.installId;
      const li = h('li', { class: 'member' }, h('strong', null, label),
        m.pcName && m.pcName !== label ? ' (' + m.pcName + ')' : '', m.isMe && ' – dieses Gerät', m.isOwner && ' – Besitzer', h('br'),
        h('small', null, ['Rechte: ' + (RIGHT[m.rights] || m.rights || '–'), 'Status: ' + (STATE[m.status] || m.status || '–'),
          m.lastSeen && 'zuletzt gesehen ' + fmtDate(m.lastSeen), m.blockedTries > 0 && 'abgewiesene Zugriffsversuche: ' + m.blockedTries]
          .filter(Boolean).join(' · ')), h('br'));
      if (f.role === 'owner' && !m.isOwner) {
        const rs = select(RIGHTS, m.rights);
        rs.addEventListener('change', () => act(rs, async () => {
          if (!await call('member', { folder: f.id, install: m.installId, action: 'rights', rights: rs.value }, 'Rechte geändert.')()) rs.value = m.rights;
        }));
        li.append(h('label', null, 'Rechte ', rs), btn('Entfernen', async () => {
          if (confirm('PC „' + label + '“ aus dem Ordner entfernen?') &&
            await api('member', { folder: f.id, install: m.installId, action: 'remove' })) showMsg('PC entfernt.');
        }), ' ');
      }
      li.append(alias, btn('Name festlegen', async () => {
        if (await call('pcname', { install: m.installId, name: alias.value.trim() }, 'Name festgelegt.')()) alias.value = '';
      }));
      return li;
    }))];
  }
  return { el, update };
}

// ---------- Protokoll ----------
async function loadLog() {
  const r = await api('log');
  if (!r) return;
  const items = r.items || []; // neueste zuerst
  $('log-body').replaceChildren(...(items.length ? items.map(x => h('tr', null, h('td', { class: 'nw' }, fmtDate(x.utc)),
    h('td', null, KIND[x.kind] || x.kind || ''), h('td', null, x.folder || ''), h('td', null, x.text || '')))
    : [h('tr', null, h('td', { colSpan: 4, class: 'muted' }, 'Keine Einträge.'))]));
}

// ---------- Einstellungen ----------
function fillSettings(st) {
  for (const k of SETTINGS) {
    const el = $('set-' + k);
    if (el.type === 'checkbox') el.checked = !!st[k];
    else if (st[k] != null) el.value = st[k];
  }
}
async function saveSettings() {
  const data = {};
  for (const k of SETTINGS) {
    const el = $('set-' + k);
    data[k] = el.type === 'checkbox' ? el.checked : el.type === 'number' ? parseInt(el.value, 10) : el.value;
    if (Number.isNaN(data[k])) return fail('Bitte in den Zahlenfeldern ganze Zahlen eingeben.');
  }
  if (await api('settings', data)) {
    settingsDirty = false;
    seqSettings = seqSent; // ältere, noch laufende Statusabfragen überschreiben das Formular nicht
    applyTheme(data.theme);
    showMsg('Einstellungen gespeichert.');
  }
}

// ---------- Sicherung ----------
function download(name, b64) {
  const bin = atob(b64), u8 = new Uint8Array(bin.length);
  for (let i = 0; i < bin.length; i++) u8[i] = bin.charCodeAt(i);
  const url = URL.createObjectURL(new Blob([u8], { type: 'application/octet-stream' }));
  const a = h('a', { href: url, download: name || 'DALNOZO-Transfer-Sicherung.dalnozo' });
  document.body.append(a);
  a.click();
  a.remove();
  setTimeout(() => URL.revokeObjectURL(url), 60000);
}
async function doExport(mode) {
  const r = await api('export', { password: $('export-pw1').value, password2: $('export-pw2').value, mode });
  if (!r) return;
  $('export-pw1').value = $('export-pw2').value = '';
  if (mode) download(r.name, r.data);
  $('export-result').textContent = mode ? 'Sicherung „' + r.name + '“ wird heruntergeladen.' : 'Sicherung gespeichert: ' + (r.path || '');
  showMsg('Sicherung erstellt.');
}
function fileBase64(file) {
  return new Promise((ok, no) => {
    const r = new FileReader();
    r.onload = () => ok(String(r.result).replace(/^[^,]*,/, ''));
    r.onerror = () => no(r.error || new Error('Die Datei konnte nicht gelesen werden.'));
    r.readAsDataURL(file);
  });
}
async function doImport(data) {
  if (await api('import', Object.assign({ password: $('import-pw').value }, data))) {
    $('import-pw').value = '';
    showMsg('Sicherung wiederhergestellt.');
  }
}

// ---------- Speicherplatz ----------
function renderProducts() {
  $('shop-products').replaceChildren(products.length ? table(['Paket', 'Größe', 'Laufzeit', 'Preis'],
    products.map(p => [p.name || 'Paket ' + p.id, fmtBytes(p.bytes), p.period || '–', p.price_cents != null ? fmtEuro(p.price_cents) : '–']))
    : h('p', { class: 'muted' }, 'Zurzeit keine Angebote.'));
  $('order-product').replaceChildren(...products.map(p => h('option', { value: String(p.id) }, (p.name || 'Paket ' + p.id) + (p.price_cents != null ? ' – ' + fmtEuro(p.price_cents) : ''))));
  pickProduct();
}
function pickProduct() {
  const p = products.find(x => String(x.id) === $('order-product').value);
  if (!p) return;
  $('order-period').value = p.period != null ? p.period : '';
  $('order-price').value = p.price_cents != null ? p.price_cents : '';
}

// ---------- Navigation ----------
function openSection(id, highlight) {
  document.querySelectorAll('section.hl').forEach(s => s.classList.remove('hl'));
  if (highlight) $(id).classList.add('hl');
  $(id).scrollIntoView({ block: 'start' });
}
function openPage() {
  if (page === 'import') { openSection('sec-add', true); $('create-name').focus({ preventScroll: true }); }
  else if (page && $('sec-' + page)) openSection('sec-' + page);
}

// ---------- Verdrahtung ----------
function init() {
  const q = new URLSearchParams(location.hash.slice(1));
  token = q.get('t') || '';
  page = q.get('p') || '';
  applyTheme('system');
  document.querySelectorAll('select.drive').forEach(s => {
    s.append(h('option', { value: '' }, 'kein Laufwerksbuchstabe'));
    for (let c = 71; c <= 90; c++) s.append(h('option', { value: String.fromCharCode(c) }, String.fromCharCode(c) + ':'));
  });
  // Anker-Links nur scrollen lassen: die Adresse mit dem Zugriffs-Token bleibt unverändert.
  document.querySelectorAll('a[href^="#sec-"]').forEach(a => a.addEventListener('click', ev => {
    ev.preventDefault();
    openSection(a.getAttribute('href').slice(1), a.id === 'goto-restore');
  }));
  $('msg-close').addEventListener('click', () => { $('msg').hidden = true; });

  onClick('quit-btn', async () => {
    if (!confirm('DALNOZO-Transfer beenden?\nDanach werden keine Ordner mehr abgeglichen, bis das Programm wieder gestartet wird.') || !await api('quit')) return;
    stopped = true;
    clearInterval(timer);
    document.body.replaceChildren(h('main', null, h('h1', null, 'DALNOZO-Transfer wurde beendet.'), h('p', { class: 'muted' }, 'Dieses Fenster kann geschlossen werden.')));
  });
  onClick('sync-btn', call('sync', null, 'Abgleich gestartet.'));
  onClick('refresh-btn', () => loadStatus('refresh'));
  onClick('create-btn', async () => {
    const name = val('create-name');
    if (!name) return fail('Bitte einen Namen für den Ordner eingeben.');
    if (await api('folder/create', { name, drive: $('create-drive').value })) { $('create-name').value = ''; showMsg('Ordner „' + name + '“ angelegt.'); }
  });
  onClick('join-btn', async () => {
    const code = val('join-code');
    if (!code) return fail('Bitte den Einladungscode eingeben.');
    const r = await api('join', { code, name: val('join-name'), localName: val('join-localname'), drive: $('join-drive').value });
    if (!r) return;
    const t = r.status === 'pending' ? 'Anfrage gesendet – wartet auf Freigabe' : 'Beitritt: ' + (STATE[r.status] || r.status || 'erledigt');
    $('join-result').textContent = t;
    $('join-code').value = '';
    showMsg(t);
  });
  onClick('import-btn', async () => {
    const file = $('import-file').files[0];
    if (!file) return fail('Bitte zuerst eine Sicherungsdatei auswählen.');
    // Das Programm nimmt höchstens 1 000 000 Byte an; Base64 macht die Datei um ein Drittel größer.
    if (file.size > 740000) return fail('Die Datei ist zu groß zum Hochladen – bitte „Datei auswählen (Dialog)“ verwenden.');
    await doImport({ data: await fileBase64(file) });
  });
  onClick('import-dialog-btn', () => doImport({}));
  onClick('log-btn', loadLog);

  const form = $('settings-form');
  form.addEventListener('input', () => { settingsDirty = true; });
  form.addEventListener('change', () => { settingsDirty = true; });
  form.addEventListener('submit', ev => { ev.preventDefault(); act($('settings-save'), saveSettings); });

  onClick('export-download-btn', () => doExport('download'));
  onClick('export-save-btn', () => doExport(''));
  onClick('backup-now-btn', async () => {
    const r = await api('backup/now');
    if (r) showMsg($('backup-now-result').textContent = 'Gesichert: ' + (r.path || ''));
  });
  // Versionen, Neuerungen und Stand zeigt der Status unter „Update“.
  onClick('update-check-btn', async () => { const r = await api('update/check'); if (r) showMsg(r.status); });
  onClick('update-install-btn', call('update/install', null, 'Update gestartet – der Stand erscheint unter „Update-Status“.'));

  onClick('voucher-btn', async () => {
    const code = val('voucher-code');
    if (!code) return fail('Bitte den Gutschein-Code eingeben.');
    const r = await api('redeem', { code });
    if (!r) return;
    const t = 'Gutschein eingelöst: ' + Number(r.added || 0).toLocaleString('de-DE') + ' MB mehr Speicherplatz' +
      (r.validUntil ? ', gültig bis ' + fmtDate(r.validUntil) : '') + '.';
    $('voucher-result').textContent = t;
    $('voucher-code').value = '';
    showMsg(t);
  });
  onClick('shop-load-btn', async () => {
    const r = await api('shop/products');
    if (!r) return;
    products = (Array.isArray(r) ? r : r.products || []).filter(p => p && typeof p === 'object');
    renderProducts();
  });
  $('order-product').addEventListener('change', pickProduct);
  onClick('shop-code-btn', async () => {
    const email = val('shop-email');
    if (!email) return fail('Bitte die E-Mail-Adresse eingeben.');
    await call('shop/code', { email }, 'Der Code wurde an ' + email + ' gesendet.')();
  });
  onClick('shop-verify-btn', async () => {
    if (!await api('shop/verify', { email: val('shop-email'), code: val('shop-code') })) return;
    if (!$('order-email').value) $('order-email').value = val('shop-email');
    showMsg('E-Mail-Adresse bestätigt.');
  });
  $('order-form').addEventListener('submit', ev => {
    ev.preventDefault();
    act($('order-btn'), async () => {
      if (!$('order-product').value) return fail('Bitte zuerst die Angebote laden und ein Paket wählen.');
      if (!$('order-consent').checked) return fail('Bitte der Bestellung zustimmen.');
      const d = { product: $('order-product').value, consent: 'true' };
      for (const [k, id] of [['period', 'period'], ['priceCents', 'price'], ['firstName', 'first'], ['lastName', 'last'], ['company', 'company'],
        ['street', 'street'], ['zip', 'zip'], ['city', 'city'], ['email', 'email']]) d[k] = val('order-' + id);
      const r = await api('shop/order', d);
      if (!r) return;
      $('order-result').textContent = 'Bestellung: ' + ([r.status, r.message].filter(x => x != null && x !== '').join(' – ') || JSON.stringify(r));
      showMsg('Bestellung gesendet.');
    });
  });

  if (!token) return fail('Bitte DALNOZO-Transfer über das Symbol neben der Uhr öffnen.');
  loadStatus().then(openPage);
  loadLog();
  timer = setInterval(() => {
    if (polling || stopped) return;
    polling = true;
    loadStatus().finally(() => { polling = false; });
  }, 3000);
}

init();
