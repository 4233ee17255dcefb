// Stand-in for the EvvoVia portal, for running the till locally: its pages, kept to what the till reads.
using System.Globalization;
using System.Net;

namespace Portal;

static class Pages
{
    public static string Business { get; set; } = "Salon Aurora";
    static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
    static string Money(decimal d) => "$" + d.ToString("0.00", CultureInfo.InvariantCulture);

    static string Page(string title, User? u, string body) => $$"""
<!doctype html><html lang="en"><head><meta charset="utf-8"><title>{{title}}</title><style>
body{font:15px/1.45 system-ui,sans-serif;margin:0;background:#f4f1ee;color:#222} [hidden]{display:none!important}
header{background:#5b3a55;color:#fff;padding:10px 18px;display:flex;gap:16px} header b{font-size:18px;flex:1} header a{color:#fff}
main{max-width:980px;margin:18px auto;padding:0 18px} section{background:#fff;padding:4px 16px;margin-bottom:14px}
button{font:inherit;padding:6px 14px} .err{color:#a40000}
label{display:block;margin:8px 0 2px} h2{font-size:16px;margin:10px 0} .row,#posNewAppts{display:flex;flex-wrap:wrap;gap:10px;align-items:center;margin-bottom:12px}
#posNewAppts{align-items:start}
.card{border:1px solid #ccc;border-left:5px solid #5b3a55;padding:8px 12px;min-width:180px} .card.pay{border-left-color:#2f7d32}
.card>div:first-child{font-size:12px;text-transform:uppercase;color:#666} .card>div:nth-child(2){font-weight:600}
</style></head><body><header><b>{{H(Business)}}</b>{{(u == null ? "" : $"<span>Signed in as {H(u.Username)}</span><a href=\"/logout\">Sign out</a>")}}</header>
<main>{{body}}</main></body></html>
""";

    static string Box(string title, string html) => $"<section><h2>{title}</h2>{html}</section>";

    public static string Login(string? error, string method, string identifier, string next) => Page("Sign in", null, Box("Sign in", $$"""
{{(error == null ? "" : $"<p class=\"err\">{H(error)}</p>")}}<form action="/login" method="POST">
<label><input type="radio" name="method" id="method_username" value="username"{{(method == "email" ? "" : " checked")}}> Username</label>
<label><input type="radio" name="method" id="method_email" value="email"{{(method == "email" ? " checked" : "")}}> Email</label>
<label for="identifier" id="idLabel">Username</label><input id="identifier" name="identifier" value="{{H(identifier)}}">
<label for="password">Password</label><input id="password" name="password" type="password">
<label><input type="checkbox" name="remember" value="1"> Keep me signed in</label><input type="hidden" name="next" value="{{H(next)}}">
<p><button type="submit">Sign in</button> <a href="/forgot-password">Forgot password?</a></p></form>
<script>
// The identifier field follows the chosen method: an email address or a username.
const f = document.getElementById('identifier'), em = document.getElementById('method_email');
function follow() {
  document.getElementById('idLabel').textContent = em.checked ? 'Email' : 'Username';
  f.type = em.checked ? 'email' : 'text';
  f.placeholder = em.checked ? 'you@example.com' : 'Your username';
}
document.querySelectorAll('input[name="method"]').forEach(r => r.onchange = follow);
follow();
</script>
"""));

    public static string Forgot() => Page("Forgot password", null, Box("Forgot your password?", "<p>Ask the salon owner to reset it. <a href=\"/login\">Sign in</a></p>"));
    public static string Dashboard(User u) => Page("Dashboard", u, Box("Dashboard", "<p><a href=\"/artist/pos\">Open the till</a></p>"));
    public static string Popup() => Page("Pop-up", null, Box("Pop-up", "<p>A window the portal opened.</p><p><button onclick=\"window.close()\">Close</button></p>"));

