/*
 * Runs a small HTTP server on HttpListener that turns requests into calls on an IApiTarget and
 * returns the results as JSON. Start binds the port and launches a background loop that serves one
 * request at a time. Answer handles CORS preflight first, then the token check, then routes by
 * path. Query merges the query string and any JSON body into one case-insensitive map, which From,
 * To, Number and Text read typed arguments from. Dispose cancels, stops the listener so the
 * pending wait throws and the loop ends, then waits briefly for it.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProtonReplay.App.Services;

/// <summary>
/// HTTP control, so a Stream Deck button, a phone page or another PC can run
/// the replay without this window. Built straight on HttpListener. Browsers
/// may call it too (CORS open), and the root serves a button pad.
///
/// GET  /api/state           whether the rig is running, and the window an
///                           event cuts around
/// GET  /api/clip?seconds=5  clip the last seconds
///      ?seconds=5&name=awesome-volley
/// GET  /api/event?name=awesome-volley&from=-5&to=5&ago_ms=2500
///                           clip a window around an event; "before" and
///                           "after" may stand for "from" and "to"
/// GET  /api/mark/in /api/mark/out /api/mark/toggle
///
/// The clip and event calls take the same arguments as a JSON body too.
/// "ago_ms" says how long ago the event happened; 0, or no figure at all,
/// means right now.
/// </summary>
public sealed class ControlApi : IDisposable
{
    /// <summary>
    /// Every route except the page and preflight forwards to this target, and its result object
    /// becomes the JSON body.
    /// </summary>
    private readonly IApiTarget _target;
    /// <summary>
    /// Empty means no authorization is checked; the constructor turns null into empty.
    /// </summary>
    private readonly string _token;
    /// <summary>
    /// Set only when Start succeeds; Dispose waits on it.
    /// </summary>
    private Task? _loop;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Checked only between requests, so cancelling alone does not end a pending GetContextAsync;
    /// stopping the listener does that.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    public int Port { get; }

    /// <summary>
    /// False before Start, after a failed start, and after Dispose.
    /// </summary>
    public bool Running => _listener.IsListening;

    /// <summary>What stopped it from starting, for the status line. Empty when it runs.</summary>
    public string Problem { get; private set; } = "";

    public ControlApi(IApiTarget target, int port, string token)
    {
        _target = target;
        _token = token ?? "";
        Port = port;
        // The "+" host takes requests for any host name on this port; nothing listens until Start.
        _listener.Prefixes.Add($"http://+:{port}/");
    }

    public void Start()
    {
        try
        {
            _listener.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or PlatformNotSupportedException)
        {
            // Another program may hold the port it asked for. Not fatal: the
            // window still works, and the status line says why the control
            // page is gone rather than pretending it is there.
            Problem = $"port {Port}: {ex.Message}";
            // Returns without starting a loop, so Running stays false and Problem keeps the
            // reason.
            Log.Write($"api not started, {Problem}");
            return;
        }

        // The log says whether a token is required but never writes the token itself.
        Log.Write($"api listening on port {Port}{(_token.Length > 0 ? ", token required" : "")}");
        // Serve runs on the thread pool; the task is kept so Dispose can wait on it.
        _loop = Task.Run(Serve);
    }

    /// <summary>
    /// Answer runs synchronously before the next GetContextAsync, so requests are served strictly
    /// one after another and a slow target call holds up the rest.
    /// </summary>
    private async Task Serve()
    {
        while (!_stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // These exceptions come from a stopped or closed listener, which is what Dispose
                // causes, so the loop ends quietly.
                break;
            }

            try
            {
                Answer(context);
            }
            catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException)
            {
                // A client broke off mid-answer: nothing left to send it.
            }
            catch (Exception ex)
            {
                Log.Write($"api failed on {context.Request.RawUrl}: {ex.Message}");
                // Other failures are answered with 500 and the exception message; TrySend is used
                // because the response may already be partly written or closed.
                TrySend(context, 500, new ApiResult(false, ex.Message));
            }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        // Normalises the path: "/api/state/" becomes "/api/state", and "/" trims to an empty
        // string, which is set back to "/".
        var path = (request.Url?.AbsolutePath ?? "/").TrimEnd('/');
        if (path.Length == 0)
        {
            path = "/";
        }

        // A browser's preflight carries no token, and asks which headers and methods it may send.
        if (request.HttpMethod == "OPTIONS")
        {
            // Preflight is answered before the token check, because a browser sends it without the
            // Authorization header.
            context.Response.StatusCode = 204;
            context.Response.Headers["Access-Control-Allow-Origin"] = "*";
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            context.Response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type";
            context.Response.Close();
            return;
        }

        // The token also guards the page. Opening "/?token=abc" passes here, and the page script
        // then reads the same token from its own URL.
        if (_token.Length > 0 && !Allowed(request))
        {
            Send(context, 401, new ApiResult(false, "A token is needed: Authorization: Bearer <token>"));
            return;
        }

        // Matching is exact and case-sensitive, so "/API/state" falls to 404.
        switch (path)
        {
            case "/" or "/index.html":
                SendPage(context);
                break;

            case "/api/state":
                Send(context, 200, _target.State());
                break;

            case "/api/event":
            {
                var query = Query(context);
                // A missing window edge stays null and the target decides it. A missing or
                // unparsable ago_ms becomes 0. Example: "name=x&before=5&after=3" passes -5, 3, 0,
                // "x".
                var result = _target.ClipAroundEvent(From(query), To(query), Number(query, "ago_ms") ?? 0, Text(query, "name"));
                // 409 marks a call the target refused, as opposed to a bad path (404) or a crash
                // (500).
                Send(context, result.Ok ? 200 : 409, result);
                break;
            }

            case "/api/clip":
            {
                var query = Query(context);
                // Seconds falls back to 5.0 when it is absent or does not parse, so "seconds=abc"
                // clips 5 seconds.
                var result = _target.ClipLastSeconds(Number(query, "seconds") ?? 5.0, Text(query, "name"));
                Send(context, result.Ok ? 200 : 409, result);
                break;
            }

            case "/api/mark/in" or "/api/mark/out" or "/api/mark/toggle":
            {
                // Strips the prefix, so the target receives "in", "out" or "toggle".
                var result = _target.Mark(path.Substring("/api/mark/".Length));
                Send(context, result.Ok ? 200 : 409, result);
                break;
            }

            default:
                Send(context, 404, new ApiResult(false, "No such call: " + path));
                break;
        }
    }

    /// <summary>
    /// The "Bearer " prefix matches in any case, and surrounding spaces are trimmed. The token
    /// itself must match exactly, case included. Example: "bearer  abc " passes for token "abc".
    /// </summary>
    private bool Allowed(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && string.Equals(header.Substring(7).Trim(), _token, StringComparison.Ordinal))
        {
            return true;
        }

        // A link or a bookmark cannot carry a header, so the token rides the
        // query instead.
        return string.Equals(request.QueryString["token"], _token, StringComparison.Ordinal);
    }

    /// <summary>
    /// Query string and JSON body in one place, query string first so a body
    /// can refine it. Case-insensitive, since the names arrive from all kinds
    /// of clients.
    /// </summary>
    private static Dictionary<string, string> Query(HttpListenerContext context)
    {
        // Later writes replace earlier ones regardless of case, so a body's "Seconds" overrides a
        // query "seconds".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in context.Request.QueryString.AllKeys)
        {
            // AllKeys yields a null key for a bare item such as "?abc"; such items are skipped.
            if (key is null)
            {
                continue;
            }
            var value = context.Request.QueryString[key];
            if (value is not null)
            {
                values[key] = value;
            }
        }

        if (!context.Request.HasEntityBody)
        {
            return values;
        }

        // The body is decoded as UTF-8 whatever Content-Type says, and is read in full before
        // parsing.
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        if (body.Length == 0)
        {
            return values;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            // Only an object root is used; an array or scalar body leaves the query values
            // unchanged.
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    // Non-string values keep their raw JSON text. The number 5 becomes "5", which
                    // Number parses. True becomes "true", which Number rejects and Text returns as
                    // is.
                    values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? ""
                        : property.Value.ToString();
                }
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON is ignored; the query string still stands.
        }

        return values;
    }

    // "from"/"to" are the signed names; "before"/"after" the readable ones,
    // whose sign does not matter: "before" always counts back from the event,
    // "after" always forward.
    private static double? From(Dictionary<string, string> q) => Number(q, "from") ?? (Number(q, "before") is { } before ? -Math.Abs(before) : null);

    /// <summary>
    /// Mirror of From: "after=-3" and "after=3" both give 3.
    /// </summary>
    private static double? To(Dictionary<string, string> q) => Number(q, "to") ?? (Number(q, "after") is { } after ? Math.Abs(after) : null);

    /// <summary>
    /// Uses the invariant culture, so "2.5" parses on any machine. Float style takes a sign, a
    /// decimal point and an exponent ("1e1" is 10) but not thousands separators. A missing or
    /// unparsable value gives null.
    /// </summary>
    private static double? Number(Dictionary<string, string> q, string key) =>
        q.TryGetValue(key, out var value) && double.TryParse(value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>
    /// An empty value counts as absent, so "name=" passes null rather than an empty name.
    /// </summary>
    private static string? Text(Dictionary<string, string> q, string key) =>
        q.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

    /// <summary>
    /// Snake case turns property names such as BufferSeconds into buffer_seconds, which the page
    /// script reads; null properties are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Every JSON reply carries the open CORS origin so scripts on other origins can read it. The
    /// length is set before writing, and Close ends the response.
    /// </summary>
    private static void Send(HttpListenerContext context, int status, object payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Headers["Access-Control-Allow-Origin"] = "*";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>
    /// Used only on the 500 path, where the client may already be gone; transport errors are
    /// dropped.
    /// </summary>
    private static void TrySend(HttpListenerContext context, int status, object payload)
    {
        try
        {
            Send(context, status, payload);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// The page script sends the token from its own URL as a Bearer header and posts JSON bodies
    /// that Query merges. It polls /api/state every second and reads ready, buffer_seconds, clips,
    /// on_air, last_event, from_seconds and to_seconds, so renaming the state's properties breaks
    /// the page. Because last_event goes into innerHTML, esc escapes it first.
    /// </summary>
    private const string PageHtml =
        "<!doctype html>\n" +
        "<html lang=\"en\">\n" +
        "<head>\n" +
        "<meta charset=\"utf-8\">\n" +
        "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1, viewport-fit=cover\">\n" +
        "<title>PROTON Replay</title>\n" +
        "<style>\n" +
        "  :root { color-scheme: dark; --bg:#141418; --panel:#1c1c20; --line:#2c2c33; --text:#e8e8ea;\n" +
        "          --dim:#8a8a93; --blue:#2f7dd8; --red:#b4382f; }\n" +
        "  * { box-sizing: border-box; }\n" +
        "  body { margin:0; padding:16px; background:var(--bg); color:var(--text);\n" +
        "         font:15px/1.45 -apple-system, system-ui, sans-serif; }\n" +
        "  h1 { font-size:17px; margin:0 0 12px; font-weight:600; }\n" +
        "  .state { background:var(--panel); border:1px solid var(--line); border-radius:8px;\n" +
        "           padding:10px 12px; margin-bottom:16px; font-variant-numeric:tabular-nums; }\n" +
        "  .dim { color:var(--dim); } .bad { color:#e8835a; }\n" +
        "  fieldset { border:1px solid var(--line); border-radius:8px; margin:0 0 16px; padding:12px; }\n" +
        "  legend { color:var(--dim); font-size:12px; text-transform:uppercase; letter-spacing:.08em; padding:0 6px; }\n" +
        "  .row { display:flex; gap:8px; flex-wrap:wrap; }\n" +
        "  button { flex:1 1 auto; min-width:72px; min-height:46px; font-size:15px; color:var(--text);\n" +
        "           background:#26262c; border:1px solid var(--line); border-radius:8px; cursor:pointer; }\n" +
        "  button:active { background:#34343c; }\n" +
        "  button.wide { flex-basis:100%; min-height:72px; font-size:19px; font-weight:600;\n" +
        "                background:var(--blue); border-color:#3f8ee8; }\n" +
        "  button.out { background:var(--red); border-color:#c9473d; }\n" +
        "  #said { min-height:20px; margin-top:6px; font-size:13px; color:var(--dim); }\n" +
        "</style>\n" +
        "</head>\n" +
        "<body>\n" +
        "<h1>PROTON Replay</h1>\n" +
        "<div class=\"state\" id=\"state\">…</div>\n" +
        "\n" +
        "<fieldset>\n" +
        "  <legend>Event</legend>\n" +
        "  <div class=\"row\"><button class=\"wide\" id=\"event\">EVENT — cut around now</button></div>\n" +
        "  <div id=\"said\"></div>\n" +
        "  <div class=\"dim\" style=\"font-size:12px;margin-top:8px\" id=\"window\"></div>\n" +
        "</fieldset>\n" +
        "\n" +
        "<fieldset>\n" +
        "  <legend>Last seconds</legend>\n" +
        "  <div class=\"row\" id=\"lasts\"></div>\n" +
        "</fieldset>\n" +
        "\n" +
        "<fieldset>\n" +
        "  <legend>Marks</legend>\n" +
        "  <div class=\"row\">\n" +
        "    <button data-mark=\"in\">IN</button>\n" +
        "    <button class=\"out\" data-mark=\"out\">OUT</button>\n" +
        "    <button data-mark=\"toggle\">IN / OUT</button>\n" +
        "  </div>\n" +
        "</fieldset>\n" +
        "\n" +
        "<script>\n" +
        "const token = new URLSearchParams(location.search).get('token') || '';\n" +
        "const auth = token ? { 'Authorization': 'Bearer ' + token } : {};\n" +
        "const $ = id => document.getElementById(id);\n" +
        "const esc = s => String(s).replace(/[&<>\"']/g, c => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '\"': '&quot;', \"'\": '&#39;' })[c]);\n" +
        "\n" +
        "async function call(path, body) {\n" +
        "  const options = { method: body ? 'POST' : 'GET', headers: { ...auth } };\n" +
        "  if (body) { options.headers['Content-Type'] = 'application/json'; options.body = JSON.stringify(body); }\n" +
        "  return (await fetch(path, options)).json();\n" +
        "}\n" +
        "\n" +
        "function show(state) {\n" +
        "  $('state').innerHTML = state.ready\n" +
        "    ? `<b>${state.buffer_seconds.toFixed(1)} s</b> held <span class=\"dim\">· ${state.clips} clip(s)`\n" +
        "      + ` · ${state.on_air ? 'replay' : 'live'} on air</span>`\n" +
        "      + (state.last_event ? `<br><span class=\"dim\">${esc(state.last_event)}</span>` : '')\n" +
        "    : '<span class=\"bad\">No card</span>';\n" +
        "  const sign = v => (v >= 0 ? '+' : '') + v.toFixed(1);\n" +
        "  $('window').textContent = `An event that says nothing else cuts ${sign(state.from_seconds)} s`\n" +
        "    + ` to ${sign(state.to_seconds)} s around itself. Whatever sends the events decides;`\n" +
        "    + ` the clap trigger has its own page for that.`;\n" +
        "}\n" +
        "\n" +
        "function report(result) {\n" +
        "  $('said').className = result.ok ? '' : 'bad';\n" +
        "  $('said').textContent = result.message;\n" +
        "}\n" +
        "\n" +
        "$('event').addEventListener('click', async () => report(await call('/api/event', { name: 'event' })));\n" +
        "for (const seconds of [1, 2, 5, 10, 20]) {\n" +
        "  const button = document.createElement('button');\n" +
        "  button.textContent = seconds + ' s';\n" +
        "  button.addEventListener('click', async () => report(await call('/api/clip', { seconds })));\n" +
        "  $('lasts').appendChild(button);\n" +
        "}\n" +
        "for (const button of document.querySelectorAll('[data-mark]'))\n" +
        "  button.addEventListener('click', async () => report(await call('/api/mark/' + button.dataset.mark, {})));\n" +
        "\n" +
        "async function refresh() { try { show(await call('/api/state')); } catch (e) { } }\n" +
        "refresh();\n" +
        "setInterval(refresh, 1000);\n" +
        "</script>\n" +
        "</body>\n" +
        "</html>";

    private static void SendPage(HttpListenerContext context)
    {
        // No CORS header here: the page is meant to be loaded from this server itself.
        var body = Encoding.UTF8.GetBytes(PageHtml);
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public void Dispose()
    {
        // Cancelling first means that once the listener is stopped and the wait throws, the loop
        // has no reason to start another wait.
        _stopping.Cancel();
        // Stop runs only on a running listener; Close below releases it either way.
        if (_listener.IsListening)
        {
            _listener.Stop();
        }
        _listener.Close();
        // Null when Start failed or was never called. The two-second bound keeps Dispose from
        // hanging behind a slow request.
        _loop?.Wait(TimeSpan.FromSeconds(2));
        _stopping.Dispose();
    }
}
