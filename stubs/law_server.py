#!/usr/bin/env python3
"""Stand-in for the three servers 律师办 talks to, for running it on Linux: the firm's web site
(AppInfo.SiteRoot), the AI recognition service (ai.json base_url = <site>/ai; images read by tesseract)
and the tracking search page BaiduShot captures (https://www.baidu.com/s?wd=NO, HTTPS on a second port,
certificate made by openssl). Standard library only; every answer is computed from data/law.json and
the files under data/user_data/<firm>/.
Usage: law_server.py [--port N] [--search-port N] [--data DIR] [--ready-file F] [--sessions F]  (0 = a free port;
the ready file gets "<site port> <search port>" once both listen; the sessions file keeps sign-ins across restarts)."""
import argparse, base64, datetime as dt, email.utils, html, json, mimetypes, os, re, secrets, shutil
import ssl, subprocess, sys, tempfile, threading, time, urllib.parse as up
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
A = None                       # parsed arguments
STARTED = time.time()
SESS = {}                      # session id -> username (kept in --sessions F)
READ = {}                      # username -> ids of notifications read
_db = {'mt': None, 'd': None}
_lock = threading.Lock()
mimetypes.add_type('application/vnd.openxmlformats-officedocument.wordprocessingml.document', '.docx')


def db():
    """law.json, reloaded when it changes, with indexes of contracts, clients and proceedings."""
    p = os.path.join(A.data, 'law.json')
    mt = os.stat(p).st_mtime
    with _lock:
        if _db['mt'] != mt:
            d = json.load(open(p, encoding='utf-8'))
            d['C'], d['K'], d['P'] = {}, {}, {}
            for c in d['contracts']:
                d['C'][c['id']] = c
                for k in c['clients']:
                    k['contract'] = c; d['K'][k['id']] = k
                    for pr in k['procs']:
                        pr['client'] = k; d['P'][pr['id']] = pr
            _db.update(mt=mt, d=d)
        return _db['d']


def save_sessions():
    if A.sessions:
        with _lock:
            with open(A.sessions + '.tmp', 'w') as f: json.dump(SESS, f)
            os.replace(A.sessions + '.tmp', A.sessions)


def firm_dir(d): return os.path.join(A.data, 'user_data', d['firm']['id'])


def due_date(v):
    if isinstance(v, int): return dt.date.today() + dt.timedelta(days=v)
    return dt.date.fromisoformat(v)


def user(d, name): return next((u for u in d['users'] if name in (u['username'], u['name'])), None)
def can_manage(u): return u['role'] in ('director', 'firm_admin', 'team_leader')
def is_boss(u): return u['role'] in ('director', 'firm_admin')


def my_procs(d, u):
    return [p for p in d['P'].values() if is_boss(u) or u['name'] in p.get('lawyers', [])]


def deadlines(d, u):
    """The user's open deadlines, each with its date and the lists it belongs to."""
    ids = {p['id'] for p in my_procs(d, u)}
    t = dt.date.today(); out = []
    for x in d['deadlines']:
        if x['proc_id'] not in ids or x.get('done'): continue
        day = due_date(x['due']); n = (day - t).days; k = x['kind']
        lists = []
        if k == 'verify': lists.append('verify')
        elif n < 0 and k == 'deadline': lists.append('overdue')
        elif n == 0: lists.append('today')
        if k == 'hearing' and n >= 0: lists.append('hearings')
        p = d['P'][x['proc_id']]
        out.append(dict(proc_id=p['id'], title=x['title'], case=p['case'] + ' · ' + p['name'], due=day.isoformat(),
                        kind=k, days=n, lists=lists))
    return sorted(out, key=lambda e: e['due'])


def counts(ds):
    return {k: sum(1 for x in ds if (k if k != 'soon' else 'hearings') in x['lists'] and (k != 'soon' or x['days'] <= 7))
            for k in ('overdue', 'today', 'soon', 'verify')}


def walk(d, tree):
    """Files under user_data/<firm>/<tree>, as manifest entries (rel to tree, sizes and mtimes from disk)."""
    base = os.path.join(firm_dir(d), tree); out = []
    for dp, dn, fn in os.walk(base):
        dn.sort()
        for f in sorted(fn):
            full = os.path.join(dp, f); st = os.stat(full)
            rel = os.path.relpath(full, base).replace(os.sep, '/')
            out.append(dict(rel=rel, path='user_data/%s/%s/%s' % (d['firm']['id'], tree, rel), size=st.st_size,
                            mtime=int(st.st_mtime), tree=tree + '/' + rel))
    return out


def manifest(pid, name, files):
    return dict(ok=True, proc=dict(id=pid, name=name), count=len(files), total=sum(f['size'] for f in files),
                files=[{k: f[k] for k in ('rel', 'path', 'size', 'mtime')} for f in files])


def notes(d, u):
    up_ = time.time() - STARTED
    return sorted([n for n in d['notifications'] if n.get('to', '*') in ('*', u['username'])
                   and up_ >= n.get('show_after', 0)], key=lambda n: -n['id'])


def is_read(d, u, n): return n.get('read') or n['id'] in READ.get(u['username'], set())


def human(n): return '%d B' % n if n < 1024 else '%.1f KB' % (n / 1024) if n < 1 << 20 else '%.1f MB' % (n / (1 << 20))


