// 本机控制台：列出 Endpoints/*.cs 的每个接口，执行并显示 JSON 结果；写操作带会话令牌 X-Sys-Token；
// 202 的后台任务按 …/job/{id} 轮询到结束。
'use strict';

const ROUTES = [
  ['核心', 'GET /api/health', 'GET /api/session', 'GET /api/info'],
  ['授权', 'GET /api/license/state', 'GET /api/license/status', 'GET /api/license/reinstall-advice', 'GET /api/license/guard',
    ['POST /api/license/import', { text: '' }]],
  ['安全', 'GET /api/security/logs', 'POST /api/security/logs/clear', 'GET /api/security/admin', 'GET /api/security/autostart',
    'POST /api/security/autostart/toggle'],
  ['反馈', 'GET /api/feedback/status', 'GET /api/feedback/report', 'GET /api/feedback/export',
    ['POST /api/feedback/config', { enabled: false, endpoint: '' }], ['POST /api/feedback/submit', { category: 'sugestoes', rating: 5, text: '' }],
    'POST /api/feedback/upload', 'POST /api/feedback/clear'],
  ['多机', 'GET /api/fleet/summary'],
  ['系统盘瘦身', 'GET /api/cleanup/scan', 'POST /api/cleanup/scan/start', ['POST /api/cleanup/run', { includeRecycleBin: false, recycleToBin: true }],
    ['POST /api/cleanup/run/start', { includeRecycleBin: false, recycleToBin: true }], 'GET /api/cleanup/job/{id}', 'DELETE /api/cleanup/job/{id}'],
  ['一键清理', ['POST /api/oneclean/start', { tier: 'simple' }], 'POST /api/oneclean/preview/start', 'GET /api/oneclean/history',
    ['POST /api/oneclean/rollback/start', { sessionId: '' }], ['POST /api/oneclean/backup/purge/start', { all: true }],
    'GET /api/oneclean/job/{id}', 'DELETE /api/oneclean/job/{id}'],
  ['传输任务', 'GET /api/transfer/job/{id}', 'DELETE /api/transfer/job/{id}'],
  ['备份', 'GET /api/backup/sources', ['POST /api/backup/run', { source: '', targetRoot: '' }], ['POST /api/backup/run/start', { source: '', targetRoot: '' }]],
  ['软件缓存与安装包', 'GET /api/cache/scan', ['POST /api/cache/clean/start', { paths: null, onlyStale: true, staleDays: 30, toBin: true }],
    'GET /api/packages/scan', ['POST /api/packages/clean/start', { paths: [], recycleToBin: true }]],
  ['软件搬家', 'GET /api/move/apps', 'GET /api/move/candidates', 'GET /api/move/list', ['POST /api/move/run', { source: '', targetParent: '' }],
    ['POST /api/move/run/start', { source: '', targetParent: '' }], ['POST /api/move/undo', { source: '' }]],
  ['加速', 'GET /api/boost/startup', ['POST /api/boost/startup/toggle', { name: '', source: '', enabled: false }], 'POST /api/boost/startup/recommended',
    'GET /api/boost/power', 'POST /api/boost/power/high', 'GET /api/boost/visual', 'POST /api/boost/visual/best', 'GET /api/boost/changes',
    ['POST /api/boost/undo', { kind: '' }]],
  ['诊断与体检', 'GET /api/diagnose/errors', 'GET /api/diagnose/dumps', 'GET /api/diagnose/report', 'GET /api/health/metrics', 'GET /api/health/history',
    'POST /api/health/snapshot', 'GET /api/optimize/checklist', ['POST /api/optimize/run', { dryRun: true }]],
  ['开机', 'GET /api/boot/last', 'GET /api/boot/durations', 'POST /api/boot/enable-log', 'GET /api/boot/phases', 'GET /api/boot/postload',
    'GET /api/boot/diagnose', 'POST /api/boot/restore', 'GET /api/boot/sampler', 'POST /api/boot/sampler/enable', 'POST /api/boot/sampler/disable',
    'GET /api/boot/trace', 'POST /api/boot/trace/measure'],
  ['服务', 'GET /api/services/auto', ['POST /api/services/toggle', { name: '', enabled: false, guard: false }], 'GET /api/services/revival',
    ['POST /api/services/revival/disable', { name: '' }], 'POST /api/services/revival/undo'],
  ['重装系统', 'GET /api/reinstall/readiness', 'GET /api/reinstall/plan', ['POST /api/reinstall/download/start', { optionId: '' }],
    'POST /api/reinstall/iso/build/start', 'GET /api/reinstall/job/{id}', 'POST /api/reinstall/job/{id}/cancel',
    ['POST /api/reinstall/upgrade/launch', { mode: '', dryRun: true }], ['POST /api/reinstall/iso/eject', { isoPath: '' }]],
  ['磁盘空间', ['POST /api/space/analyze/start', { all: false, drive: null }], 'GET /api/space/analyze/progress', 'GET /api/space/analyze/all',
    'GET /api/space/job/{id}', 'DELETE /api/space/job/{id}', ['POST /api/space/run', { key: '' }], ['POST /api/space/pagefile/move', { drive: '' }],
    'POST /api/space/pagefile/undo', ['POST /api/space/snapshot', { full: false, drive: null }], 'GET /api/space/snapshots',
    'DELETE /api/space/snapshots', 'DELETE /api/space/snapshots/{id}', 'GET /api/space/compare'],
  ['报告', 'GET /api/report/html', 'GET /api/report/watch', 'GET /api/report/effect', 'GET /api/report/safety', 'GET /api/report/evidence',
    'GET /api/storage/health'],
];

