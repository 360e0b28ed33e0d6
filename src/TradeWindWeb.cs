/*
 * Runs a small HTTP server on the loopback address so a browser page can inspect and drive
 * TradeWind while the game runs. Start binds an HttpListener and starts a background thread, and
 * Loop hands each request to Handle, which dispatches on method and exact path. Every route that
 * reads or changes game state goes through TradeWindPlugin.RunOnMain, so the listener thread never
 * touches ZDOs or components directly. The served page polls /state every four seconds and sends
 * each edit as a JSON POST. It shows the returned message and then reloads, so the JSON field
 * names on both sides must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace TradeWind;

/// <summary>
/// Embedded web GUI, served on 127.0.0.1 only: an HttpListener thread,
/// game calls trampolined onto the main thread, one HTML page.
/// </summary>
internal static class TradeWindWeb
{
    /// <summary>
    /// Created by Start, read by the Loop thread and stopped by Stop, so one listener instance is
    /// shared across threads.
    /// </summary>
    private static HttpListener m_listener;
    private static Thread m_thread;
    /// <summary>
    /// Volatile because Stop clears it on the calling thread while Loop reads it on the listener
    /// thread.
    /// </summary>
    private static volatile bool m_running;

    /// <summary>
    /// Does nothing when the GUI is disabled or a server is already running. A bind failure, such
    /// as a port already in use, is only logged and leaves m_running false, so a later call tries
    /// again.
    /// </summary>
    public static void Start()
    {
        if (!TradeWindPlugin.EnableWebGui.Value || m_running)
            return;
        try
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add($"http://127.0.0.1:{TradeWindPlugin.WebPort.Value}/");
            m_listener.Start();
            // Set before the thread starts so Loop's first check of m_running sees true and does
            // not exit at once.
            m_running = true;
            // Background thread, so an unfinished Loop does not keep the process alive on
            // shutdown.
            m_thread = new Thread(Loop) { IsBackground = true };
            m_thread.Start();
            TradeWindPlugin.Debug($"web GUI listening on http://127.0.0.1:{TradeWindPlugin.WebPort.Value}/");
        }
        catch (Exception ex)
        {
            TradeWindPlugin.Debug($"web GUI could not bind to port {TradeWindPlugin.WebPort.Value}: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears the flag first so Loop will not take more requests. Stopping the listener makes a
    /// pending GetContext throw, which ends Loop. Both calls swallow errors and use ?. so Stop is
    /// harmless before Start or when called twice.
    /// </summary>
    public static void Stop()
    {
        m_running = false;
        try { m_listener?.Stop(); } catch { }
        try { m_listener?.Close(); } catch { }
    }

    /// <summary>
    /// Serves requests one at a time, so a handler that waits on the main thread holds back every
    /// later request until it returns.
    /// </summary>
    private static void Loop()
    {
        while (m_running)
        {
            HttpListenerContext ctx;
            try
            {
                // Blocks until a request arrives. Any exception here, including the one raised
                // when Stop closes the listener, ends the thread.
                ctx = m_listener.GetContext();
            }
            catch
            {
                break;
            }

            try
            {
                Handle(ctx);
            }
            catch (Exception ex)
            {
                TradeWindPlugin.Debug($"web request error: {ex.Message}");
                // Tries to report the failure as a 500. If the response was already written or
                // closed this throws again, hence the empty catch.
                try { Respond(ctx.Response, "500 " + ex.Message, "text/plain", 500); } catch { }
            }
        }
    }

    /// <summary>
    /// Dispatches on exact method and path pairs, so a known path with the wrong method falls
    /// through to 404. The POST guard comes first so that every POST route below is covered by it.
    /// </summary>
    private static void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        string method = ctx.Request.HttpMethod;

        // A page from another site cannot send an application/json POST without a preflight
        // OPTIONS request, and that request gets the 404 below. A browser that does send an Origin
        // header must also match this server.
        if (method == "POST" && !IsSameOriginJson(ctx.Request))
        {
            Respond(ctx.Response, "403 Forbidden", "text/plain", 403);
            return;
        }

        if (method == "GET" && (path == "/" || path == "/index.html"))
        {
            Respond(ctx.Response, BuildPage(), "text/html; charset=utf-8", 200);
            return;
        }

        if (method == "GET" && path == "/state")
        {
            // The snapshot is built on the main thread because it reads dock components and ZDOs;
            // only the finished object is serialized here.
            object state = TradeWindPlugin.RunOnMain(() => BuildState());
            Respond(ctx.Response, JsonConvert.SerializeObject(state), "application/json; charset=utf-8", 200);
            return;
        }

        if (method == "POST" && path == "/dock/rename")
        {
            // A missing or malformed body yields an empty request with null fields. That request
            // still goes to the manager, whose reply text is sent back unchanged.
            RenameReq req = ReadBody<RenameReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.RenameDock(req.zdo, req.name));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/dock/assign")
        {
            AssignReq req = ReadBody<AssignReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.AssignContainer(req.zdo, req.role, req.container));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/container/rename")
        {
            RenameReq req = ReadBody<RenameReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.RenameContainer(req.zdo, req.name));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/ship/rename")
        {
            RenameReq req = ReadBody<RenameReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.RenameShip(req.zdo, req.name));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/route/create")
        {
            CreateReq req = ReadBody<CreateReq>(ctx);
            // The three id strings are parsed inside the main-thread call, together with the route
            // creation itself.
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.CreateRoute(
                req.name, TradeWindZdo.FromString(req.origin), TradeWindZdo.FromString(req.destination),
                TradeWindZdo.FromString(req.ship)));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/route/start")
        {
            IdReq req = ReadBody<IdReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.StartRoute(req.id));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "POST" && path == "/route/delete")
        {
            IdReq req = ReadBody<IdReq>(ctx);
            string msg = TradeWindPlugin.RunOnMain(() => TradeWindManager.DeleteRoute(req.id));
            RespondJson(ctx.Response, msg);
            return;
        }

        if (method == "GET" && path == "/favicon.ico")
        {
            // Answers the browser's automatic icon request with an empty 204 instead of a 404
            // page.
            ctx.Response.StatusCode = 204;
            ctx.Response.ContentLength64 = 0;
            ctx.Response.Close();
            return;
        }

        // Everything else gets a 404, including OPTIONS preflights and known paths used with the
        // wrong method.
        Respond(ctx.Response, "404 Not Found", "text/plain", 404);
    }

    /// <summary>
    /// Merges the registry file with live dock data into an anonymous object. Its property names
    /// are exactly the keys the page script reads, such as S.docks, d.load and r.remaining.
    /// </summary>
    private static object BuildState()
    {
        // Loaded chests join the registry first, so any chest built shows in the container list.
        TradeWindRegistry.ScanContainers();
        // Loaded after the scan, so containers added by the scan appear in this same snapshot.
        TradeWindRegistryFile reg = TradeWindRegistry.Load();

        List<object> docks = new List<object>();
        for (int i = 0; i < reg.Docks.Count; i++)
        {
            TradeWindHarborInfo h = reg.Docks[i];
            ZDOID zid = TradeWindZdo.FromString(h.Zdo);
            ZDOID load = ZDOID.None, unload = ZDOID.None;
            string nickname = null;

            // A live dock component is preferred. When none matches, the name and container ids
            // are read straight from the dock's ZDO, and if that ZDO is missing too the dock is
            // listed with no containers.
            TradeWindDock dock = FindDock(zid);
            if (dock != null)
            {
                nickname = dock.Nickname;
                load = dock.LoadContainer;
                unload = dock.UnloadContainer;
            }
            else
            {
                ZDO zdo = ZDOMan.instance?.GetZDO(zid);
                if (zdo != null)
                {
                    nickname = zdo.GetString(TradeWindDock.KeyName);
                    load = zdo.GetZDOID(TradeWindDock.KeyLoad);
                    unload = zdo.GetZDOID(TradeWindDock.KeyUnload);
                }
            }

            // A non-empty nickname wins over the registry name: nickname "" with registry name
            // "North" shows "North", while nickname "Pier" shows "Pier".
            string displayName = string.IsNullOrEmpty(nickname) ? h.Name : nickname;
            // Unset containers go out as null. The page shows a null unload as "(dock itself)" and
            // selects "(none)" for a null load.
            docks.Add(new
            {
                zdo = h.Zdo,
                name = displayName ?? "",
                load = load.IsNone() ? null : TradeWindZdo.ToString(load),
                unload = unload.IsNone() ? null : TradeWindZdo.ToString(unload),
                x = h.X,
                y = h.Y,
                z = h.Z
            });
        }

        List<object> containers = new List<object>();
        for (int i = 0; i < reg.Containers.Count; i++)
        {
            TradeWindHarborInfo c = reg.Containers[i];
            containers.Add(new
            {
                zdo = c.Zdo,
                name = c.Name ?? "",
                kind = c.Kind ?? "chest",
                x = c.X,
                y = c.Y,
                z = c.Z
            });
        }

        List<object> ships = new List<object>();
        for (int i = 0; i < reg.Ships.Count; i++)
        {
            TradeWindHarborInfo s = reg.Ships[i];
            ships.Add(new { zdo = s.Zdo, name = s.Name ?? "", x = s.X, y = s.Y, z = s.Z });
        }

        List<object> routes = new List<object>();
        List<TradeWindRouteData> routeList = TradeWindManager.Routes;
        for (int i = 0; i < routeList.Count; i++)
        {
            TradeWindRouteData r = routeList[i];
            // RemainingSeconds is rounded to whole seconds, for example 12.6 becomes 13. The page
            // shows it as an ETA only while the phase is Outbound or Returning.
            routes.Add(new
            {
                id = r.Id,
                name = r.Name,
                phase = r.Phase.ToString(),
                remaining = Mathf.RoundToInt(r.RemainingSeconds),
                origin = r.Origin != null ? r.Origin.Name : "",
                destination = r.Destination != null ? r.Destination.Name : "",
                cargoTypes = r.Cargo != null ? r.Cargo.Count : 0
            });
        }

        return new
        {
            version = TradeWindPlugin.PluginVersion,
            docks,
            containers,
            ships,
            routes
        };
    }

    /// <summary>
    /// Linear scan of the live docks by id. A None id returns null at once, so an unset registry
    /// entry never matches a dock.
    /// </summary>
    private static TradeWindDock FindDock(ZDOID id)
    {
        if (id.IsNone())
            return null;
        for (int i = 0; i < TradeWindDock.All.Count; i++)
        {
            if (TradeWindDock.All[i].Uid == id)
                return TradeWindDock.All[i];
        }
        return null;
    }

    private static bool IsSameOriginJson(HttpListenerRequest req)
    {
        string type = req.ContentType;
        if (type == null || !type.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
            return false;
        string origin = req.Headers["Origin"];
        return string.IsNullOrEmpty(origin) ||
               string.Equals(origin, req.Url.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole body as UTF-8. An empty body or a literal null deserializes to null, and
    /// invalid JSON throws. Both cases become a fresh T, so handlers always get a non-null object
    /// whose fields may be null.
    /// </summary>
    private static T ReadBody<T>(HttpListenerContext ctx) where T : class, new()
    {
        string text;
        using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            text = reader.ReadToEnd();
        try
        {
            return JsonConvert.DeserializeObject<T>(text) ?? new T();
        }
        catch
        {
            return new T();
        }
    }

    /// <summary>
    /// Wraps the manager's text as {"message": ...} and always answers 200, even for a failed
    /// action. The page shows the text in its toast either way.
    /// </summary>
    private static void RespondJson(HttpListenerResponse res, string message)
    {
        Respond(res, JsonConvert.SerializeObject(new { message }), "application/json; charset=utf-8", 200);
    }

    /// <summary>
    /// The length is set before any bytes are written, as HttpListener requires. Closing the output
    /// stream in finally ends the response even when the write throws.
    /// </summary>
    private static void Respond(HttpListenerResponse res, string body, string contentType, int status)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        res.StatusCode = status;
        res.ContentType = contentType;
        res.ContentLength64 = bytes.Length;
        try
        {
            res.OutputStream.Write(bytes, 0, bytes.Length);
        }
        finally
        {
            res.OutputStream.Close();
        }
    }

    /// <summary>
    /// Field names match the keys the page script posts, for example {zdo, name} for every rename
    /// route.
    /// </summary>
    private class RenameReq { public string zdo; public string name; }
    private class AssignReq { public string zdo; public string role; public string container; }
    private class CreateReq { public string name; public string origin; public string destination; public string ship; }
    private class IdReq { public string id; }

    /// <summary>
    /// Rebuilt on every GET and inserts the shared navigation bar from WebNav.Html. The script
    /// keeps the latest /state result in S and re-renders every section from it on each load. Each
    /// button posts JSON, toasts the reply message and then reloads. The route pickers keep the
    /// user's current choice across the four-second refreshes whenever that choice still exists.
    /// </summary>
    private static string BuildPage()
    {
        return @"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<title>TradeWind</title>
<style>
*{box-sizing:border-box;font-family:Segoe UI,Arial,sans-serif}
body{margin:0;background:#10151c;color:#dce3ec;font-size:14px}
h1{margin:10px 16px;font-size:18px;color:#9fd7ff}
#wrap{max-width:1100px;margin:0 auto;padding:8px 16px 30px}
#toast{position:fixed;top:10px;right:10px;background:#17324a;border:1px solid #2f6f9f;color:#cfeeff;padding:10px 14px;border-radius:6px;opacity:0;transition:opacity .3s;max-width:420px;z-index:99}
.col{background:#151e28;border:1px solid #28363f;border-radius:8px;padding:12px;margin-bottom:14px}
.col h2{margin:0 0 10px;font-size:15px;color:#9fd7ff}
.row{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin-bottom:6px}
button{background:#24445f;color:#e6f4ff;border:1px solid #38627f;border-radius:5px;padding:5px 9px;cursor:pointer;font-size:13px}
button:hover{background:#2f5a7d}
button.primary{background:#2e6b96;border-color:#3f86b8}
button.danger{background:#6b2a2a;border-color:#944040}
input[type=text],select{background:#0d1520;color:#dce3ec;border:1px solid #2b3b4c;border-radius:4px;padding:4px 6px;font-size:13px}
input[type=text]{width:180px}
select{min-width:160px}
.hint{color:#7f8fa0;font-size:12px;margin:14px 2px 0;line-height:1.6}
.muted{color:#7f8fa0;font-size:12px}
.card{border:1px solid #2b3b4c;border-radius:6px;padding:8px 10px;margin-bottom:8px}
.card .title{font-weight:600}
nav.top{position:sticky;top:0;z-index:20;width:100%;box-sizing:border-box;flex:0 0 auto;font-family:'Segoe UI',Arial,sans-serif;background:#0d1219;border-bottom:1px solid #2b3b4c;padding:6px 14px;display:flex;align-items:center;gap:6px;flex-wrap:wrap}
nav.top .brand{color:#ffd760;font-size:12px;text-transform:uppercase;letter-spacing:.8px;margin-right:10px;display:inline-flex;align-items:center;font-weight:600;text-shadow:0 1px 2px rgba(0,0,0,0.5)}
nav.top a{color:#9fc3dd;text-decoration:none;font-size:13px;padding:4px 9px;border-radius:5px;transition:background .15s}
nav.top a:hover{background:#1a2530}
nav.top a.here{background:#3a2b4c;border:1px solid #55406b;color:#efe0ff}

</style>
</head>
<body>
" + MyMods.Web.WebNav.Html("tradewind") + @"
<div id='toast'></div>
<div id='wrap'>
<h1>TradeWind <small id='ver'></small></h1>

<div class='col'>
<h2>Docks</h2>
<div id='docks'><div class='hint'>No docks registered. Build a Trade Dock in-game first.</div></div>
</div>

<div class='col'>
<h2>Containers</h2>
<div id='containers'><div class='hint'>No containers found. Build a Trade Depot or any chest, then refresh.</div></div>
</div>

<div class='col'>
<h2>Routes</h2>
<div id='routes'><div class='hint'>No routes yet.</div></div>
</div>

<div class='col'>
<h2>New Route</h2>
<div class='row'>
<input type='text' id='rname' value='Trade Route'>
<span class='muted'>origin</span><select id='origin'></select>
<span class='muted'>destination</span><select id='dest'></select>
<span class='muted'>ship</span><select id='ship'></select>
<button class='primary' id='btnCreate'>Create</button>
</div>
</div>

<div class='hint'>
TradeWind - docks remember their assigned load/unload containers. The load container is where outbound cargo is taken from; the unload container (defaults to the dock itself) is where inbound cargo is dropped. Routes advance on a wall-clock ETA and the ship materializes near the destination when a player is close.
</div>
</div>
<script>
var S=null;
var $=function(s){return document.querySelector(s)};
function toast(t){var e=$('#toast');e.textContent=t;e.style.opacity=1;clearTimeout(e._t);e._t=setTimeout(function(){e.style.opacity=0},4500)}
function post(p,b){return fetch(p,{method:'POST',headers:{'Content-Type':'application/json'},body:b?JSON.stringify(b):undefined}).then(function(r){return r.json()}).catch(function(){return {message:'network error'}})}
function get(p){return fetch(p).then(function(r){return r.json()}).catch(function(){return {}})}
function load(){return get('/state').then(function(s){S=s;render();return s})}
function cname(z){if(!z)return '(dock itself)';var c=(S.containers||[]).filter(function(x){return x.zdo===z})[0];return c?(c.name||('('+c.kind+' '+z.slice(-4)+')')):z.slice(-4)}
function render(){
$('#ver').textContent='v'+S.version;
renderDocks();renderContainers();renderRoutes();renderNewRoute();
}
function renderDocks(){
var box=$('#docks');box.innerHTML='';
if(!S.docks.length){box.appendChild(mk('div','hint','No docks registered. Build a Trade Dock in-game first.'));return}
S.docks.forEach(function(d){
var card=mk('div','card');
var nameRow=mk('div','row');
nameRow.appendChild(mk('span','title',d.name||'(unnamed dock)'));
var ni=document.createElement('input');ni.type='text';ni.placeholder='nickname';ni.value=d.name||'';
var rb=mk('button','','Rename');
rb.onclick=function(){post('/dock/rename',{zdo:d.zdo,name:ni.value.trim()}).then(function(r){toast(r.message);load()})};
nameRow.appendChild(ni);nameRow.appendChild(rb);
card.appendChild(nameRow);

var loadRow=mk('div','row');
loadRow.appendChild(mk('span','muted','load:'));
var ls=containerSelect(d.load,true);
loadRow.appendChild(ls);
var lb=mk('button','','Set load');
lb.onclick=function(){post('/dock/assign',{zdo:d.zdo,role:'load',container:ls.value}).then(function(r){toast(r.message);load()})};
loadRow.appendChild(lb);
card.appendChild(loadRow);

var unloadRow=mk('div','row');
unloadRow.appendChild(mk('span','muted','unload:'));
var us=containerSelect(d.unload,false);
unloadRow.appendChild(us);
var ub=mk('button','','Set unload');
ub.onclick=function(){post('/dock/assign',{zdo:d.zdo,role:'unload',container:us.value}).then(function(r){toast(r.message);load()})};
unloadRow.appendChild(ub);
card.appendChild(unloadRow);

box.appendChild(card);
});
}
function containerSelect(current,allowNone){
var s=document.createElement('select');
if(allowNone){var o=mk('option','','(none)');o.value='';s.appendChild(o)}
(S.containers||[]).forEach(function(c){
var label=(c.name||(c.kind+' '+c.zdo.slice(-4)));
var o=mk('option','',label);o.value=c.zdo;if(c.zdo===current)o.selected=true;s.appendChild(o);
});
return s;
}
function renderContainers(){
var box=$('#containers');box.innerHTML='';
if(!S.containers.length){box.appendChild(mk('div','hint','No containers found. Build a Trade Depot or any chest, then refresh.'));return}
S.containers.forEach(function(c){
var row=mk('div','row');
row.appendChild(mk('span','title',(c.name||(c.kind+' '+c.zdo.slice(-4)))));
row.appendChild(mk('span','muted','['+c.kind+']'));
var ni=document.createElement('input');ni.type='text';ni.placeholder='nickname';ni.value=c.name||'';
var rb=mk('button','','Rename');
rb.onclick=function(){post('/container/rename',{zdo:c.zdo,name:ni.value.trim()}).then(function(r){toast(r.message);load()})};
row.appendChild(ni);row.appendChild(rb);
box.appendChild(row);
});
}
function renderRoutes(){
var box=$('#routes');box.innerHTML='';
if(!S.routes.length){box.appendChild(mk('div','hint','No routes yet.'));return}
S.routes.forEach(function(r){
var row=mk('div','row');
var label=r.name+' ['+r.phase+'] '+r.origin+' -> '+r.destination;
if(r.phase==='Outbound'||r.phase==='Returning')label+=' ETA '+r.remaining+'s';
if(r.cargoTypes)label+=' cargo '+r.cargoTypes+' types';
row.appendChild(mk('span','',label));
var sb=mk('button','primary','Start');sb.onclick=function(){post('/route/start',{id:r.id}).then(function(x){toast(x.message);load()})};
var db=mk('button','danger','Delete');db.onclick=function(){post('/route/delete',{id:r.id}).then(function(x){toast(x.message);load()})};
row.appendChild(sb);row.appendChild(db);
box.appendChild(row);
});
}
function renderNewRoute(){
['origin','dest','ship'].forEach(function(id){var s=$('#'+id);var cur=s.value;s.innerHTML='';
var list=id==='ship'?S.ships:S.docks;
(list||[]).forEach(function(d){var o=mk('option','',d.name||(d.zdo.slice(-4)));o.value=d.zdo;s.appendChild(o)});
if(cur)s.value=cur;
});
}
function mk(tag,cls,text){var e=document.createElement(tag);if(cls)e.className=cls;if(text!==undefined)e.textContent=text;return e}
$('#btnCreate').onclick=function(){
var n=$('#rname').value.trim()||'Trade Route';
post('/route/create',{name:n,origin:$('#origin').value,destination:$('#dest').value,ship:$('#ship').value}).then(function(r){toast(r.message);load()});
};
load();
setInterval(load,4000);
</script>
</body>
</html>
";
    }
}