def fmt_time(t): return dt.datetime.fromtimestamp(t).strftime('%Y-%m-%d %H:%M')
E = lambda s: html.escape(str(s), quote=True)
Q = lambda s: up.quote(s, safe='')

# ------------------------------------------------------------------ OCR and the AI answers
def ocr(img):
    """Text that tesseract reads in the image bytes, with the spaces it puts between Chinese characters removed."""
    with tempfile.NamedTemporaryFile(suffix='.png') as f:
        f.write(img); f.flush()
        try:
            r = subprocess.run(['tesseract', f.name, 'stdout', '-l', 'chi_sim+eng'], capture_output=True, timeout=80)
            t = r.stdout.decode('utf-8', 'replace')
        except Exception as e:
            sys.stderr.write('tesseract failed: %s\n' % e); return ''
    t = t.replace('：', ':').replace('〈', '（').replace('〉', '）')
    cjk = r'[\u3000-\u303f\u4e00-\u9fff\uff00-\uffef]'
    t = re.sub(r'(?<=%s)[ \t]+(?=%s)' % (cjk, cjk), '', t)
    t = re.sub(r'[ \t]*:[ \t]*', ':', t)
    return re.sub(r'\((?=[\u4e00-\u9fff])', '（', re.sub(r'(?<=[\u4e00-\u9fff])\)', '）', t))


def grab(t, labels):
    """The rest of the line after the first of the labels that the text has ("寄件人:张律师" -> "张律师")."""
    for lab in labels:
        m = re.search(r'(?:^|[^\u4e00-\u9fff])' + lab + r'[ \t]*:?[ \t]*([^\n]*\S)', t, re.M)
        if m: return m.group(1).strip()
    return ''


COURIERS = [('EMS', 'EMS'), ('邮政', 'EMS'), ('顺丰', '顺丰'), ('中通', '中通'), ('圆通', '圆通'), ('韵达', '韵达'), ('京东', '京东')]


def track_no(t):
    v = re.sub(r'[^A-Za-z0-9]', '', grab(t, ['运单号', '快递单号', '邮件号', '查询单号', '面单号', '单号']))
    m = re.search(r'[A-Za-z]{2}\d{9}[A-Za-z]{2}|\d{10,20}', v) or re.search(
        r'(?<![A-Za-z0-9])([A-Za-z]{2}\d{9}[A-Za-z]{2}|\d{10,20})(?![A-Za-z0-9])', t)
    return m.group(0) if m else ''


def courier(t):
    s = grab(t, ['快递公司', '承运商', '快递']) + '\n' + t
    return next((c for k, c in COURIERS if k in s), '')


def slip_fields(t, d):
    """MailAiCore.OcrPrompt: tracking number, courier, sender, recipient and remark by their labels."""
    s, r = grab(t, ['寄件人', '发件人', '寄件方']), grab(t, ['收件人', '收件方'])
    fn = d['firm']['name']
    kind = 'mailing' if fn in s else ('delivery' if fn in r else '')
    return {'tracking_no': track_no(t), 'courier': courier(t) if t.strip() else '', 'sender': s, 'recipient': r,
            'remark': grab(t, ['备注', '内件品名', '内件', '品名', '物品']), 'kind': kind}


def query_fields(t):
    """MailAiCore.QueryPrompt: the tracking state as the search page's text tells it."""
    if not t.strip(): return dict.fromkeys(['查询单号', '快递公司', '是否签收', '签收方式', '签收时间', '是否有退回拒收', '最新轨迹', '问题'], '')
    none = re.search(r'未找到|没有查到|暂无物流', t)
    state = grab(t, ['状态'])
    track = grab(t, ['最新轨迹'])
    if not track:
        m = re.search(r'\d{4}-\d\d-\d\d \d\d:\d\d[^\n]*', t); track = m.group(0) if m else ''
    signed = '是' if '已签收' in t else ('否' if state or track else '未知')
    return {'查询单号': track_no(t), '快递公司': courier(t), '是否签收': signed, '签收方式': grab(t, ['签收方式']),
            '签收时间': grab(t, ['签收时间']), '是否有退回拒收': '是' if re.search('退回|拒收', t) else '否',
            '最新轨迹': track[:80], '问题': '没有查到物流信息' if none else ('无' if state or track else '其他')}


def ai_answer(d, body):
    msgs = body.get('messages') or []
    text, imgs = '', []
    for m in msgs:
        c = m.get('content')
        for part in (c if isinstance(c, list) else [{'type': 'text', 'text': c or ''}]):
            if part.get('type') == 'text': text += part.get('text') or ''
            elif part.get('type') == 'image_url':
                u = (part.get('image_url') or {}).get('url', '')
                if u.startswith('data:') and ',' in u: imgs.append(base64.b64decode(u.split(',', 1)[1]))
    t = '\n'.join(ocr(i) for i in imgs)
    if 'tracking_no' in text: ans = slip_fields(t, d)
    elif '是否签收' in text: ans = query_fields(t)
    else: ans = {'text': t.strip()}
    return json.dumps(ans, ensure_ascii=False)

