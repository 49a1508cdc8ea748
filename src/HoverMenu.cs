/*
 * Hosts a hover menu as an ordinary panel whose content depends on what each client session is
 * hovering. Client "hover" events reach HoverMenuRegistry.Dispatch by panel ID, which calls
 * OnHover. OnHover stores the hovered name and screen position for that session and re-renders the
 * panel for that session alone. The panel's Define callback looks up the session's stored name and
 * passes it to Build, and builds nothing when no name is stored. StartOnTerminal creates and
 * registers the panel. Stop unregisters and exits it, clears per-session state, and also runs when
 * the panel exits or its terminal quits.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// 悬停菜单（声明式宿主）。服务器按会话记录 <c>targetPattern</c> 匹配到的最近一次悬停名，
/// 脚本只描述“这条菜单长什么样”，面板生命周期和客户端事件由常规面板宿主接管。
/// </summary>
public sealed class HoverMenu : IDisposable
{
    public string Name { get; set; } = "";
    public string TargetPattern { get; set; } = "";
    public HoverMenuPlacement Placement { get; set; } =
        HoverMenuPlacement.ObjectScreenAnchor;
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }

    /// <summary>离开目标和菜单后的等待时间。</summary>
    public int CloseDelayMs { get; set; } = 180;

    public Action<PanelBuilder, string> Build { get; set; }
    public string? Viewport { get; set; }

    private Panel? panel;
    private Terminal? terminal;
    private bool started;
    private bool disposed;

    /// <summary>
    /// Per session ID, the last hovered name and its screen coordinates.
    /// </summary>
    private readonly ConcurrentDictionary<int, (string Name, int SX, int SY)> bySession = new();

    public HoverMenu(string targetPattern, Action<PanelBuilder, string> build)
    {
        this.TargetPattern = targetPattern;
        this.Build = build;
    }

    public void StartOnTerminal(Terminal t)
    {
        if (disposed) throw new ObjectDisposedException(nameof(HoverMenu));
        // A restart stops the previous panel first, so the menu keeps at most one panel.
        if (started) Stop();
        if (string.IsNullOrEmpty(TargetPattern))
            throw new InvalidOperationException("HoverMenu.TargetPattern 不能为空");

        // A null terminal falls back to the default terminal, then to the server terminal.
        terminal = t ?? GUI.DefaultTerminal ?? ServerTerminal.Instance;
        var p = new Panel(terminal)
        {
            title = string.IsNullOrEmpty(Name) ? "HoverMenu" : Name,
            showTitle = false,
            dockable = false,
            cell = null,
            hoverMenu = true,
            hoverPattern = TargetPattern,
            hoverPlacement = (int)Placement,
            hoverOx = OffsetX,
            hoverOy = OffsetY,
            hoverDelay = Math.Max(0, CloseDelayMs),
            hoverViewport = string.IsNullOrEmpty(Viewport) ? null : Viewport,
        };
        // Gives the panel the session's current (name, x, y), or null when the session is null or
        // has no entry.
        p.hoverStateFor = s => s != null && bySession.TryGetValue(s.ID, out var q) ? q : null;
        panel = p;
        HoverMenuRegistry.Add(p.ID, this);
        p.Define(pb =>
        {
            // A builder without a session uses -1, which has no entry, so nothing is built.
            var sid = pb.Session?.ID ?? -1;
            if (!bySession.TryGetValue(sid, out var cur) || string.IsNullOrEmpty(cur.Name))
                return;
            Build?.Invoke(pb, cur.Name);
        });

        p.OnExit(_ =>
        {
            // Stops only when the exiting panel is still the current one, so the old panel's exit
            // after a restart leaves the new panel running.
            if (ReferenceEquals(panel, p)) Stop();   // 自停
        });
        p.IfTerminalQuit(Stop);   // 宿主终端退出同样停掉
        started = true;
    }

    public void Stop()
    {
        if (!started) return;
        // started is cleared first, so the Stop reached again through the panel's exit handler
        // returns at once.
        started = false;
        bySession.Clear();
        var p = panel;
        panel = null;
        if (p != null)
        {
            HoverMenuRegistry.Remove(p.ID);
            // Exceptions from Exit are swallowed so that Stop always finishes.
            if (!p.exited) { try { p.Exit(); } catch { } }
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Stop();
    }

    internal void OnHover(string name, int sx, int sy, WebTerminal from)
    {
        var p = panel;
        if (!started || p is null || from is null || string.IsNullOrEmpty(name)) return;
        // When the host is a web terminal, hovers from sessions outside its group are ignored; any
        // other host accepts every session.
        if (terminal is WebTerminal ht && !from.SameGroup(ht)) return;
        bySession[from.ID] = (name, sx, sy);
        p.RenderFor(from);
    }

    internal void OnSessionClosed(int sessionId) => bySession.TryRemove(sessionId, out _);
}

/// <summary>悬停菜单脚本 API。</summary>
public static class HoverMenus
{
    public static HoverMenu Declare(string targetPattern, Action<PanelBuilder, string> build)
        => new(targetPattern, build);
}

/// <summary>悬停菜单以 panel.ID 为句柄登记，客户端事件按句柄分发。</summary>
internal static class HoverMenuRegistry
{
    private static readonly ConcurrentDictionary<int, HoverMenu> byPanel = new();
    public static void Add(int panelId, HoverMenu menu) => byPanel[panelId] = menu;
    public static void Remove(int panelId) => byPanel.TryRemove(panelId, out _);

    public static void Dispatch(WebTerminal session, JsonElement root)
    {
        // Messages without an integer id, with an unregistered id, with a kind other than "hover"
        // or with an empty name are dropped.
        if (!root.TryGetProperty("id", out var idEl) || !idEl.TryGetInt32(out int id)) return;
        if (!byPanel.TryGetValue(id, out var menu)) return;
        var kind = root.TryGetProperty("kind", out var kindEl) ? kindEl.GetString() : null;
        if (kind != "hover") return;     // 本宿主只有悬停会话事件
        var name = root.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
        if (string.IsNullOrEmpty(name)) return;
        // A missing or non-integer sx or sy becomes 0.
        int sx = root.TryGetProperty("sx", out var xel) && xel.TryGetInt32(out int ix) ? ix : 0;
        int sy = root.TryGetProperty("sy", out var yel) && yel.TryGetInt32(out int iy) ? iy : 0;
        menu.OnHover(name, sx, sy, session);
    }

    public static void OnSessionClosed(WebTerminal session)
    {
        // Every registered menu forgets the closed session's hover state.
        foreach (var menu in byPanel.Values) menu.OnSessionClosed(session.ID);
    }
}

/// <summary>悬停菜单的摆放：贴在悬停对象的屏幕锚点，或跟随指针。</summary>
public enum HoverMenuPlacement
{
    ObjectScreenAnchor = 0,
    Pointer = 1,
}
