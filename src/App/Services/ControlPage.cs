namespace ProtonReplay.App.Services;

/// <summary>
/// The page the REST server serves on <c>/</c>.
/// </summary>
/// <remarks>
/// One page, phone-width. The state sits at its top: how many seconds the card holds, the clip
/// count, and what is on air. Below it are the event button, the last-seconds buttons and the
/// marks. Every action is big and labelled.
/// </remarks>
internal static class ControlPage
{
    /// <summary>The page itself.</summary>
    public const string Html = """
                               <!doctype html>
                               <html lang="en">
                               <head>
                               <meta charset="utf-8">
                               <meta name="viewport" content="width=device-width, initial-scale=1, viewport-fit=cover">
                               <title>PROTON Replay</title>
                               <style>
                                 :root { color-scheme: dark; --bg:#141418; --panel:#1c1c20; --line:#2c2c33; --text:#e8e8ea;
                                         --dim:#8a8a93; --blue:#2f7dd8; --red:#b4382f; }
                                 * { box-sizing: border-box; }
                                 body { margin:0; padding:16px; background:var(--bg); color:var(--text);
                                        font:15px/1.45 -apple-system, system-ui, sans-serif; }
                                 h1 { font-size:17px; margin:0 0 12px; font-weight:600; }
                                 .state { background:var(--panel); border:1px solid var(--line); border-radius:8px;
                                          padding:10px 12px; margin-bottom:16px; font-variant-numeric:tabular-nums; }
                                 .dim { color:var(--dim); } .bad { color:#e8835a; }
                                 fieldset { border:1px solid var(--line); border-radius:8px; margin:0 0 16px; padding:12px; }
                                 legend { color:var(--dim); font-size:12px; text-transform:uppercase; letter-spacing:.08em; padding:0 6px; }
                                 .row { display:flex; gap:8px; flex-wrap:wrap; }
                                 button { flex:1 1 auto; min-width:72px; min-height:46px; font-size:15px; color:var(--text);
                                          background:#26262c; border:1px solid var(--line); border-radius:8px; cursor:pointer; }
                                 button:active { background:#34343c; }
                                 button.wide { flex-basis:100%; min-height:72px; font-size:19px; font-weight:600;
                                               background:var(--blue); border-color:#3f8ee8; }
                                 button.out { background:var(--red); border-color:#c9473d; }
                                 #said { min-height:20px; margin-top:6px; font-size:13px; color:var(--dim); }
                               </style>
                               </head>
                               <body>
                               <h1>PROTON Replay</h1>
                               <div class="state" id="state">…</div>

                               <fieldset>
                                 <legend>Event</legend>
                                 <div class="row"><button class="wide" id="event">EVENT — cut around now</button></div>
                                 <div id="said"></div>
                                 <div class="dim" style="font-size:12px;margin-top:8px" id="window"></div>
                               </fieldset>

                               <fieldset>
                                 <legend>Last seconds</legend>
                                 <div class="row" id="lasts"></div>
                               </fieldset>

                               <fieldset>
                                 <legend>Marks</legend>
                                 <div class="row">
                                   <button data-mark="in">IN</button>
                                   <button class="out" data-mark="out">OUT</button>
                                   <button data-mark="toggle">IN / OUT</button>
                                 </div>
                               </fieldset>

                               <script>
                               const token = new URLSearchParams(location.search).get('token') || '';
                               const auth = token ? { 'Authorization': 'Bearer ' + token } : {};
                               const $ = id => document.getElementById(id);

                               async function call(path, body) {
                                 const options = { method: body ? 'POST' : 'GET', headers: { ...auth } };
                                 if (body) { options.headers['Content-Type'] = 'application/json'; options.body = JSON.stringify(body); }
                                 return (await fetch(path, options)).json();
                               }

                               function show(state) {
                                 $('state').innerHTML = state.ready
                                   ? `<b>${state.buffer_seconds.toFixed(1)} s</b> held <span class="dim">· ${state.clips} clip(s)`
                                     + ` · ${state.on_air ? 'replay' : 'live'} on air</span>`
                                     + (state.last_event ? `<br><span class="dim">${state.last_event}</span>` : '')
                                   : '<span class="bad">No card</span>';
                                 const sign = v => (v >= 0 ? '+' : '') + v.toFixed(1);
                                 $('window').textContent = `An event that says nothing else cuts ${sign(state.from_seconds)} s`
                                   + ` to ${sign(state.to_seconds)} s around itself. Whatever sends the events decides;`
                                   + ` the clap trigger has its own page for that.`;
                               }

                               function report(result) {
                                 $('said').className = result.ok ? '' : 'bad';
                                 $('said').textContent = result.message;
                               }

                               $('event').addEventListener('click', async () => report(await call('/api/event', { name: 'event' })));
                               for (const seconds of [1, 2, 5, 10, 20]) {
                                 const button = document.createElement('button');
                                 button.textContent = seconds + ' s';
                                 button.addEventListener('click', async () => report(await call('/api/clip', { seconds })));
                                 $('lasts').appendChild(button);
                               }
                               for (const button of document.querySelectorAll('[data-mark]'))
                                 button.addEventListener('click', async () => report(await call('/api/mark/' + button.dataset.mark, {})));

                               async function refresh() { try { show(await call('/api/state')); } catch (e) { } }
                               refresh();
                               setInterval(refresh, 1000);
                               </script>
                               </body>
                               </html>
                               """;
}
