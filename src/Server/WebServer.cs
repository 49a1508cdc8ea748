/*
 * Holds a thread-safe map from URL prefix to local directory for the file server. Trailing slashes
 * are trimmed, so img/ and img share one key, and a later call replaces the earlier directory.
 * Start hosts Kestrel in process: "/" answers a page titled with the host's name, "/favicon.ico"
 * the host's icon, each prefix its directory, and "/ws" takes the browser sessions. A session is
 * brought up to date when it connects (or, with accounts, once it has logged in), each client
 * message is routed by its "t" field, and the session's traces are cleaned up when it closes.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Net.WebSockets;
using FairyView.Auth;
using FairyView.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;


namespace FairyView.Server;

public static class WebServer
{
    // prefix → host directory.
    internal static readonly ConcurrentDictionary<string, string> ExtraDirs = new();
    /// <summary>
    /// Keys have no trailing slash, and ServeFile adds one when it matches, so "/extra/" serves
    /// "/extra/a.txt" but not "/extraa.txt". AddServingFiles("/", dir) trims to an empty key whose
    /// match string "/" covers every path the endpoints above leave over. ServeFile reads this map
    /// on each request, so prefixes added after Start are served too.
    /// </summary>
    public static void AddServingFiles(string prefix, string localDir)
        => ExtraDirs[prefix.TrimEnd('/')] = localDir;

    /// <summary>Listens on <paramref name="port"/> on all interfaces and returns once listening.</summary>
    public static void Start(int port, string name, byte[] ico)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // ListenAnyIP binds the port on every interface, IPv4 and IPv6.
        builder.WebHost.ConfigureKestrel(o => o.ListenAnyIP(port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // The host's console lifetime takes Ctrl+C and SIGTERM and only stops the web host, while Use
        // keeps the process alive: end the process then, as the signal would without the server.
        app.Lifetime.ApplicationStopping.Register(() => Environment.Exit(0));
        // This must come before the "/ws" mapping. Without the middleware, IsWebSocketRequest
        // stays false and every "/ws" request gets 400.
        app.UseWebSockets();
        // The page is built once per Start. The name is HTML-encoded, so a title such as "a<b"
        // stays text, and a null name falls back to "FairyView".
        var page = $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(name ?? "FairyView")}</title>" +
                   "<link rel=\"icon\" href=\"/favicon.ico\"></head><body></body></html>";
        app.MapGet("/", () => Results.Content(page, "text/html; charset=utf-8"));
        // A host that passes no icon answers this path with 404.
        app.MapGet("/favicon.ico", () => ico == null ? Results.NotFound() : Results.Bytes(ico, "image/x-icon"));
        app.Map("/ws", async ctx =>
        {
            // A plain HTTP request to /ws is refused with 400.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            // The handler awaits the whole session, so the socket is disposed only after
            // RunSession has done its close clean-ups. The "address:port" string goes to the
            // WebTerminal.
            await RunSession(socket, $"{ctx.Connection.RemoteIpAddress}:{ctx.Connection.RemotePort}");
        });
        // The catch-all route gets each path the mappings above do not take.
        app.MapFallback("{**path}", ServeFile);
        // Blocks until Kestrel listens, then returns while the host keeps serving on its own
        // threads.
        app.StartAsync().GetAwaiter().GetResult();
    }

    /// <summary>A file under one of the AddServingFiles prefixes, or 404.</summary>
    static async Task ServeFile(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        foreach (var (prefix, dir) in ExtraDirs)
        {
            // A prefix whose directory does not exist is skipped instead of failing the request.
            if (!path.StartsWith(prefix + "/", StringComparison.Ordinal) || !Directory.Exists(dir)) continue;
            // The provider is rooted at the absolute directory, and the rest of the path is
            // resolved beneath it.
            using var files = new PhysicalFileProvider(Path.GetFullPath(dir));
            // Take prefix "/extra" and path "/extra/a.txt": the slice starts at index 7 and yields
            // "a.txt".
            var file = files.GetFileInfo(path[(prefix.Length + 1)..]);
            // A miss under one prefix falls through to the next matching prefix.
            if (!file.Exists || file.IsDirectory) continue;
            // The content type comes from the file extension, with application/octet-stream for
            // unknown ones.
            ctx.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(file.Name, out var type) ? type : "application/octet-stream";
            await ctx.Response.SendFileAsync(file);
            return;
        }
        // Reached only when no prefix produced a file.
        ctx.Response.StatusCode = 404;
    }

    static async Task RunSession(WebSocket socket, string remoteEndPoint)
    {
        // The session goes into Sessions before any message is sent, so broadcasts from other
        // threads already reach it.
        var session = new WebTerminal(socket, remoteEndPoint);
        ServerTerminal.Sessions[session.ID] = session;
        using var cts = new CancellationTokenSource();
        // The send loop runs on its own task and stops through cts once the receive side ends.
        var sending = Task.Run(() => session.SendLoop(cts.Token));
        try
        {
            // In anonymous mode the session is brought up at once. Otherwise it only gets a login
            // request, and Route drops everything but ack, login and token until a login succeeds.
            if (Accounts.AnonymousMode) BringUp(session);
            else Reply(session, "login", new() { ["required"] = true });
            await ReceiveLoop(session, socket);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            // Close runs before the send loop is cancelled, so the session leaves Sessions first.
            // Awaiting the loop and swallowing its exception keeps a cancelled send from escaping
            // the handler.
            Close(session);
            cts.Cancel();
            try { await sending; } catch { }
        }
    }

    /// <summary>Brings a session that may now see the UI up to date with what the server holds.</summary>
    static void BringUp(WebTerminal session)
    {
        // Set first, so that messages routed on this session pass the login gate while the replays
        // below run.
        session.authenticated = true;
        SceneRegistry.ReplayAll(session);
        PixelStreamCoordinator.ReplayTo(session);
        Painter.ReplayTo(session);
        PlotStream.ReplayTo(session);
        ImageStream.ReplayTo(session);
        MainMenuRegistry.ReplayTo(session);
        PageStatusBarRegistry.ReplayTo(session);
        // Panels registered on the server are rendered for this session only. The welcome panel
        // below is a new Panel owned by the session and built from the handler's result.
        foreach (var p in ServerTerminal.Instance.RegisteredPanels.Values) p.RenderFor(session);
        var welcome = Terminal.welcomeHandler;
        if (welcome != null) new Panel(session).Define(welcome(session));
    }

    static void Close(WebTerminal session)
    {
        // The session leaves Sessions before the registries are cleaned, so no broadcast picks it
        // up halfway through.
        ServerTerminal.Sessions.TryRemove(session.ID, out _);
        session.FireQuit();
        OpRegistry.OnSessionClosed(session);
        SceneRegistry.OnSessionClosed(session);
        HoverMenuRegistry.OnSessionClosed(session);
        MainMenuRegistry.OnTerminalClosed(session);
        // Locks held by the session are freed here, which lets another session acquire a widget
        // once the owner disconnects.
        LockManager.ReleaseAll(session);
        // A popout window unregisters its panel. The panel is looked up through the parent, when
        // there is one, and notified only if the registry entry was actually removed.
        if (session.PopoutPanelId != 0 && PanelPopout.Remove(session.PopoutPanelId, session.ID))
            FindPanel(session.Parent ?? session, session.PopoutPanelId)?.NotifyPopoutChanged();
        session.Parent?.DetachChild(session);
    }

    static async Task ReceiveLoop(WebTerminal session, WebSocket socket)
    {
        // Frames arrive in chunks of up to 64 KiB, which are appended to msg until EndOfMessage.
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            // No cancellation token is passed, so the loop ends only on a Close frame, a socket no
            // longer open, or a WebSocketException caught in RunSession.
            var r = await socket.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // The message is copied before the stream is reset, so the next message starts empty.
            var data = msg.ToArray();
            msg.SetLength(0);
            // Binary messages are accepted only from a session that has declared itself a
            // renderer, and are then taken as pixel frames.
            if (r.MessageType == WebSocketMessageType.Binary)
            {
                if (session.IsRenderer) PixelStreamCoordinator.OnRendererFrame(session, data);
                else FvDebug.Warn($"session {session.Description}: binary message from a non-renderer dropped");
                continue;
            }
            // dispatchSession is thread-static, so it is set only around the synchronous parse and
            // Route. The earlier value is restored because this thread may continue other work
            // after the next await.
            var prev = GUI.dispatchSession;
            GUI.dispatchSession = session;
            try
            {
                // Disposing the document frees its buffers, so Route clones any element it keeps
                // beyond this call.
                using var doc = JsonDocument.Parse(data);
                Route(session, doc.RootElement);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or KeyNotFoundException)
            {
                // A malformed message is logged and skipped, and the session stays open. A missing
                // property raises KeyNotFoundException and a wrong value kind raises
                // InvalidOperationException.
                FvDebug.Warn($"session {session.Description}: bad message skipped ({e.Message})");
            }
            finally { GUI.dispatchSession = prev; }
        }
    }

    /// <summary>One client message; see the README's message table.</summary>
    internal static void Route(WebTerminal session, JsonElement m)
    {
        // A message without "t" throws here, and ReceiveLoop catches it.
        var t = m.GetProperty("t").GetString();
        // Acks, login and token are handled before the login gate, because an unauthenticated
        // session still needs them.
        if (t == "ack") { session.OnAck(m.GetProperty("n").GetInt64()); return; }
        if (t == "login" || t == "token") { Login(session, m, t); return; }
        if (!session.authenticated) { FvDebug.Warn($"session {session.Description}: '{t}' before login dropped"); return; }
        switch (t)
        {
            case "ev":
            {
                var p = FindPanel(session, m.GetProperty("pid").GetInt32());
                if (p == null) break;
                var wid = m.GetProperty("wid").GetString();
                // The value is cloned because the JsonDocument is disposed after Route. A missing
                // seq becomes 0 and a missing cid becomes null.
                p.EnqueueEvent(wid, m.GetProperty("kind").GetString(),
                    m.TryGetProperty("val", out var val) ? val.Clone() : default, session,
                    m.TryGetProperty("seq", out var seq) ? seq.GetInt64() : 0,
                    m.TryGetProperty("cid", out var cid) ? cid.GetString() : null);
                // Every event also touches the widget's lock for this session.
                LockManager.Touch(p, wid, session);
                break;
            }
            case "resync": FindPanel(session, m.GetProperty("pid").GetInt32())?.ResyncFor(session); break;
            case "lock":
            {
                var p = FindPanel(session, m.GetProperty("pid").GetInt32());
                if (p == null) break;
                // A missing or null wid locks under "".
                var wid = m.TryGetProperty("wid", out var w) ? w.GetString() ?? "" : "";
                // Only an explicit "on": false releases. A missing "on" or any other value asks to
                // acquire, and the audit records acquire or denied.
                if (m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.False)
                {
                    LockManager.Release(p, wid, session);
                    LockManager.LogAudit(session.User.Name, wid, "release");
                }
                else LockManager.LogAudit(session.User.Name, wid, LockManager.Acquire(p, wid, session) ? "acquire" : "denied");
                break;
            }
            case "hover": HoverMenuRegistry.Dispatch(session, m); break;
            // The op data is cloned for the same reason as the event value.
            case "op": OpRegistry.Dispatch(m.GetProperty("op").GetInt32(), m.GetProperty("kind").GetString(),
                m.TryGetProperty("data", out var data) ? data.Clone() : default, session); break;
            case "camera":
            {
                var c = m.GetProperty("pose");
                // Through Num, Flag and Vec, pose fields that are missing or of the wrong kind
                // become 0, false or the zero vector. projection and mode are cast from those
                // numbers. gesture is read from the message, not from the pose.
                session.StoreCameraReport(m.GetProperty("viewport").GetString(), new CameraPose
                {
                    LookAt = Vec(c, "lookAt"), Azimuth = Num(c, "azimuth"), Altitude = Num(c, "altitude"),
                    Distance = Num(c, "distance"), Fov = Num(c, "fov"), Projection = (SetCamera.ProjectionMode)Num(c, "projection"),
                    LockPan = Flag(c, "lockPan"), LockRotate = Flag(c, "lockRotate"), LockZoom = Flag(c, "lockZoom"),
                    Mode = (ViewMode)Num(c, "mode"), ModeLocked = Flag(c, "locked"),
                    ViewportWidth = (int)Num(c, "w"), ViewportHeight = (int)Num(c, "h"),
                }, Flag(m, "gesture"));
                break;
            }
            case "pointer":
                session.StorePointerReport(m.GetProperty("viewport").GetString(),
                    new PointerPose { WorldPos = Vec(m, "pos"), Inside = Flag(m, "inside") });
                break;
            // A request for a scene that is not registered is ignored. Each tile is an array whose
            // first three entries are read as ints.
            case "tiles":
                if (SceneRegistry.TryGet(m.GetProperty("scene").GetString(), out var store))
                    store.DispatchTileRequest(session, m.GetProperty("layer").GetString(), m.GetProperty("tiles").EnumerateArray()
                        .Select(a => (a[0].GetInt32(), a[1].GetInt32(), a[2].GetInt32())).ToArray());
                break;
            case "bwhint": session.AckBwHint(m.GetProperty("viewport").GetString()); break;
            case "blob":
            {
                var hash = m.GetProperty("hash").GetString();
                // The reply carries the hash and the stored deflated bytes. An unknown hash only
                // logs a warning, so the client gets no answer.
                if (BlobStore.TryGet(hash, out var deflated)) session.PostBinary(BinFrame.MakeBlobFrame(hash, deflated));
                else FvDebug.Warn($"session {session.Description}: blob {hash} is not held");
                break;
            }
            case "menu":
                // Looks the clicked id up in the menu this session resolves to. Nothing happens if
                // the id or its handler is missing.
                PanelBuilder.FindMenu(MainMenuRegistry.Resolve(session), m.GetProperty("id").GetString())?.OnClick?.Invoke();
                break;
            case "popout": Popout(session, m); break;
            // Any logged-in session can declare this. From then on its binary messages go to
            // PixelStreamCoordinator, which also skips it when relaying frames.
            case "renderer": session.IsRenderer = true; break;
            default: FvDebug.Warn($"session {session.Description}: unknown message '{t}' skipped"); break;
        }
    }

    static void Login(WebTerminal session, JsonElement m, string t)
    {
        UserInfo info;
        string token = null;
        // A password login can issue a token. A token login does not issue a new one, so its reply
        // carries no token field.
        bool ok = t == "login"
            ? Accounts.TryLogin(m.GetProperty("user").GetString(), m.GetProperty("pass").GetString(), out info, out token)
            : Accounts.TryToken(m.GetProperty("token").GetString(), out info);
        // A failed attempt replies ok=false and leaves the session unauthenticated, so the client
        // can try again.
        var reply = new Dictionary<string, object> { ["ok"] = ok };
        if (ok)
        {
            session.User = info;
            reply["user"] = info.Name; reply["role"] = info.Role.ToString();
            if (token != null) reply["token"] = token;
        }
        // The reply reuses the request's type, "login" or "token".
        Reply(session, t, reply);
        // Only the first successful login brings the session up. A later login changes User but
        // replays nothing.
        if (ok && !session.authenticated) BringUp(session);
    }

    /// <summary>
    /// The session becomes the child window of its parent's group that shows panel pid (and takes
    /// over the viewport, if one is named).
    /// </summary>
    static void Popout(WebTerminal session, JsonElement m)
    {
        // parent defaults to 0 when missing. A session cannot become its own parent.
        session.requestedParentId = m.TryGetProperty("parent", out var pe) ? pe.GetInt32() : 0;
        if (!ServerTerminal.Sessions.TryGetValue(session.requestedParentId, out var parent) || parent == session)
        { FvDebug.Warn($"session {session.Description}: popout parent {session.requestedParentId} not found"); return; }
        // The session attaches to the parent's group root, so popouts of popouts share one root.
        parent.Root.AttachChild(session);
        session.PopoutPanelId = m.GetProperty("pid").GetInt32();
        var viewport = m.TryGetProperty("viewport", out var v) ? v.GetString() : null;
        // Only a named viewport is taken over, and then this window becomes its only popout
        // viewport.
        if (!string.IsNullOrEmpty(viewport))
        {
            session.popoutViewports = new[] { viewport };
            OpRegistry.OnViewportTaken(session.Root, viewport, session);
        }
        // The popout is recorded before the panel is notified, so the notified panel already sees
        // it.
        PanelPopout.Add(session.PopoutPanelId, session.ID, session.Root.ID);
        FindPanel(session, session.PopoutPanelId)?.NotifyPopoutChanged();
    }

    /// <summary>The panel among the session's, its group root's, then the server's.</summary>
    static Panel FindPanel(WebTerminal session, int pid) =>
        session.RegisteredPanels.TryGetValue(pid, out var p) || session.Root.RegisteredPanels.TryGetValue(pid, out p)
        || ServerTerminal.Instance.RegisteredPanels.TryGetValue(pid, out p) ? p : null;

    static void Reply(WebTerminal session, string t, Dictionary<string, object> fields)
    {
        // Wire.Msg(t) starts the message, and the fields are added on top, so a field named "t"
        // would replace the type.
        var msg = Wire.Msg(t);
        foreach (var (k, v) in fields) msg[k] = v;
        session.PostText(Wire.Ser(msg));
    }

    /// <summary>
    /// Returns 0 for a missing key or a non-number.
    /// </summary>
    static float Num(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : 0;
    /// <summary>
    /// Only JSON true counts, so a missing key, false, or "true" as a string all give false.
    /// </summary>
    static bool Flag(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Needs an array of at least three entries, and extra entries are ignored. Anything else gives
    /// the zero vector.
    /// </summary>
    static System.Numerics.Vector3 Vec(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 3
            ? new(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle()) : default;
}