# ------------------------------------------------------------------ HTML
CSS = ('body{margin:0;font:14px "Noto Sans CJK SC",sans-serif;color:#1e293b;background:#f1f5f9}.sidebar{position:fixed;top:0;bottom:0;width:200px;'
       'background:#0f172a}.sidebar b{display:block;padding:16px;color:#fff}.sidebar a{display:block;padding:8px 16px;color:#cbd5e1;text-decoration:none}'
       '.sidebar a.on{background:#1e40af}.topbar{margin-left:200px;background:#fff;display:flex;justify-content:space-between;padding:14px 20px}'
       '.main-wrapper{margin-left:200px;padding:20px}.card{background:#fff;border-radius:8px;padding:6px 18px;margin-bottom:16px}'
       'table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #e2e8f0;padding:6px;text-align:left}'
       '.n{display:inline-block;width:120px;margin:10px 12px 10px 0;padding:10px;background:#eff6ff}.n b{display:block;font-size:24px}'
       '.red{color:#dc2626}.green{color:#16a34a}.yellow{color:#ca8a04}.muted{color:#64748b}')
NAV = [('个人工作台', '/dashboard', ''), ('专注工作台', '/workspace', ''), ('日历与待办', '/calendar', ''), ('全局案件中心', '/cases', ''),
       ('物流查签中心', '/logistics', ''), ('文书与模板智库', '/documents_center', ''), ('足迹与常办', '/recent_workspace', ''),
       ('已归档卷宗', '/archived_cases', ''), ('回收站', '/recycle_bin', ''), ('消息中心', '/notifications', ''),
       ('团队与权限', '/manage_users', 'manage'), ('全景数据大屏', '/saas_overview', 'boss'), ('资金台账大屏', '/finance_dashboard', 'boss'),
       ('离线同步(网页)', '/cache-manager', ''), ('系统教程', '/tutorial', '')]
TITLES = {p: n for n, p, _ in NAV}


def layout(d, u, title, body, path=''):
    nav = ''.join('<a href="%s"%s>%s</a>' % (p, ' class="on"' if p == path else '', n) for n, p, perm in NAV
                  if u and (not perm or (perm == 'manage' and can_manage(u)) or (perm == 'boss' and is_boss(u))))
    who = ('%s（%s） · <a href="/logout">退出</a>' % (E(u['name']), E(u['role']))) if u else '未登录'
    return ('<!DOCTYPE html><html lang="zh-CN"><head><meta charset="utf-8"><title>%s - 律师办</title><style>%s</style></head><body>'
            '<div class="sidebar"><b>律师办 · %s</b>%s</div><div class="topbar"><span>%s</span><span>%s</span></div>'
            '<div class="main-wrapper">%s</div></body></html>') % (E(title), CSS, E(d['firm']['name']), nav, E(title), who, body)


def card(h, body): return '<div class="card">%s%s</div>' % ('<h3>%s</h3>' % h if h else '', body)
def nums(kv): return ''.join('<span class="n">%s<b>%s</b></span>' % x for x in kv)


def table(head, rows):
    return '<table><tr>%s</tr>%s</table>' % (''.join('<th>%s</th>' % h for h in head),
                                             ''.join('<tr>%s</tr>' % ''.join('<td>%s</td>' % c for c in r) for r in rows) or
                                             '<tr><td colspan="%d" class="muted">（无）</td></tr>' % len(head))


def file_list(files):
    rows = [('<a class="file-link" data-path="%s" href="/api/preview_file?path=%s">%s</a>' % (E(f['tree']), Q(f['path']), E(f['rel'])),
             human(f['size']), fmt_time(f['mtime']), '<a href="/download_file?path=%s&amp;action=download">下载</a>' % Q(f['path'])) for f in files]
    return table(['文件', '大小', '修改时间', ''], rows)


def plink(p): return '<a href="/proceeding/%d">%s · %s</a>' % (p['id'], E(p['case']), E(p['name']))


def dl_rows(items):
    lab = lambda x: ('yellow', '待核实') if x['kind'] == 'verify' else ('red', '超期 %d 天' % -x['days']) if x['days'] < 0 else (
        ('yellow', '今天') if x['days'] == 0 else ('', '%d 天后' % x['days']))
    return table(['日期', '事项', '案件', ''], [(x['due'], E(x['title']), '<a href="/proceeding/%d">%s</a>' % (x['proc_id'], E(x['case'])),
                                             '<span class="%s">%s</span>' % lab(x)) for x in items])


def mail_rows(d, mails, picks=False):
    col = {'已签收': 'green', '已退回': 'red'}
    rows = [[E(m[k]) for k in ('no', 'courier', 'sender', 'recipient', 'remark', 'sent')] + ['<span class="%s">%s</span>' % (
        col.get(m['state'], 'yellow'), E(m['state'])), plink(d['P'][m['proc_id']]) if m.get('proc_id') in d['P'] else ''] for m in mails]
    if picks: rows = [['<input type="checkbox" class="mail-pick" value="%s">' % E(m['no'])] + r + ['<button onclick="q(\'%s\')">查签</button>' % E(m['no'])]
                      for m, r in zip(mails, rows)]
    head = ['单号', '快递', '寄件人', '收件人', '备注/内件', '寄出', '状态', '程序']
    return table((['<input type="checkbox" id="mailPickAll">'] + head + ['']) if picks else head, rows)