const $ = (id) => document.getElementById(id);
let token = '';
let selected = null;

async function call(method, url, body) {
  const init = { method, headers: {} };
  if (method !== 'GET') {
    init.headers['X-Sys-Token'] = token;
    if (body !== undefined) { init.headers['Content-Type'] = 'application/json'; init.body = body; }
  }
  const res = await fetch(url, init);
  const text = await res.text();
  let data = text;
  try { data = JSON.parse(text); } catch (_) { /* 非 JSON（如 HTML 报告）原样显示 */ }
  return { res, data };
}

function show(el, value) {
  el.textContent = typeof value === 'string' ? value : JSON.stringify(value, null, 2);
}

async function refreshLicense() {
  const { data } = await call('GET', '/api/license/state');
  if (data && typeof data === 'object') {
    const left = data.quotaLeft === -1 ? '不限' : data.quotaLeft;
    $('license').textContent = `授权：${data.state} · ${data.message || ''} · 全功能剩余 ${left} 次 · L2 体验 ${data.l2TrialDaysLeft} 天`;
  }
}

async function poll(url) {
  for (;;) {
    const { res, data } = await call('GET', url);
    show($('status'), { poll: url, http: res.status, state: data.state, percent: data.percent, phase: data.phase });
    // 每种任务快照都有 finishedAt：有值即已结束（完成、失败或取消）。
    if (!res.ok || data.finishedAt) {
      show($('result'), data);
      return;
    }
    await new Promise((r) => setTimeout(r, 1000));
  }
}

async function run() {
  if (!selected) return;
  const [method, template] = selected.split(' ');
  let url = template.replace('{id}', encodeURIComponent($('param').value.trim()));
  const q = $('query').value.trim();
  if (q) url += '?' + q;
  const raw = $('body').value.trim();
  $('denied').textContent = '';
  show($('status'), `${method} ${url} …`);
  const { res, data } = await call(method, url, method === 'GET' ? undefined : raw || '{}');
  show($('status'), `${method} ${url} → HTTP ${res.status}`);
  show($('result'), data);
  if (res.status === 403 && data && data.error) $('denied').textContent = `授权拒绝（${data.error}）：${data.riskHint}`;
  else if (res.status === 403 || res.status === 401) $('denied').textContent = (data && data.message) || `HTTP ${res.status}`;
  let u = res.status === 202 ? res.headers.get('Location') : null;
  // 重装系统的下载与生成 ISO 以 200 返回 jobId，轮询 /api/reinstall/job/{id}。
  if (!u && data && data.jobId && url.startsWith('/api/reinstall/')) u = '/api/reinstall/job/' + data.jobId;
  if (u) await poll(u);
  refreshLicense();
}

function select(route, body) {
  selected = route;
  $('current').textContent = route;
  $('body').value = body ? JSON.stringify(body, null, 2) : '';
}

function render() {
  const box = $('routes');
  for (const [group, ...items] of ROUTES) {
    const h = document.createElement('h2');
    h.textContent = group;
    box.appendChild(h);
    for (const item of items) {
      const [route, body] = Array.isArray(item) ? item : [item, null];
      const b = document.createElement('button');
      b.className = 'route';
      b.textContent = route;
      b.addEventListener('click', () => select(route, body));
      box.appendChild(b);
    }
  }
}

async function start() {
  render();
  $('run').addEventListener('click', run);
  const { data } = await call('GET', '/api/session');
  token = data.token;
  if (data.reportOnly) $('denied').textContent = '只读报告模式：写操作会被拒绝。';
  refreshLicense();
}

start();