    public static string Pos(User u, int? lastSale) => Page("Till", u, $$"""
<section data-last="{{(lastSale is int id ? $"/artist/receipt/{id}" : "")}}" id="waiting"><h2>Waiting</h2><div id="posNewAppts"></div><p id="empty" hidden>Nothing waiting.</p>
<div id="checkout" class="row" hidden><b id="coWho"></b><button id="coCash">Cash</button><button id="coCard">Card</button><button id="coCancel">Cancel</button></div></section>
<section><h2>Walk-in sale: Blow-dry $35.00</h2><div class="row"><button id="cashSale">Cash sale</button><button id="cardSale">Card sale</button>
<button id="print">Print receipt</button><button id="drawer">Open drawer</button></div></section>
<section><h2>More</h2><div class="row"><a href="https://example.org/">Supplier site</a>
<a href="/artist/popup" onclick="window.open('/artist/popup', 'pop', 'width=480,height=360'); return false">Open pop-up</a>
<a href="/login" onclick="window.open('/login', 'signin', 'width=480,height=560'); return false">Sign-in pop-up</a>
<button id="fs">Full screen</button></div></section><p id="note"></p>
<script>
const $ = id => document.getElementById(id), money = n => '$' + Number(n).toFixed(2);
let last = null, due = null, receipt = $('waiting').dataset.last;
// Only the till's WebView2 host hears these; in a plain browser they just show on the page.
function post(m) {
  window.chrome && window.chrome.webview && window.chrome.webview.postMessage(m);
  $('note').textContent = 'To the till: ' + m;
}
const api = (url, body) => fetch(url, {method: 'POST', headers: {'Content-Type': 'application/json'}, body: JSON.stringify(body || {})});
function el(tag, text) { const e = document.createElement(tag); e.textContent = text; return e; }
// A card keeps its element while it waits, as the till tells new cards from those it has seen by element.
let kept = new Map();
function draw(cards) {
  kept = new Map(cards.map(c => [c.kind + c.id, kept.get(c.kind + c.id) || card(c)]));
  $('posNewAppts').replaceChildren(...kept.values());
  $('empty').hidden = cards.length > 0;
}
function card(c) {
  const d = el('div', ''), pay = c.kind == 'pay', b = el('button', pay ? 'Check out ' + money(c.amount) : 'Accept');
  d.className = 'card ' + c.kind;
  if (pay) {
    d.append(el('div', 'Ready to pay'), el('div', c.customer), b);
    b.dataset.a = 'charge';
    b.onclick = () => { due = c; $('coWho').textContent = c.customer + ': ' + money(c.amount); $('checkout').hidden = false; };
  } else {
    d.append(el('div', 'New appointment'), el('div', c.customer), el('div', c.service), el('div', c.time), b);
    b.onclick = () => api('/artist/api/bookings/' + c.id + '/done').then(load);
  }
  return d;
}
// Redraw only on change, so a card the till is reading is not swapped out under it every 3 seconds.
async function load() {
  try {
    const r = await fetch('/artist/api/cards', {cache: 'no-store'});
    if (!(r.headers.get('content-type') || '').includes('json')) throw new Error('signed out?');
    const t = await r.text();
    if (t !== last) draw(JSON.parse(last = t));
  } catch (e) { $('note').textContent = 'Cannot load the waiting list: ' + e.message; }
}
async function sell(payment, cash) {
  const r = await api('/artist/api/sales', {payment, cash});
  if (!r.ok) return void ($('note').textContent = 'Sale failed: ' + r.status);
  receipt = (await r.json()).url;
  $('checkout').hidden = true; due = null;
  post('pos:sold:' + JSON.stringify({cash, url: location.origin + receipt}));
  load();
}
$('coCash').onclick = () => due && sell(due.id, true);
$('coCard').onclick = () => due && sell(due.id, false);
$('coCancel').onclick = () => $('checkout').hidden = !(due = null);
$('cashSale').onclick = () => sell(null, true);
$('cardSale').onclick = () => sell(null, false);
$('print').onclick = () => post('pos:print:' + JSON.stringify({url: location.origin + (receipt || '/artist/receipt-test')}));
$('drawer').onclick = () => post('pos:drawer');
$('fs').onclick = () => document.fullscreenElement ? document.exitFullscreen() : document.documentElement.requestFullscreen();
document.addEventListener('fullscreenchange', () => $('fs').textContent = document.fullscreenElement ? 'Exit full screen' : 'Full screen');
load();
setInterval(load, 3000);
</script>
""");

    // Sized in paper millimetres: 58 mm rolls print 48 mm wide, 80 mm rolls 72 mm.
    public static string Receipt(Sale s, string? print, bool test)
    {
        var paper = print == "58" ? 58 : 80;
        var rows = string.Concat(s.Lines.Select(l => $"<tr><td>{H(l.Name)}</td><td class=\"r\">{Money(l.Price)}</td></tr>"));
        return $$"""
<!doctype html><html lang="en"><head><meta charset="utf-8"><title>Receipt</title><style>
@page{margin:0} html,body{margin:0;padding:0;background:#fff;color:#000} body{width:{{(paper == 58 ? 48 : 72)}}mm;font:12px/1.35 monospace}
h1{font-size:15px;margin:0} h1,.c{text-align:center} p{margin:4px 0} table{width:100%;border-collapse:collapse} .r{text-align:right}
.t td{border-top:1px dashed #000;font-weight:bold}
</style></head><body data-receipt data-paper="{{paper}}"><h1>{{H(Business)}}</h1>{{(test ? "<p class=\"c\">*** TEST RECEIPT ***</p>" : "")}}
<p>Receipt {{(test ? "TEST" : "#" + s.Id)}}<br>{{s.When.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}}{{(s.Customer == null ? "" : "<br>" + H(s.Customer))}}</p>
<table>{{rows}}<tr class="t"><td>Total</td><td class="r">{{Money(s.Total)}}</td></tr></table>
<p>Paid by {{(s.Cash ? "cash" : "card")}}</p><p class="c">Thank you!</p></body></html>
""";
    }
}