LOGI_JS = r'''<script>
var $=function(i){return document.getElementById(i);},picks=function(){return document.querySelectorAll('.mail-pick:checked');};
function upd(){$('pickCount').textContent=picks().length;}
$('mailPickAll').addEventListener('change',function(e){document.querySelectorAll('.mail-pick').forEach(function(c){c.checked=e.target.checked;});upd();});
document.querySelectorAll('.mail-pick').forEach(function(c){c.addEventListener('change',upd);});
function esc(s){return String(s==null?'':s).replace(/[&<>"]/g,function(c){return '&#'+c.charCodeAt(0)+';';});}
function run(out,go,show){if(!window.LawBridge){out.innerHTML='<span class="red">请在律师办客户端内使用</span>';return Promise.resolve();}
 return go().then(function(r){var o;try{o=typeof r==='string'?JSON.parse(r):r;}catch(e){o={error:String(r)};}
  out.innerHTML=o.error?'<span class="red">失败：'+esc(o.error)+'</span>':show(o);},function(e){out.innerHTML='<span class="red">'+esc(e&&e.message||e)+'</span>';});}
$('slipFile').addEventListener('change',function(e){var f=e.target.files[0],out=$('ocrOut'),rd=new FileReader();if(!f)return;
 rd.onload=function(){$('slipImg').src=rd.result;out.className='';out.innerHTML='识别中…';
  run(out,function(){return LawBridge.call('OcrImage',rd.result,'mailing');},function(o){if(o.tracking_no)$('trackNo').value=o.tracking_no;
   return '<table>'+[['单号','tracking_no'],['快递','courier'],['寄件人','sender'],['收件人','recipient'],['备注/内件','remark']].map(function(k){
    return '<tr><th>'+k[0]+'</th><td>'+esc(o[k[1]])+'</td></tr>';}).join('')+'</table><p class="'+esc(o.status)+'">'+(o.msg?esc(o.msg):'识别完整')+'</p>';});};
 rd.readAsDataURL(f);});
function q(no){no=(no||$('trackNo').value).trim();var out=$('queryOut');if(!no){out.textContent='请输入单号';return Promise.resolve();}
 $('trackNo').value=no;out.innerHTML='正在查询 '+esc(no)+' …';
 return run(out,function(){return LawBridge.call('QueryTracking',no);},function(o){return '<p><b>'+esc(no)+'</b> <span class="'+({ok:'green',abnormal:'red'}[o.status]||'yellow')+'">'+esc(o.msg)+
  '</span></p><details><summary>识别原文</summary><pre>'+esc(o.raw)+'</pre></details>'+(o.shotBase64?'<img src="'+o.shotBase64+'" style="max-width:100%">':'');});}
function qPicked(){var p=Promise.resolve();picks().forEach(function(c){p=p.then(function(){return q(c.value);});});}
</script>'''

LOGIN_HTML = ('<div class="card" style="max-width:360px;margin:60px auto"><h2>系统登录</h2>%s<form method="post" action="/login">'
              '<input type="hidden" name="next" value="%s"><p>用户名<br><input type="text" name="username" autofocus></p>'
              '<p>密码<br><input type="password" name="password"></p><p><button type="submit">登录</button></p></form></div>')

