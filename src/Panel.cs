/*
 * Keeps one panel's fluent settings, queues user events, and redraws the panel for every session
 * that should see it. Render drains the event queue under a lock and runs the handler once for a
 * primary session that uses up the events. It then runs the handler again for each other receiving
 * session, without events. PostFrame compares each session's frame against the last frame that
 * session confirmed, and sends either the whole frame or a patch of the changed widgets. Panel<T>
 * adds a value that waiters receive when the panel exits. PanelPopout records which sessions hold
 * a popped-out copy, so that sibling sessions get a placeholder instead.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FairyView.Auth;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// FairyView 的面板实体。
/// </summary>
public class Panel
{
    /// <summary>面板唯一ID</summary>
    public int ID { get; } = Ids.NextPanel();

    /// <summary>该面板挂载的终端（全局面板默认是ServerTerminal.Instance）</summary>
    public Terminal Terminal { get; private set; }

    /// <summary>
    /// Each render pass calls this with a new builder. While it is null, Render, RenderFor and
    /// ResyncFor do nothing.
    /// </summary>
    internal PanelBuilder.PanelHandler handler;

    /// <summary>
    /// A null title is sent as "Panel {ID}" by BuildPanelMsg.
    /// </summary>
    internal string title;
    internal bool showTitle = true;
    internal int width = 320;
    internal int height = 240;
    /// <summary>
    /// Tells the client that w/h were set explicitly. FixSize, InitSize and Float set it; otherwise
    /// the 320×240 defaults go out with sizeSet false.
    /// </summary>
    internal bool sizeSet = false;
    /// <summary>是否允许拖入坞（FloatOnly ⇒ false）</summary>
    internal bool dockable = true;
    /// <summary>是否允许以浮窗形式存在</summary>
    internal bool floatable = true;
    /// <summary>最低可见权限；低于该权限的客户端不渲染该面板</summary>
    internal Role minRole = Role.Operator;

    /// <summary>是否置顶（默认否）</summary>
    internal bool topMost;
    /// <summary>是否根据内容自适应大小（默认否）</summary>
    internal bool autoSize;
    /// <summary>是否是模态窗口（默认否）</summary>
    internal bool modal;
    /// <summary>是否冻结（冻结时不接收事件、不渲染）</summary>
    internal bool frozen;
    /// <summary>是否固定大小（不可缩放）</summary>
    internal bool fixSize;

    /// <summary>坞位 (row, col, rowSpan, colSpan)，null=浮动</summary>
    internal int[] cell;
    internal bool toolbar;   // 声明为工具栏面板
    internal string toolbarViewport;      // 3D视口名
    internal bool side;          // 声明为视口侧栏面板
    internal string sideViewport;        // 视口侧栏的3D视口名
    internal bool webPopout;  // 内容可弹出到独立窗口（仅Web端）
    /// <summary>是否为独占操作面板</summary>
    internal bool exclusiveScope;
    /// <summary>
    /// Fallback for the "closable" field when closableOverride is null.
    /// </summary>
    internal bool userClosable;
    /// <summary>面板显式设置的可关闭性；null=回退到 userClosable</summary>
    internal bool? closableOverride;
    internal object instancingObject;
    /// <summary>浮窗初始位置 left/top/pivot/anchorPivot (session-level floating panels)</summary>
    internal float[] initPos;

    /// <summary>HoverMenu 悬浮菜单。每会话独立渲染。</summary>
    internal bool hoverMenu;
    /// <summary>
    /// These hover fields reach the def only when hoverMenu is true. A null pattern is sent as "",
    /// and the viewport is sent only when it is not empty.
    /// </summary>
    internal string hoverPattern;
    internal int hoverPlacement;
    /// <summary>菜单相对锚点的像素偏移</summary>
    internal int hoverOx;
    internal int hoverOy;
    internal int hoverDelay;
    internal string hoverViewport;
    /// <summary>会话隔离外观源：按会话取悬浮目标与屏幕坐标；无值=不挂该会话</summary>
    internal Func<WebTerminal, (string target, int cx, int cy)?> hoverStateFor;

    /// <summary>面板所依附的视口名（工具栏/侧栏/悬浮菜单），否则为 null</summary>
    internal string AttachedViewport => toolbar ? toolbarViewport : side ? sideViewport : hoverMenu ? hoverViewport : null;

    /// <summary>
    /// 0/1 flag changed with Interlocked, so that at most one delayed repaint is waiting at a time.
    /// </summary>
    int repaintFlight;
    public const int MaxBackoffRepaintMs = 500;
    /// <summary>
    /// Set once by Exit. Repaint, Render, RenderFor, EnqueueEvent and the post step of RunPass all
    /// check it.
    /// </summary>
    internal bool exited;

    public Panel TopMost(bool set) { topMost = set; return this; }
    public Panel AutoSize(bool set) { autoSize = set; return this; }
    /// <summary>
    /// Unlike InitSize, this also marks the panel as fixed size, so it cannot be resized.
    /// </summary>
    public Panel FixSize(int w, int h) { width = w; height = h; sizeSet = true; fixSize = true; return this; }
    public Panel InitSize(int w = 320, int h = 240) { width = w; height = h; sizeSet = true; return this; }
    /// <summary>
    /// Passing null hides the title bar and clears the title, so the def falls back to "Panel
    /// {ID}".
    /// </summary>
    public Panel ShowTitle(string t) { title = t; showTitle = t != null; return this; }
    public Panel Modal(bool set) { modal = set; return this; }
    public Panel Closable(bool set) { closableOverride = set; return this; }
    /// <summary>浮窗初始位置（左上角 px）+ 轴心 pivot + 锚在屏幕父节点上的 pivot（0..1）。默认 0,0,0,0,0,0。</summary>
    public Panel InitPos(int left, int top, float myPivotX = 0, float myPivotY = 0, float screenPivotX = 0, float screenPivotY = 0)
    { initPos = new[] { left, top, myPivotX, myPivotY, screenPivotX, screenPivotY }; return this; }
    /// <summary>声明为视口工具栏：紧贴视口边角，隐藏标题栏。</summary>
    public Panel AsToolbarPanel(string viewport, ToolbarAnchor anchor = ToolbarAnchor.LeftTop)
    {
        // Rejects an empty viewport and a panel already declared as a side bar. Declaring a
        // toolbar always hides the title bar.
        if (string.IsNullOrEmpty(viewport)) throw new ArgumentException("工具栏必须绑定一个已声明的 3D 视口名", nameof(viewport));
        if (side) throw new InvalidOperationException("面板已声明为视口侧栏，不能再声明为工具栏");
        toolbar = true; toolbarViewport = viewport; toolbarAnchor = anchor; showTitle = false; return this;
    }

    /// <summary>
    /// 声明为<b>视口侧栏</b>面板：渲染在视口的左/右边缘、全高，宽度为 width 像素，不可停靠。
    /// 不能与工具栏、模态或 HoverMenu 同时使用。
    /// </summary>
    public Panel AsSidePanel(string viewport, SideAnchor anchor = SideAnchor.Left, int width = 280)
    {
        // Checks run before any field changes, so a rejected call leaves the panel as it was.
        if (string.IsNullOrEmpty(viewport)) throw new ArgumentException("侧栏必须绑定一个已声明的 3D 视口名", nameof(viewport));
        if (toolbar) throw new InvalidOperationException("面板已声明为视口工具栏，不能再声明为侧栏");
        if (modal) throw new InvalidOperationException("模态面板不能声明为视口侧栏");
        if (hoverMenu) throw new InvalidOperationException("HoverMenu 面板不能声明为视口侧栏");
        // A negative width is clamped, for example -10 becomes 0. Side bars are never dockable.
        side = true; sideViewport = viewport; sideAnchor = anchor; sideWidth = Math.Max(width, 0); dockable = false; return this;
    }
    /// <summary>视口工具栏面板的贴边锚点。</summary>
    public enum ToolbarAnchor { LeftTop, RightBottom }

    /// <summary>视口侧栏面板的挂载边。</summary>
    public enum SideAnchor { Left, Right }
    internal ToolbarAnchor toolbarAnchor = ToolbarAnchor.LeftTop;
    internal SideAnchor sideAnchor = SideAnchor.Left;
    internal int sideWidth = 280;
    /// <summary>
    /// Stores the dock cell as [row, col, rowSpan, colSpan]. For example, DockAt(2, 1) gives [2, 1,
    /// 1, 1]. Invalid arguments throw before cell is touched.
    /// </summary>
    public Panel DockAt(int row, int col, int rowSpan = 1, int colSpan = 1)
    {
        if (row < 0) throw new ArgumentOutOfRangeException(nameof(row));
        if (col < 0) throw new ArgumentOutOfRangeException(nameof(col));
        if (rowSpan < 1) throw new ArgumentOutOfRangeException(nameof(rowSpan));
        if (colSpan < 1) throw new ArgumentOutOfRangeException(nameof(colSpan));
        cell = new[] { row, col, rowSpan, colSpan };
        return this;
    }
    /// <summary>
    /// A null cell makes the panel float. The given size is marked as explicitly set.
    /// </summary>
    public Panel Float(int w, int h) { cell = null; width = w; height = h; sizeSet = true; return this; }
    public Panel Dockable(bool set) { dockable = set; return this; }
    public Panel Floatable(bool set) { floatable = set; return this; }
    /// <summary>
    /// Floats the panel and forbids docking, but leaves floatable unchanged.
    /// </summary>
    public Panel ForceFloat() { cell = null; dockable = false; return this; }
    public Panel EnableWebPopout() { webPopout = true; return this; }
    /// <summary>设置面板的最低可见权限（默认 Operator）。</summary>
    public Panel MinRole(Role role) { minRole = role; return this; }

    /// <summary>标记本面板是否为独占操作面板（随 def 的 exclusive 标志下发）。</summary>
    public Panel ExclusiveScope(bool exclusive = true)
    {
        exclusiveScope = exclusive;
        return this;
    }
    /// <summary>面板关闭时执行的动作。</summary>
    public Panel OnExit(Action<Panel> action) { onExit += action; return this; }
    /// <summary>
    /// Multicast delegate; every handler added through OnExit runs once, at the end of the first
    /// Exit call.
    /// </summary>
    internal Action<Panel> onExit;

    /// <summary>
    /// Per-panel cache. Keys ending in a session suffix are removed by PruneSyncs once that session
    /// stops receiving the panel.
    /// </summary>
    internal readonly Dictionary<string, object> cache = new();
    /// <summary>
    /// Concurrent because events can arrive from several sessions at once. It is drained only
    /// inside Render, under renderLock.
    /// </summary>
    internal readonly ConcurrentQueue<(string wid, PanelEvent evt)> eventQueue = new();
    /// <summary>各组件要求的最低操作权限（每次渲染 pass 由建造器重新填写）</summary>
    internal readonly Dictionary<string, Role> widgetEnableRole = new();
    /// <summary>本渲染 pass 中按 wid 分组的待处理事件。</summary>
    internal Dictionary<string, List<PanelEvent>> passEvents;
    internal HashSet<string> lastPassWids;    // 上一次渲染 pass 结束后幸存的 wid 集
    internal Dictionary<string, object> lastDef; // 最近一次发出的 def
    /// <summary>
    /// Keyed by session ID. A missing entry means that session's next frame is sent in full.
    /// </summary>
    readonly ConcurrentDictionary<int, SessionSync> syncs = new(); // 每会话帧同步状态：已确认基线 + 待确认帧

    /// <summary>面板事件</summary>
    internal readonly record struct PanelEvent(string Kind, JsonElement Val, long Seq, string Cid);

    /// <summary>每会话一份帧同步状态：已被回执证明抵达的基线（增量补丁相对于它）与尚未确认的最新帧。</summary>
    sealed class SessionSync
    {
        /// <summary>
        /// Patches always name this frame's Seq as their base. Null forces a full frame.
        /// </summary>
        public FrameState Sent;     // 已被回执证明抵达的最近世代（= 线上基线）
        public FrameState Pending;  // 已发出、尚未确认的最新一帧
        /// <summary>
        /// Grows only when a frame is actually built for sending, so the sequence numbers a client
        /// sees are strictly increasing.
        /// </summary>
        public long Seq;             // 本会话已分配的最大世代号
        /// <summary>
        /// Reset to 0 by any delivery. Repaint reads the highest value over all sessions.
        /// </summary>
        public int Wasted;           // 连续失败次数（指数退避 repaint 用）
        public readonly object Lock = new();
    }

    /// <summary>
    /// One built frame, split into a comparable header and per-widget JSON, so the next frame can
    /// be compared widget by widget.
    /// </summary>
    sealed class FrameState
    {
        public long Seq;             // 世代号
        public string Header;        // 不含 seq、widgets 置 null 的面板消息 JSON：跨世代可比
        public string[] Ids;         // 各组件 id（位置错位 ⇒ 全量）
        public string[] Widgets;     // 各组件完整 JSON（patch 用）
    }

    /// <summary>
    /// Serializes the passes of Render and RenderFor, which share passEvents and widgetEnableRole;
    /// EnqueueEvent reads widgetEnableRole under it, so it never sees the table half refilled.
    /// The lock is re-entrant, so the recursive Render at the end of a pass runs inside it.
    /// </summary>
    readonly object renderLock = new();

    /// <param name="terminal">该面板挂载的终端；null 时挂到 ServerTerminal.Instance</param>
    public Panel(Terminal terminal)
    {
        // A null terminal falls back to the server terminal. The panel registers itself under its
        // ID at construction.
        Terminal = terminal ?? ServerTerminal.Instance;
        Terminal.RegisteredPanels[this.ID] = this;
    }

    // ===== 定义该面板 =====
    /// <summary>
    /// 设定面板的处理器，例如<br/><code> Define((builder)=>{}) </code><br/>
    /// 设定后立即渲染一次。
    /// </summary>
    public void Define(PanelBuilder.PanelHandler h) { handler = h; Render(); }

    /// <summary>请求面板重绘（后台值变化触发）。
    /// 同时只排一次延迟重绘；延迟随各会话连续发送失败次数指数退避，上限 MaxBackoffRepaintMs。
    /// </summary>
    public void Repaint(int repaintTimeMs = 30)
    {
        // A second call while a repaint is waiting returns at once; the one waiting render will
        // show the later state too.
        if (exited) return;
        // 已有重绘在排队时直接返回，避免大量事件各自触发 Render
        if (System.Threading.Interlocked.CompareExchange(ref repaintFlight, 1, 0) != 0) return;
        // The delay doubles per consecutive failed send, with the shift capped at 4 and the result
        // capped at 500 ms. For example, minMs 30 with Wasted 2 gives 120 ms, and Wasted 6 gives
        // 30<<4 = 480 ms. A minMs of 50 would give 800 ms, so the cap applies.
        var minMs = Math.Max(repaintTimeMs, GUI.MinRepaintMs);
        int maxWasted = 0;
        foreach (var q in syncs.Values) maxWasted = Math.Max(maxWasted, q.Wasted);
        var delay = Math.Min(MaxBackoffRepaintMs, minMs << Math.Min(maxWasted, 4));
        Task.Delay(delay).ContinueWith(_ =>
        {
            // The flag is cleared before rendering, so a repaint requested during this render can
            // schedule the next one.
            System.Threading.Interlocked.Exchange(ref repaintFlight, 0);
            // 延迟期间面板可能已退出
            if (!exited) Render();
        });
    }

    /// 关闭并注销本面板
    public virtual void Exit()
    {
        // The guard makes Exit idempotent. Unregistering comes before closePanel is posted and
        // before the onExit handlers run.
        if (exited) return;
        exited = true;
        Terminal.RegisteredPanels.TryRemove(ID, out _);
        var msg = Wire.Msg("closePanel"); msg["id"] = ID;
        PostToReceivers(Wire.Ser(msg));
        onExit?.Invoke(this);
    }

    /// <summary>把本面板提到最前。</summary>
    public void BringToFront()
    {
        var msg = Wire.Msg("front"); msg["id"] = ID;
        PostToReceivers(Wire.Ser(msg));
    }

    /// <summary>私有接收者：挂接的 WebTerminal 自身，及其想要本面板的非渲染子终端。</summary>
    WebTerminal[] PrivateReceivers()
    {
        // Only a WebTerminal owner has private receivers. These are the owner itself plus
        // non-renderer children that want this panel.
        if (Terminal is not WebTerminal wt) return Array.Empty<WebTerminal>();
        var list = new List<WebTerminal> { wt };
        foreach (var ch in wt.Children)
            if (ch != wt && !ch.IsRenderer && ch.WantsPanel(this)) list.Add(ch);
        return list.ToArray();
    }

    void PostToReceivers(string json) {
        // A private panel goes to each private receiver. Any other owner, such as the server
        // terminal, gets the message through its own PostText.
        if (Terminal is WebTerminal) {
            foreach (var wt in PrivateReceivers()) wt.PostText(json);
        } else Terminal.PostText(json);
    }


    /// <summary>把已有的面板从自己的挂接终端下放到另一个终端（支持解除共享）</summary>
    public void SwitchTerminal(Terminal newTerminal)
    {
        // The panel is unregistered from the old terminal before the field changes. The Render
        // that follows lets PruneSyncs drop sessions that no longer receive the panel.
        Terminal.RegisteredPanels.TryRemove(ID, out _);
        Terminal = newTerminal ?? ServerTerminal.Instance;
        Terminal.RegisteredPanels[ID] = this;
        Render();   // 按换挂后的接收者集重发
    }
    /// <summary>描述：挂接终端退出时，要自动做的动作</summary>
    public void IfTerminalQuit(Action action)
    {
        // Adds to the owning terminal at the time of the call; a later SwitchTerminal does not
        // move the action.
        lock (Terminal.quitActions) {
            Terminal.quitActions.Add(action);
        }
    }

    /// <summary>描述：冻结自身也就是让该面板不再响应任意事件性质的发生</summary>
    public void Freeze()
    {
        // While frozen, EnqueueEvent discards events instead of queuing them, and renders are
        // skipped.
        frozen = true;
    }

    /// <summary>描述：解冻后直接重绘</summary>
    public void UnFreeze()
    {
        // Redraws at once, because updates made while frozen were never sent.
        frozen = false;
        Render();
    }

    /// <summary>挂接终端退出：面板随之退出。</summary>
    internal void OnTerminalQuit()
    {
        Exit();
    }

    /// <summary>
    /// Filters run in order: exited/frozen, popped away for this sender (events on "__panel" are
    /// exempt), role below the widget's requirement from the last pass, and exclusive lock. A wid
    /// unknown to the last pass passes the role check. A null sender skips every filter except the
    /// first.
    /// </summary>
    internal void EnqueueEvent(string wid, string kind, JsonElement val, WebTerminal from, long seq = 0, string cid = null) {
        if (exited || frozen) return;
        if (from != null && wid != "__panel" && PanelPopout.PoppedAwayFor(ID, from)) return;
        lock (renderLock) if (widgetEnableRole.TryGetValue(wid, out var need) && from != null && from.User.Role < need) return;
        if (from != null && !LockManager.MayOperate(this, wid, from)) return;   // 独占：非持有者的事件静默丢弃
        eventQueue.Enqueue((wid, new PanelEvent(kind, val, seq, cid)));
        // The sender becomes the primary session, so the handler consumes its events while
        // rendering for that sender.
        Render(from);   // 以发事件的会话为主会话
    }

    /// <summary>事件合并渲染：刷空队列后由主会话消费事件跑一次处理器，再为其余接收会话逐个渲染（不再消费事件）。</summary>
    internal void Render(WebTerminal eventSession = null)
    {
        if (exited || frozen || handler == null) return;
        lock (renderLock) {
            // Groups the drained events by wid, keeping arrival order within each wid.
            passEvents = new Dictionary<string, List<PanelEvent>>();
            while (eventQueue.TryDequeue(out var ev))
            {
                if (!passEvents.TryGetValue(ev.wid, out var list)) passEvents[ev.wid] = list = new List<PanelEvent>();
                list.Add(ev.evt);
            }
            // Cleared so that this pass's builder fills it again. EnqueueEvent role checks then
            // use the latest layout.
            widgetEnableRole.Clear();
            if (Terminal is ServerTerminal)            // 全局面板：渲染给所有想要它的用户会话
            {
                var recvs = ServerTerminal.Sessions.Values.Where(s => !s.IsRenderer && s.WantsPanel(this)).ToArray();
                // With nobody to send to, the handler still runs once with the events so panel
                // state moves forward.
                if (recvs.Length == 0) { RunPass(null, consumeEvents: true, post: false); return; }   // 无接收者：仍消费事件推进状态，但不发送
                // Events are handed to exactly one pass. Every other receiver gets an empty
                // passEvents, so no event is processed twice.
                var primary = eventSession ?? recvs[0];
                RunPass(primary, consumeEvents: true, post: true);
                foreach (var s in recvs) {
                    if (s == primary) continue;
                    passEvents = new Dictionary<string, List<PanelEvent>>();
                    RunPass(s, consumeEvents: false, post: true);
                }
            }
            else
            {
                var wt = Terminal as WebTerminal;
                var recvs = PrivateReceivers();
                // The sender counts only if it is a receiver; otherwise the owning WebTerminal is
                // primary. If the owner is not a WebTerminal, primary is null and the events are
                // consumed without posting.
                var primary = (eventSession != null && recvs.Contains(eventSession)) ? eventSession : wt;
                RunPass(primary, consumeEvents: true, post: true);
                foreach (var s in recvs) {
                    if (s == primary) continue;
                    passEvents = new Dictionary<string, List<PanelEvent>>();
                    RunPass(s, consumeEvents: false, post: true);     // 后续会话不重复消费事件（主会话已消费）
                }
            }
            PruneSyncs();
            // Events queued during this pass trigger another pass right away, so none wait for an
            // unrelated render.
            if (!eventQueue.IsEmpty) Render(eventSession);
        }
    }

    /// <summary>仅向单个会话重发 def（重连/掉线恢复，别的会话不受影响）。</summary>
    internal void RenderFor(WebTerminal session)
    {
        if (exited || frozen || handler == null) return;
        lock (renderLock) {
            passEvents = new Dictionary<string, List<PanelEvent>>();
            // A fresh, empty passEvents keeps queued events in the queue for the next full Render.
            RunPass(session, consumeEvents: false, post: true);   // 只发 def，不回放遗留事件
        }
    }

    /// <summary>重同步：清掉该会话的差量基线，再给它发一次全量帧。</summary>
    internal void ResyncFor(WebTerminal session)
    {
        // Clearing both frames makes the next PostFrame see no baseline, so a full frame goes out.
        if (syncs.TryGetValue(session.ID, out var q))
            lock (q.Lock) { q.Sent = null; q.Pending = null; }
        RenderFor(session);
    }

    /// <summary>consumeEvents=主 pass（消费事件+诊断）；post=是否向该会话发送</summary>
    void RunPass(WebTerminal session, bool consumeEvents, bool post)
    {
        // A pass with no session uses a default UserInfo for the role check and the builder.
        var user = session?.User ?? new UserInfo();
        if (user.Role < minRole) {
            // 该会话无权看见此面板：关掉本会话可能显示的实例
            if (post && session != null) { syncs.TryRemove(session.ID, out _); var m = Wire.Msg("closePanel"); m["id"] = ID; session.PostText(Wire.Ser(m)); }
            return;
        }
        // Only the pass that actually handled events is urgent; the follow-up passes for other
        // receivers are not.
        bool urgent = consumeEvents && passEvents != null && passEvents.Count > 0;   // 本 pass 消费了事件：紧急发送

        var pb = new PanelBuilder(this, user, null, session);
        // The previous dispatch session is restored even if the handler throws. A throwing handler
        // is logged, and whatever it built before the throw is still sent.
        var prevSession = GUI.dispatchSession;
        GUI.dispatchSession = session;
        try { handler(pb); } catch (Exception e) { Console.WriteLine($"[FairyView] panel {ID} handler exception: {e}"); }
        finally { GUI.dispatchSession = prevSession; }
        if (consumeEvents) pb.DiagnosePass();
        // The handler may have called Exit; in that case nothing is sent.
        if (exited || post == false || session == null) return;

        var msg = PanelPopout.PoppedAwayFor(ID, session) ? BuildPopoutAwayDef()   // 已弹出到别处：发占位 def
                                                    : BuildDef(pb);                 // 普通 def
        lastDef = msg;
        PostFrame(session, msg, urgent);
    }

    /// <summary>发送一帧：与该会话已确认的基线比较，头部或组件 id 序列变化时发全量帧，否则只发变化组件的 patch。</summary>
    void PostFrame(WebTerminal session, Dictionary<string, object> msg, bool urgent)
    {
        // 组件按原始 JSON 切片（Ser 一次）：整体重发 / patch 逐片比较都不需要重新序列化
        var def = (Dictionary<string, object>)msg["def"];
        var wlist = (List<object>)def["widgets"];
        int n = wlist.Count;
        var ids = new string[n]; var frag = new string[n];
        for (int i = 0; i < n; i++) {
            frag[i] = Wire.Ser(wlist[i]);
            ids[i] = wlist[i] is Dictionary<string, object> wd && wd.TryGetValue("id", out var o) ? o as string : null;
        }
        var q = syncs.GetOrAdd(session.ID, _ => new SessionSync());
        FrameState fs;
        string wire;
        lock (q.Lock) {
            // The diff uses the last confirmed frame, not the pending one, so a patch only assumes
            // state the client has confirmed.
            var last = q.Sent;                               // 基线用已确认世代
            var seq = q.Seq + 1;
            // Dropping seq and nulling widgets makes the header depend only on panel settings, so
            // identical settings give an identical string.
            msg.Remove("seq");                               // seq 不进头部：跨世代的 Header 才稳定可比
            def["widgets"] = null;
            var header = Wire.Ser(msg);
            def["widgets"] = wlist;
            fs = new FrameState { Seq = seq, Header = header, Ids = ids, Widgets = frag };
            // A full frame goes out when there is no baseline, the header changed, the widget
            // count changed, or any id moved position.
            bool full = last == null || last.Header != header || last.Ids.Length != n
                        || !ids.AsSpan().SequenceEqual(last.Ids);
            if (full) {
                // The full frame is spliced together rather than serialized again. Seq goes first
                // and the header's leading '{' is dropped. The 14-character "widgets":null marker
                // is replaced by the joined widget fragments, and the rest of the header follows.
                var hi = header.IndexOf("\"widgets\":null", System.StringComparison.Ordinal);
                var sb = new System.Text.StringBuilder(header.Length + 32 + frag.Sum(s => s.Length + 1));
                sb.Append("{\"seq\":").Append(seq).Append(',').Append(header, 1, hi - 1).Append("\"widgets\":[");
                for (int i = 0; i < n; i++) { if (i > 0) sb.Append(','); sb.Append(frag[i]); }
                sb.Append(']').Append(header, hi + 14, header.Length - hi - 14);
                wire = sb.ToString();
            } else {
                // Each changed widget becomes a pair of index and JSON. For example, if only
                // widget 2 differs from the base, the result is "w":[[2,{...}]].
                var ps = new System.Text.StringBuilder(); int ch = 0;
                for (int i = 0; i < n; i++) {
                    if (frag[i] == last.Widgets[i]) continue;
                    if (ch > 0) ps.Append(',');
                    ps.Append('[').Append(i).Append(',').Append(frag[i]).Append(']'); ch++;
                }
                // While a frame is still unconfirmed, even an empty patch goes out and replaces it
                // as the pending frame.
                if (ch == 0 && q.Pending == null) return;    // 无变化且无待确认帧：不发
                wire = $"{{\"t\":\"panelPatch\",\"id\":{ID},\"seq\":{seq},\"base\":{last.Seq},\"w\":[{ps}]}}";
            }
            q.Seq = seq;
            // Only the newest frame is tracked; an older pending frame is simply forgotten.
            q.Pending = fs;     // 取代旧 pending
        }
        // The first callback runs on delivery and the second when the send is dropped. Both lock
        // q, because they can run on other threads.
        session.PostText(wire, $"panel:{ID}", urgent, () => {
            lock (q.Lock) {
                q.Sent = fs;                             // 此帧已抵达：成为新基线
                // Pending is cleared only if it is still this frame, so a late confirmation of an
                // older frame keeps a newer pending frame.
                if (ReferenceEquals(q.Pending, fs)) q.Pending = null;
                q.Wasted = 0;
            }
        }, () => { lock (q.Lock) q.Wasted++; });     // 发送队列丢弃：记失败次数
    }

    /// <summary>清掉已不再接收本面板的会话的帧同步状态及其会话缓存。</summary>
    void PruneSyncs()
    {
        if (syncs.IsEmpty) return;
        foreach (var sid in syncs.Keys)
        {
            // A global panel keeps a session while it exists. A private panel keeps its own
            // terminal and sessions in the same group as that terminal.
            bool present = (this.Terminal is ServerTerminal)
                ? ServerTerminal.Sessions.ContainsKey(sid)
                : this.Terminal.ID == sid || (ServerTerminal.Sessions.TryGetValue(sid, out var w) && this.Terminal is WebTerminal own && w.SameGroup(own));
            if (!present) {                   // 本面板不再渲染给该会话了
                syncs.TryRemove(sid, out _);
                var suffix = PanelBuilder.SessionSuffix(sid);   // 会话缓存键以会话后缀结尾
                foreach (var k in cache.Keys.Where(x => x.EndsWith(suffix, System.StringComparison.Ordinal)).ToArray()) cache.Remove(k);
            }
        }
    }

    // ===== 弹出到独立窗口 =====
    internal void NotifyPopoutChanged()
    {
        // Dropping every baseline makes the next frame full for each session, since popped-out
        // panels swap in a placeholder def.
        syncs.Clear();   // 所有会话下一帧为全量帧
        Render();
    }

    /// <summary>弹出后原处显示的占位 def：一个"已弹出"标签。</summary>
    Dictionary<string, object> BuildPopoutAwayDef()
        => BuildPanelMsg(new List<object> {
            new Dictionary<string, object> { ["k"] = "label", ["id"] = "lb:popped-out", ["text"] = "已弹出到其他标签页" }
        }, poppedOut: true, session: null);

    /// <summary>按建造器的根组件构建本帧普通 def。</summary>
    Dictionary<string, object> BuildDef(PanelBuilder pb) => BuildPanelMsg(pb.RootWidgets, poppedOut: false, session: pb.Session);

    /// <summary>
    /// Builds the "panel" message. Title falls back to "Panel {ID}", and closable takes the
    /// explicit setting before userClosable.
    /// </summary>
    Dictionary<string, object> BuildPanelMsg(object widgets, bool poppedOut, WebTerminal session)
    {
        var msg = Wire.Msg("panel");
        msg["id"] = ID;
        msg["global"] = Terminal is ServerTerminal;
        var def = new Dictionary<string, object> {
            ["title"] = title ?? $"Panel {ID}",
            ["showTitle"] = showTitle,
            ["cell"] = cell,
            ["dockable"] = dockable,
            ["floatable"] = floatable,
            ["w"] = width,
            ["h"] = height,
            ["sizeSet"] = sizeSet,
            ["topMost"] = topMost,
            ["modal"] = modal,
            ["autoSize"] = autoSize,
            ["fixSize"] = fixSize,
            ["toolbar"] = toolbar,
            ["toolbarViewport"] = toolbarViewport,
            ["toolbarAnchor"] = (int)toolbarAnchor,
            ["side"] = side,
            ["sideViewport"] = sideViewport,
            ["sideAnchor"] = (int)sideAnchor,
            ["sideWidth"] = sideWidth,
            ["initPos"] = initPos,      // 浮窗初始位置（始终发送）
            ["closable"] = closableOverride ?? userClosable,   // 面板显式设置优先，否则回退创建时的用户设置
            ["exclusive"] = exclusiveScope,
            ["popout"] = webPopout,
            ["poppedOut"] = poppedOut,
            ["widgets"] = widgets
        };
        if (hoverMenu) {
            def["hovermenu"] = true;
            def["hoverPattern"] = hoverPattern ?? "";
            def["hoverPlacement"] = hoverPlacement;
            def["hoverOx"] = hoverOx;
            def["hoverOy"] = hoverOy;
            def["hoverDelay"] = hoverDelay;       // 悬停显示延迟
            if (!string.IsNullOrEmpty(hoverViewport)) def["hoverViewport"] = hoverViewport;
            // The placeholder is built with no session, so it never carries a hover target. A
            // hover target is sent only when one is returned and it is not empty.
            var hs = session == null ? null : hoverStateFor?.Invoke(session);   // 会话隔离的悬浮目标
            if (hs != null && !string.IsNullOrEmpty(hs.Value.target)) {         // 有目标才下发
                def["hoverTarget"] = hs.Value.target; def["hoverSx"] = hs.Value.cx; def["hoverSy"] = hs.Value.cy;
            }
        }
        msg["def"] = def;
        return msg;
    }
}

/// <summary>
/// 带泛型返回值的面板类型。<br/>
/// </summary>
/// <remarks>
/// 有时候，我们既要操作布局，又想通过一个引用直接获取一个输入框的未来的值，
/// 那么，使用这个操作模板，去获得一个面板就可以在把操作的句柄传递给别人完成后等待未来取值。
/// </remarks>
public class Panel<T> : Panel
{
    /// <summary>
    /// Written before the semaphore is released in Exit(T), so a waiter wakes up to the value
    /// already set.
    /// </summary>
    public T RetVal = default;   // 面板完成时的返回值（可 await done.WaitAsync() 等待）
    /// <summary>
    /// Starts at 0, so waiting blocks until Exit(T) releases it.
    /// </summary>
    internal readonly System.Threading.SemaphoreSlim done = new(0);

    /// <param name="terminal"></param>
    public Panel(Terminal terminal) : base(terminal)
    {
    }

    /// <summary>
    /// 完成当前这个操作型的页面（用户做了操作了确认按钮后应该调用完成该面板）
    /// </summary>
    /// <param name="val">从面板上取出的值是在这里返回的</param>
    public void Exit(T val)
    {
        // Stores the value and wakes one waiter, then runs the normal Exit.
        RetVal = val;
        done.Release();
        Exit();
    }

    /// <summary>
    /// 定义面板的布局和点击会话（操作）
    /// </summary>
    public void Define2(PanelBuilder<T>.PanelHandler panel) => Define(pb => panel(new PanelBuilder<T>(this, pb.User, pb.RootWidgets, pb.Session)));
}

/// <summary>弹出持有者注册表。</summary>
internal static class PanelPopout
{
    /// <summary>
    /// A session holding the popout keeps its root session ID, which lets siblings under the same
    /// root detect it.
    /// </summary>
    static readonly ConcurrentDictionary<int, ConcurrentDictionary<int, int>> Holders = new();   // panelId→{sessionId→rootId}
    /// <summary>
    /// Adding again for the same session overwrites its root.
    /// </summary>
    public static void Add(int panelId, int sessionId, int rootId) { lock (Holders) Holders.GetOrAdd(panelId, _ => new ConcurrentDictionary<int, int>())[sessionId] = rootId; }
    /// <summary>
    /// Returns true when no holders are left, including when the panel had none.
    /// </summary>
    public static bool Remove(int panelId, int sessionId) {        // 返回：是否清空
        lock (Holders) {
            if (!Holders.TryGetValue(panelId, out var d)) return true;   // 无记录视为已清空
            d.TryRemove(sessionId, out _);
            if (d.IsEmpty) { Holders.TryRemove(panelId, out _); return true; }
            return false;
        }
    }
    public static bool HasHolders(int panelId) => Holders.TryGetValue(panelId, out var d) && !d.IsEmpty;
    /// <summary>
    /// True only when another session under the same root holds the popout. For example, with
    /// sessions 7 and 9 under root 4 and session 9 holding panel 3, the answer is true for 7 and
    /// false for 9. The popout window's own session always renders the panel.
    /// </summary>
    public static bool PoppedAwayFor(int panelId, WebTerminal session) {
        if (session == null || session.PopoutPanelId == panelId) return false;   // 弹出会话自己仍渲染
        if (!Holders.TryGetValue(panelId, out var d) || d.IsEmpty) return false;
        var rootId = session.Root.ID;
        foreach (var k in d) if (k.Value == rootId && k.Key != session.ID) return true;
        return false;
    }
    /// <summary>根会话更换时重绑持有者。</summary>
    public static void Rehome(int oldRootId, int newRootId) {
        // Points every holder under the old root to the new root, so PoppedAwayFor keeps matching
        // sibling sessions.
        foreach (var d in Holders.Values)
            foreach (var k in d.ToArray()) if (k.Value == oldRootId) d[k.Key] = newRootId;
    }
}
