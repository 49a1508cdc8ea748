/*
 * Binds a named viewport panel to a scene store that the scene registry looks up or creates under
 * that name. It routes props, painters, scene-state issues, hover menus, operations, side panels
 * and status text to that scene. The constructor registers the name per terminal under a static
 * lock and throws if a live viewport on the same terminal already holds it. On exit the viewport
 * unregisters the name and exits the other panels attached to its name. It then notifies the op
 * registry and drops the scene unless it was marked retained. Show emits the client widget shell
 * and decides when a close request ends the panel.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Text.Json;
using FairyView.Protocol;
using static FairyView.CommonSceneState;

namespace FairyView;

/// <summary>
/// 场景级视口面板。持有一个 <see cref="SceneStore"/>，视口名 = 场景注册表的键（没有第二个名字）。
/// <para>
/// 渲染类操作（<see cref="AddProp{T}"/>/<see cref="Issue"/>/<see cref="GetPainter"/>…）直接作用于该视口的 3D 场景。
/// 视口退出时，绑在它上的面板随之退出；场景除非被保留（<see cref="RetainScene"/>），也随之释放。
/// </para>
/// </summary>
public class Viewport : Panel
{
    /// <summary> 视口名 =场景注册表的键。 </summary>
    public string ViewportName { get; }

    /// <summary> true = 该名字原本已有场景，本次沿用并重装；false = 新建。 </summary>
    public bool SceneReattached { get; }

    /// <summary>
    /// Optional veto checked when the client asks to close; null lets the close go ahead.
    /// </summary>
    private readonly Func<bool>? closing;
    internal readonly SceneStore store;

    public Viewport(Terminal terminal, Func<bool>? canClose = null, string? name = null) : base(terminal)
    {
        // A blank or null name falls back to "vp" plus the panel ID, so panel 7 becomes "vp7".
        this.ViewportName = string.IsNullOrWhiteSpace(name) ? $"vp{ID}" : name;
        this.closing = canClose;
        // created is false when the registry already held a store under this name, in which case
        // that scene is reused as is.
        store = SceneRegistry.GetOrCreate(ViewportName, out bool created);
        SceneReattached = !created;
        // Must come after ViewportName is set, because the registration key is built from it;
        // throws when the name is taken on this terminal.
        RegisterName();
        this.onExit += p =>
        {
            UnregisterName();
            // 视口退出时关掉绑在它上的、仍在运行的面板。
            IEnumerable<Panel> panels = Terminal.RegisteredPanels.Values;
            // A viewport on any other terminal also searches the server terminal's panels, so
            // children opened there close with it.
            if (Terminal is not ServerTerminal)
                panels = panels.Concat(ServerTerminal.Instance.RegisteredPanels.Values);   // 跨终端的也搜
            // Children are matched by AttachedViewport equal to this name, and the viewport itself
            // is excluded so its own Exit is not called again.
            var children = panels
                .ToArray()   // 快照：Exit 会改注册表字典
                .Where(cp => !ReferenceEquals(cp, this) && cp.AttachedViewport == ViewportName)
                .ToArray();
            foreach (var c in children) c.Exit();
            // The op registry is told about the close before the scene may be dropped below.
            OpRegistry.OnViewportClosed(ViewportName,Terminal);
            if (!store.Retained) SceneRegistry.Drop(ViewportName);   // 默认立刻释放；Retained=跳过
        };
        // The viewport shell goes on screen as soon as the viewport exists.
        Show();
    }

    /// <summary>把道具加入本视口的场景。</summary>
    public T AddProp<T>(T prop) where T : SceneProp
    {
        // The owner is set before Add so the prop already points at this scene's store when the
        // store receives it.
        prop.owner = store;
        store.Add(prop);
        return prop;
    }

    /// <summary>按名字模式移除场景中的道具。</summary>
    public void RemoveNamePattern(string namePattern) => store.RemovePattern(namePattern);

    /// <summary>取本视口场景下的具名绘图器。</summary>
    public Painter GetPainter(string name) => Painter.GetPainter(ViewportName, name);

    /// <summary>向本视口的场景下发一条场景状态指令。</summary>
    public void Issue(CommonSceneState state, Terminal? terminal = null) => state.IssueVia(store, terminal);

    /// <summary>声明绑在本视口上的悬停菜单，并在服务器终端上启动。</summary>
    public HoverMenu DeclareHoverMenu(string pattern, Action<PanelBuilder, string> build, Action<HoverMenu>? configure = null)
    {
        // configure runs before the menu is started, so the name, placement, offsets and delay it
        // sets are read when StartOnTerminal builds the panel.
        var menu = HoverMenus.Declare(pattern, build);
        configure?.Invoke(menu);
        // Set after configure, so any Viewport value set there is replaced by this viewport's
        // name.
        menu.Viewport = ViewportName;
        menu.StartOnTerminal(ServerTerminal.Instance);
        return menu;
    }

    /// <summary>在本视口上启动一个场景操作。</summary>
    public void Start<T>(SceneUIOperation<T> op, Terminal? terminal = null)
        => op.StartOn(ViewportName, terminal ?? GUI.dispatchSession ?? Terminal);

    /// <summary>视口退出后是否保留场景。返回 this 链式。</summary>
    public Viewport RetainScene(bool retain = true)
    {
        // Only read by the exit handler, so it can be changed at any point before the viewport
        // exits.
        store.Retained = retain;
        return this;
    }

    // ---------- 视图模式 ----------

    /// <summary>
    /// 声明该视口的初始视图模式（<see cref="ViewMode.ThreeD"/>/<see cref="ViewMode.TopDown"/>），
    /// <paramref name="locked"/> = 是否锁定该模式。直接切换，无过渡。返回 this 链式。
    /// </summary>
    public Viewport InitViewMode(ViewMode mode, bool locked = false) { Issue(new SetViewMode { Mode = mode, Locked = locked, TransitionMs = 0 }); return this; }
    /// <summary>声明侧边栏并附着本视口。</summary>
    public Panel DeclareSidePanel(Panel.SideAnchor anchor = Panel.SideAnchor.Left, int width = 280)
        => new Panel(Terminal).AsSidePanel(ViewportName, anchor, width);

    /// <summary>视口状态栏文字。可多次 = 最后一次胜出；text 为空且未给 hint 时同时清空提示。</summary>
    public void SetStatusText(string text, Color? color = null, string? hint = null, Terminal? terminal = null)
    {
        var issue = new SetViewportStatusBar { Text = text };
        if (color.HasValue) issue.Color = color.Value;
        // SetStatusText("") sends empty text with an empty hint, clearing both, while
        // SetStatusText("", hint: "x") clears the text but keeps the hint "x".
        if (hint is not null) issue.Hint = hint;
        else if (string.IsNullOrEmpty(text)) issue.Hint = "";
        Issue(issue, terminal);
    }

    // ---- 命名表（仅进程内）。(终端, 名) 同时只能被一个活视口持有：同一终端上再开同名视口 → 构造即抛。

    static readonly object nameLock = new();
    /// <summary>
    /// Keyed by the terminal's hash code and the viewport name; guarded by nameLock.
    /// </summary>
    static readonly Dictionary<(int, string), Viewport> liveByName = new();   // (终端, 名) 唯一

    void RegisterName()
    {
        var key = (Terminal.GetHashCode(), ViewportName);
        lock (nameLock)
        {
            // An entry held by this same instance or by a viewport that has already exited is
            // overwritten rather than rejected.
            if (liveByName.TryGetValue(key, out var other) && !ReferenceEquals(other, this) && !other.exited)
                throw new InvalidOperationException("Viewport name '" + ViewportName + "' is already in use on this terminal.");
            liveByName[key] = this;   // UnregisterName 随退出自动移除
        }
    }
    void UnregisterName()
    {
        var key = (Terminal.GetHashCode(), ViewportName);
        // Removes the entry only while it still points to this instance, so a newer viewport that
        // took the name keeps its entry.
        lock (nameLock) { if (liveByName.TryGetValue(key, out var p) && ReferenceEquals(p, this)) liveByName.Remove(key); }
    }

    // ---------- 每终端渲染 ----------

    /// <summary>Define 实现：声明视口壳 + 退出条件。</summary>
    internal void Show()
    {

        // The builder runs on every render: it emits the viewport widget with the fixed id "vp"
        // and checks for a close request.
        Define(pb =>
        {
            pb.RootWidgets.Add(new Dictionary<string, object?>
            {
                ["k"] = "viewport",
                ["id"] = "vp",
                ["name"] = ViewportName,
            });
            // Exits only when the close override is not explicitly false, the client is requesting
            // a close, and the closing callback, if any, returns true.
            if (closableOverride != false && pb.Closing() && (closing?.Invoke() ?? true))
                Exit();
        });
    }
    public void SetTransport(Transport transport, PixelStreamOptions? options = null)
    {
        (Terminal ?? ServerTerminal.Instance).PostText(TransportMessage(ViewportName, transport, options));
        // The pixel stream coordinator is told about the change after the message has been posted.
        FairyView.Server.PixelStreamCoordinator.OnTransportChanged(ViewportName, transport, options);
    }

    /// <summary>The "transport" message of SetTransport; the pixel stream coordinator replays it to new sessions.</summary>
    internal static string TransportMessage(string viewportName, Transport transport, PixelStreamOptions? options)
    {
        // The message carries the viewport name and the numeric transport mode, plus size, fps and
        // quality only when options are given.
        var msg = Wire.Msg("transport");
        msg["viewport"] = viewportName;
        msg["mode"] = (int)transport;
        if (options is not null) msg["options"] = new Dictionary<string, object?>
        {
            ["w"] = options.Width, ["h"] = options.Height,
            ["fps"] = options.Fps, ["q"] = options.Quality,
        };
        return Wire.Ser(msg);
    }
}

/// <summary>视口的传输方式：Scene = 客户端自己渲染场景；Pixel = 渲染端出图，服务器转发像素帧。</summary>
public enum Transport
{
    Scene = 0,
    Pixel = 1,
}

/// <summary>像素流参数：画面尺寸、帧率与 JPEG 质量。</summary>
public class PixelStreamOptions
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; } = 30;
    public int Quality { get; set; } = 80;
}