# ------------------------------------------------------------------ the site
class Site(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    server_version = 'LawStub/1.0'

    def log_message(self, fmt, *a):
        if A.verbose: sys.stderr.write('%s %s\n' % (self.address_string(), fmt % a))

    def send(self, code, body, ctype='text/html; charset=utf-8', headers=()):
        b = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(code)
        self.send_header('Content-Type', ctype); self.send_header('Content-Length', str(len(b)))
        self.send_header('Cache-Control', 'no-store')
        for k, v in headers: self.send_header(k, v)
        self.end_headers()
        if self.command != 'HEAD': self.wfile.write(b)

    def js(self, obj, code=200): self.send(code, json.dumps(obj, ensure_ascii=False, separators=(',', ':')), 'application/json; charset=utf-8')
    def redirect(self, to, headers=()): self.send(302, '', headers=[('Location', to)] + list(headers))

    def me(self, d):
        m = re.search(r'(?:^|;\s*)lawsid=([\w-]+)', self.headers.get('Cookie', ''))
        return user(d, SESS.get(m.group(1), '\0')) if m else None

    def do_HEAD(self): self.route()
    def do_GET(self): self.route()
    def do_POST(self): self.route()

    def body(self):
        n = int(self.headers.get('Content-Length') or 0)
        return self.rfile.read(n) if n else b''

    def route(self):
        try:
            self._route()
        except (BrokenPipeError, ConnectionResetError):
            pass
        except Exception as e:
            import traceback; traceback.print_exc()
            try: self.send(500, 'server error: %s' % E(e), 'text/plain; charset=utf-8')
            except Exception: pass

    def _route(self):
        d = db(); u0 = up.urlsplit(self.path); path = up.unquote(u0.path); qs = dict(up.parse_qsl(u0.query))
        if path.startswith('/ai/') or path == '/ai': return self.ai(d, path)
        if path == '/login':
            if self.command == 'POST':
                f = dict(up.parse_qsl(self.body().decode('utf-8', 'replace')))
                u = user(d, f.get('username', '').strip())
                if u and u['password'] == f.get('password', ''):
                    sid = secrets.token_urlsafe(24); SESS[sid] = u['username']; save_sessions()
                    nxt = f.get('next') or '/dashboard'
                    return self.redirect(up.quote(nxt, safe="/?&=%:;,+@#") if nxt.startswith('/') and not nxt.startswith('//') else '/dashboard',
                                         [('Set-Cookie', 'lawsid=%s; Path=/; Max-Age=2592000; HttpOnly; SameSite=Lax' % sid)])
                return self.send(200, layout(d, None, '系统登录', LOGIN_HTML % ('<p class="red">用户名或密码错误</p>', E(f.get('next', '')))))
            return self.send(200, layout(d, None, '系统登录', LOGIN_HTML % ('', E(qs.get('next', '')))))
        if path == '/logout':
            m = re.search(r'lawsid=([\w-]+)', self.headers.get('Cookie', ''))
            if m: SESS.pop(m.group(1), None); save_sessions()
            return self.redirect('/login', [('Set-Cookie', 'lawsid=; Path=/; Max-Age=0')])
        if path == '/api/desktop/version': return self.js(d['version'])
        if path == '/download': return self.download_page(d)
        u = self.me(d)
        if not u:                           # no session: the login page, for pages and APIs alike
            return self.redirect('/login?next=' + Q(self.path))
        if path in ('/', ''): return self.redirect('/dashboard')
        if path.startswith('/api/') or path == '/download_file': return self.api(d, u, path, qs)
        return self.page(d, u, path, qs)

    # ---------------------------------------------------------------- JSON APIs
    def api(self, d, u, path, qs):
        if path == '/api/desktop/badges':
            return self.js(dict(ok=True, **counts(deadlines(d, u)), ts=dt.datetime.now().strftime('%H:%M'), user=u['name'], role=u['role'],
                                firm=d['firm']['id'], can_manage_users=can_manage(u)))
        if path == '/api/desktop/notifications':
            ns = notes(d, u); after = int(qs.get('after_id') or 0)
            return self.js(dict(ok=True, max_id=max([n['id'] for n in ns] or [0]), unread=sum(1 for n in ns if not is_read(d, u, n)),
                                items=[{k: n.get(k, '') for k in ('id', 'title', 'content', 'actor', 'url')} for n in ns if n['id'] > after]))
        m = re.match(r'/api/notifications/read/(\d+)$', path)
        if m and self.command == 'POST':
            READ.setdefault(u['username'], set()).add(int(m.group(1))); return self.js(dict(ok=True))
        if path == '/api/my_deadlines':
            ds = deadlines(d, u)
            pick = lambda k: [{x: e[x] for x in ('proc_id', 'title', 'case', 'due')} for e in ds if k in e['lists']]
            return self.js(dict(ok=True, overdue=pick('overdue'), today=pick('today'), hearings=pick('hearings'), verify=pick('verify')))
        m = re.match(r'/api/desktop/manifest(_contract|_client|_contract_public)?/(\d+)$', path)
        if m:
            kind, i = m.group(1) or '', int(m.group(2))
            o = {'': d['P'], '_client': d['K']}.get(kind, d['C']).get(i)
            if not o: return self.js(dict(ok=False, msg='not found'), 404)
            tree = o['public'] if kind == '_contract_public' else o['folder']
            name = o.get('no') and (o['no'] + ' ' + o['title']) or (o['case'] + ' · ' + o['name'] if kind == '' else o['name'])
            return self.js(manifest(i, name, walk(d, tree)))
        if path == '/api/desktop/files_by_procs':
            ps = [d['P'][int(i)] for i in re.findall(r'\d+', qs.get('ids', '')) if int(i) in d['P']]
            return self.js(dict(ok=True, procs={str(p['id']): dict(name=p['case'] + ' · ' + p['name'], files=manifest(0, '', walk(d, p['folder']))['files']) for p in ps}))
        if path == '/api/desktop/nodes':
            q = qs.get('q', '').strip().lower()
            hit = lambda *s: not q or any(q in (x or '').lower() for x in s)
            cs, ks = [], []
            for c in d['contracts']:
                kc = [k for k in c['clients'] if hit(k['name'], c['no'], c['title'])]
                if hit(c['no'], c['title'], *[k['name'] for k in c['clients']]):
                    cs.append(dict(id=c['id'], no=c['no'], clients=len(c['clients']), procs=sum(len(k['procs']) for k in c['clients'])))
                ks += [dict(id=k['id'], name=k['name'], contract=c['no'], procs=len(k['procs'])) for k in kc]
            return self.js(dict(ok=True, contracts=cs, clients=ks))
        if path in ('/api/preview_file', '/download_file'): return self.file(d, qs.get('path', ''), path == '/download_file')
        return self.js(dict(ok=False, msg='no such API: ' + path), 404)

    def file(self, d, p, attach):
        p = p.replace('\\', '/').strip('/')
        pre = 'user_data/%s/' % d['firm']['id']
        tree = p[len(pre):] if p.startswith(pre) else p
        parts = tree.split('/')
        full = os.path.join(firm_dir(d), *parts)
        if not tree or '..' in parts or p.startswith('user_data/') and not p.startswith(pre) or not os.path.isfile(full):
            return self.js(dict(ok=False, msg='文件不存在'), 404)
        st = os.stat(full); size = st.st_size
        tag = '"%x-%x"' % (size, int(st.st_mtime))
        name = os.path.basename(full)
        hd = [('ETag', tag), ('Last-Modified', email.utils.formatdate(st.st_mtime, usegmt=True)), ('Accept-Ranges', 'bytes'),
              ('Content-Disposition', "%s; filename*=UTF-8''%s" % ('attachment' if attach else 'inline', Q(name)))]
        ctype = mimetypes.guess_type(name)[0] or 'application/octet-stream'
        if ctype.startswith('text/'): ctype += '; charset=utf-8'
        start, end, code = 0, size - 1, 200
        m = re.match(r'bytes=(\d*)-(\d*)$', (self.headers.get('Range') or '').strip())
        if m and (m.group(1) or m.group(2)):
            if m.group(1): start, end = int(m.group(1)), min(int(m.group(2) or size - 1), size - 1)
            else: start = max(0, size - int(m.group(2)))
            if start > end or start >= size:
                return self.send(416, '', 'text/plain', [('Content-Range', 'bytes */%d' % size)])
            code = 206; hd.append(('Content-Range', 'bytes %d-%d/%d' % (start, end, size)))
        self.send_response(code)
        for h in hd + [('Content-Type', ctype), ('Content-Length', str(end - start + 1)), ('Cache-Control', 'private, no-cache')]:
            self.send_header(*h)
        self.end_headers()
        if self.command == 'HEAD': return
        with open(full, 'rb') as f:
            f.seek(start); self.wfile.write(f.read(end - start + 1))

    # ---------------------------------------------------------------- AI service
    def ai(self, d, path):
        path = re.sub(r'^/ai(/v1)?', '', path)
        if self.headers.get('Authorization', '') != 'Bearer ' + d['ai']['key']:
            return self.js({'error': {'message': 'Incorrect API key provided.', 'type': 'authentication_error', 'code': 'invalid_api_key'}}, 401)
        if path == '/models' and self.command in ('GET', 'HEAD'):
            return self.js({'object': 'list', 'data': [{'id': m, 'object': 'model', 'owned_by': 'law-stub'} for m in d['ai']['models']]})
        if path == '/chat/completions' and self.command == 'POST':
            try: body = json.loads(self.body() or b'{}')
            except ValueError: return self.js({'error': {'message': 'invalid JSON body', 'type': 'invalid_request_error'}}, 400)
            content = ai_answer(d, body)
            return self.js({'id': 'chatcmpl-' + secrets.token_hex(8), 'object': 'chat.completion', 'created': int(time.time()),
                            'model': body.get('model') or d['ai']['models'][0],
                            'choices': [{'index': 0, 'message': {'role': 'assistant', 'content': content}, 'finish_reason': 'stop'}],
                            'usage': {'prompt_tokens': 0, 'completion_tokens': len(content), 'total_tokens': len(content)}})
        return self.js({'error': {'message': 'unknown endpoint ' + path, 'type': 'invalid_request_error'}}, 404)

    # ---------------------------------------------------------------- pages
    def download_page(self, d):
        v = d['version']; s = v.get('setup')
        body = '<div class="card"><h2>律师办 桌面客户端 %s</h2><p>%s</p><p>%s</p></div>' % (
            E(v['version']), E(v.get('notes', '')), '<a href="%s">下载安装包</a>' % E(s) if s else '<span class="muted">当前没有可下载的安装包。</span>')
        self.send(200, layout(d, self.me(d), '下载客户端', body, '/download'))

    def page(self, d, u, path, qs):
        P, ds = d['P'], deadlines(d, u)
        out = lambda t, *cards, code=200: self.send(code, layout(d, u, t, ''.join(card(*c) for c in cards), path))
        lis = lambda xs: '<ul>%s</ul>' % (''.join('<li>%s</li>' % x for x in xs) or '<li class="muted">（无）</li>')
        tot = lambda fs: '%d 个，%s' % (len(fs), human(sum(f['size'] for f in fs)))
        m = re.match(r'/(proceeding|contract_detail|client_detail)/(\d+)$', path)
        if m:
            kind, i = m.group(1), int(m.group(2))
            o = {'proceeding': P, 'client_detail': d['K'], 'contract_detail': d['C']}[kind].get(i)
            if not o: return out('未找到', ('', '没有这个记录。'), code=404)
            fs = walk(d, o['folder'])
            if kind == 'proceeding':
                k = o['client']; c = k['contract']
                return out(o['case'] + ' · ' + o['name'], ('', (
                    '<h2>%s · %s</h2><p>案号：%s　法院/机构：%s　承办：%s　状态：%s</p><p>合同：<a href="/contract_detail/%d">%s</a>　客户：<a href="/client_detail/%d">%s</a></p>'
                    '<p><button id="localFolderBtn" type="button" onclick="alert(folderRelPath)">📂 打开本地文件夹</button> <span class="muted">%s</span></p>'
                    '<script>var folderRelPath = %s;</script>') % (E(o['case']), E(o['name']), E(o['case_no']), E(o['court']), E('、'.join(o.get('lawyers', []))),
                    '已归档' if o.get('status') == 'archived' else '进行中', c['id'], E(c['no']), k['id'], E(k['name']), E(o['folder']),
                    json.dumps(o['folder'], ensure_ascii=False))), ('期限与开庭', dl_rows([x for x in ds if x['proc_id'] == i])),
                    ('卷宗文件（%s）' % tot(fs), file_list(fs)), ('邮寄记录', mail_rows(d, [x for x in d['mails'] if x.get('proc_id') == i])))
            if kind == 'client_detail':
                return out(o['name'], ('', '<h2>%s</h2><p>合同：<a href="/contract_detail/%d">%s</a></p>%s' % (
                    E(o['name']), o['contract']['id'], E(o['contract']['no']), lis(plink(p) for p in o['procs']))), ('客户材料（%s）' % tot(fs), file_list(fs)))
            return out(o['no'], ('', '<h2>%s %s</h2><p>签约：%s　律师费：¥%s　已收：¥%s</p>%s' % (
                E(o['no']), E(o['title']), E(o['signed']), format(o['fee'], ','), format(o['paid'], ','),
                lis('<a href="/client_detail/%d">%s</a>：%s' % (k['id'], E(k['name']), '　'.join(plink(p) for p in k['procs'])) for k in o['clients']))),
                ('合同公共材料', file_list(walk(d, o['public']))), ('全部卷宗（%s）' % tot(fs), file_list(fs)))
        if path in ('/manage_users', '/saas_overview', '/finance_dashboard') and not (is_boss(u) or path == '/manage_users' and can_manage(u)):
            return out(TITLES[path], ('', '<span class="red">无权访问此页面。</span>'), code=403)
        if path == '/dashboard':
            return out('个人工作台', ('', nums(zip(['超期', '今日到期', '7 天内开庭', '待核实'], counts(ds).values()))),
                       ('待办', dl_rows([x for x in ds if x['lists'] and x['days'] <= 7])),
                       ('未读消息', lis('<a href="%s">%s</a> <span class="muted">%s · %s</span>' % (E(x['url']), E(x['title']), E(x['actor']), E(x['content']))
                                     for x in notes(d, u) if not is_read(d, u, x))))
        if path == '/workspace':
            return out('专注工作台', ('今天要处理', dl_rows([x for x in ds if set(x['lists']) & {'overdue', 'today', 'verify'}])),
                       ('我的程序', lis(plink(p) for p in my_procs(d, u) if p.get('status') != 'archived')))
        if path == '/calendar': return out('日历与待办', ('', dl_rows(ds)))
        if path == '/cases':
            q = qs.get('q', '').strip()
            rows = [('<a href="/contract_detail/%d">%s</a> %s' % (c['id'], E(c['no']), E(c['title'])), '<a href="/client_detail/%d">%s</a>' % (k['id'], E(k['name'])),
                     plink(p), E(p['court']), '已归档' if p.get('status') == 'archived' else '进行中')
                    for c in d['contracts'] for k in c['clients'] for p in k['procs'] if q in ' '.join([c['no'], c['title'], k['name'], p['case'], p['name'], p['case_no']])]
            return out('全局案件中心', ('', '<form><input type="search" name="q" placeholder="搜索合同/客户/案件" value="%s"> <button>搜索</button></form>' % E(q)),
                       ('', table(['合同', '客户', '程序', '法院/机构', '状态'], rows)))
        if path == '/logistics':
            return out('物流查签中心', ('邮寄记录', '<p>已选 <b id="pickCount">0</b> 条 <button type="button" onclick="qPicked()">查签选中</button></p>' + mail_rows(d, d['mails'], True)),
                       ('上传快递单截图识别', '<input type="file" id="slipFile" accept="image/*"> <img id="slipImg" style="max-height:120px;vertical-align:top">'
                        '<div id="ocrOut" class="muted">选择快递单图片后自动识别单号、寄件人、收件人、备注。</div>'),
                       ('单号查签', '<input type="text" id="trackNo" placeholder="输入快递单号"> <button type="button" onclick="q()">查签</button><div id="queryOut"></div>' + LOGI_JS))
        if path == '/documents_center':
            fs = walk(d, d['templates']); return out('文书与模板智库', ('文书模板（%d）' % len(fs), file_list(fs)))
        if path in ('/recent_workspace', '/cache-manager'):
            rows = sorted(((max([f['mtime'] for f in fs] or [0]), p, fs) for p in (my_procs(d, u) if path == '/recent_workspace' else P.values())
                           for fs in [walk(d, p['folder'])]), key=lambda r: -r[0])
            return out(TITLES[path], ('', table(['程序', '文件', '最近更新', ''], [(plink(p), tot(fs), fmt_time(t) if t else '—',
                       '<a href="/api/desktop/manifest/%d">清单</a>' % p['id']) for t, p, fs in rows])))
        if path == '/archived_cases':
            return out('已归档卷宗', ('', lis('%s · %s' % (plink(p), E(p['case_no'])) for p in P.values() if p.get('status') == 'archived')))
        if path == '/recycle_bin':
            return out('回收站', ('', table(['文件', '原位置', '删除人', '删除时间'], [[E(x[k]) for k in ('name', 'from', 'by', 'deleted')] for x in d.get('recycle_bin', [])])))
        if path == '/notifications':
            return out('消息中心', ('', table(['', '标题', '内容', '来自', ''], [(
                '' if is_read(d, u, x) else '<b class="red">●</b>', '<a href="%s">%s</a>' % (E(x['url']), E(x['title'])), E(x['content']), E(x['actor']),
                '' if is_read(d, u, x) else '<button onclick="fetch(\'/api/notifications/read/%d\',{method:\'POST\'}).then(function(){location.reload()})">标为已读</button>' % x['id'])
                for x in notes(d, u)])))
        if path == '/manage_users':
            return out('团队与权限', ('', table(['登录名', '姓名', '角色'], [(E(x['username']), E(x['name']), E(x['role'])) for x in d['users']])))
        if path == '/saas_overview':
            fs = walk(d, '.'); st = {}
            for x in d['mails']: st[x['state']] = st.get(x['state'], 0) + 1
            return out('全景数据大屏', ('', nums([('合同', len(d['C'])), ('客户', len(d['K'])), ('程序', len(P)), ('进行中', sum(p.get('status') != 'archived' for p in P.values())),
                                              ('文件', len(fs)), ('卷宗容量', human(sum(f['size'] for f in fs)))])), ('邮件状态', table(['状态', '件数'], sorted(st.items()))))
        if path == '/finance_dashboard':
            cs = d['contracts']; f3 = lambda c: (c['fee'], c['paid'], c['fee'] - c['paid'])
            rows = [['<a href="/contract_detail/%d">%s</a>' % (c['id'], E(c['no'])), E(c['title'])] + [format(v, ',') for v in f3(c)] for c in cs]
            return out('资金台账大屏', ('', table(['合同', '名称', '律师费', '已收', '未收'], rows + [['<b>合计</b>', ''] + [format(sum(f3(c)[j] for c in cs), ',') for j in range(3)]])))
        if path == '/tutorial': return out('系统教程', ('', '<ol>%s</ol>' % ''.join('<li>%s</li>' % E(x) for x in d.get('tutorial', []))))
        out('页面不存在', ('', '没有这个页面：' + E(path)), code=404)


# ------------------------------------------------------------------ the search page (HTTPS)
class Search(Site):
    def setup(self):
        self.request.settimeout(30); self.request.do_handshake()   # in this thread, not in the accept loop
        super().setup()

    def _route(self):
        d = db(); u0 = up.urlsplit(self.path); no = dict(up.parse_qsl(u0.query)).get('wd', '').strip()
        if u0.path not in ('/s', '/'): return self.send(404, 'not found', 'text/plain')
        m = next((x for x in d['mails'] if x['no'] == no), None)
        if m:
            res = ''.join('<div>%s：%s</div>' % (k, E(v)) for k, v in [('运单号', no), ('快递公司', m['courier']), ('状态', m['state']), ('签收方式', m['way']),
                          ('签收时间', m['time']), ('最新轨迹', ' '.join(m['track'][0]) if m['track'] else '')] if v)
            res += '<div>物流轨迹</div>' + ''.join('<div style="font-size:24px">%s　%s</div>' % (E(t), E(s)) for t, s in m['track'])
        else: res = '<div>运单号：%s</div><div>未找到该单号的物流信息</div>' % E(no) if no else '<div>请输入快递单号</div>'
        self.send(200, ('<!DOCTYPE html><html><head><meta charset="utf-8"><title>%s_百度搜索</title></head><body style="margin:0;font-family:sans-serif">'
                        '<div style="padding:18px 40px;border-bottom:1px solid #ddd;font-size:22px">百度 <input value="%s" style="font-size:20px;width:420px"> '
                        '<button style="font-size:20px">百度一下</button></div><div style="margin:24px 30px;padding:20px 28px;border:2px solid #ccc;width:1150px;'
                        'font-size:30px;line-height:1.75"><b>快递查询结果</b>%s</div></body></html>') % (E(no), E(no), res))


def main():
    global A
    ap = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    for a in ('--port', '--search-port'): ap.add_argument(a, type=int, default=0)
    ap.add_argument('--data', default=os.path.join(HERE, 'data')); ap.add_argument('--ready-file'); ap.add_argument('--sessions'); ap.add_argument('-v', '--verbose', action='store_true')
    A = ap.parse_args(); db()
    if A.sessions and os.path.exists(A.sessions): SESS.update(json.load(open(A.sessions)))
    site, search = ThreadingHTTPServer(('127.0.0.1', A.port), Site), ThreadingHTTPServer(('127.0.0.1', A.search_port), Search)
    tmp = tempfile.mkdtemp(); key, crt = tmp + '/key.pem', tmp + '/cert.pem'
    try:                          # a self-signed certificate for the search page, made at start
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', crt, '-days', '30', '-subj',
                        '/CN=www.baidu.com', '-addext', 'subjectAltName=DNS:www.baidu.com,IP:127.0.0.1'], check=True, capture_output=True)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); ctx.load_cert_chain(crt, key)
    finally: shutil.rmtree(tmp, ignore_errors=True)
    search.socket = ctx.wrap_socket(search.socket, server_side=True, do_handshake_on_connect=False)
    ports = (site.server_address[1], search.server_address[1])
    if A.ready_file:
        with open(A.ready_file + '.tmp', 'w') as f: f.write('%d %d\n' % ports)
        os.replace(A.ready_file + '.tmp', A.ready_file)
    print('site http://127.0.0.1:%d  search https://127.0.0.1:%d  data %s' % (ports + (A.data,)), flush=True)
    threading.Thread(target=search.serve_forever, daemon=True).start()
    site.serve_forever()


if __name__ == '__main__':
    main()
