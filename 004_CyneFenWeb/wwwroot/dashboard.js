// Sign-in, sign-out and API calls of the two dashboards; the page that loads this defines refresh().
const $ = id => document.getElementById(id);
const say = msg => $('err').textContent = msg || '';
const show = signedIn => { $('login').hidden = signedIn; $('main').hidden = !signedIn; };

async function api(method, url, body) {
  const r = await fetch(url, {method, headers: body ? {'Content-Type': 'application/json'} : {}, body: body && JSON.stringify(body)});
  const text = await r.text();
  let data = null;
  try { data = text ? JSON.parse(text) : null; } catch {}
  if (r.ok) return data;
  if (r.status === 401 && !url.endsWith('/login')) show(false);
  const msg = data && (data.message ? [data.message, data.error].filter(Boolean).join(' - ') : data.title);
  throw new Error(msg || (r.status === 403 ? '권한이 없습니다.' : r.status === 401 ? '로그인이 필요합니다.' : text || `요청이 실패했습니다. (${r.status})`));
}

$('login').onsubmit = async e => {
  e.preventDefault();
  say('');
  try {
    await api('POST', '/api/auth/login', {username: $('user').value, password: $('pass').value});
    $('pass').value = '';
    show(true);
    refresh();
  } catch (err) { say(err.message); }
};

$('logout').onclick = async () => {
  say('');
  try { await api('POST', '/api/auth/logout'); } catch (e) { say(e.message); }
  show(false);
};

refresh();
setInterval(() => { if ($('login').hidden) refresh(); }, 3000);
