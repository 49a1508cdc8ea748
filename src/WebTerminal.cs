/*
 * Holds one browser client's WebSocket connection: outgoing text and binary messages are queued by
 * Enqueue and written by a single SendLoop, which lets at most an auto-tuned number of
 * unacknowledged bytes be in flight. Ordered items (commands, with urgent ones pushed to the
 * front) are always taken before keyed binary frames, and a keyed frame that is still queued is
 * overwritten in place by its newer version. OnAck drains the sent-size ledger that
 * WaitCreditAsync checks, and the acks it counts also feed the delivery-rate estimate that resizes
 * the budget. Frames whose key starts with "painter:" update per-scene offered and delivered
 * counters, and these can produce a bwhint message queued ahead of the frame. Popout clients join
 * a root terminal's children so that camera and pointer poses resolve to whichever group member
 * owns a viewport.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using FairyView.Protocol;
using FairyView.Server;

namespace FairyView;

/// <summary>
/// A Terminal bound to one WebSocket; the remote endpoint string doubles as its Description and as
/// the session name in queue warnings.
/// </summary>
public class WebTerminal : Terminal
{
    private readonly WebSocket socket;
    private readonly string remoteEndPoint;

    public override string Description => remoteEndPoint;

    /// Renderer role: set for the client that renders the scene.
    public bool IsRenderer { get; internal set; }
    internal bool authenticated;

    /// Popout window: the panel it shows (0 = the renderer canvas), and the
    /// parent session the client asked for (0 = its own new group).
    public int PopoutPanelId { get; internal set; }
    /// <summary>
    /// Set by AttachChild and cleared by DetachChild; null marks a root.
    /// </summary>
    public WebTerminal Parent { get; internal set; }
    /// <summary>
    /// Follows Parent a single step rather than a chain, so the group stays flat only when children
    /// are attached to roots.
    /// </summary>
    public WebTerminal Root => Parent ?? this;  // the session group's canonical id
    internal int requestedParentId;

    /// <summary>
    /// Registers by the child's ID, so attaching a second terminal with the same ID replaces the
    /// first entry.
    /// </summary>
    internal void AttachChild(WebTerminal child)
    {
        child.Parent = this;
        children[child.ID] = child;
    }

    /// <summary>
    /// Parent is cleared only if it still points here, so detaching from an old parent after the
    /// child was re-attached elsewhere leaves the new link intact.
    /// </summary>
    internal void DetachChild(WebTerminal child)
    {
        children.TryRemove(child.ID, out _);
        if (ReferenceEquals(child.Parent, this)) child.Parent = null;
    }

    /// <summary>
    /// Reads Root's dictionary, so on a child this returns its live siblings (itself included), not
    /// children of its own.
    /// </summary>
    internal WebTerminal[] Children => Root.children.Values.Where(c => c.Alive).ToArray();

    /// The group's root followed by its live children.
    internal IEnumerable<WebTerminal> Group
    {
        // Lazy: the root is yielded even when it is no longer Alive, and children are read live at
        // enumeration time.
        get
        {
            var root = Root;
            yield return root;
            foreach (var c in root.children.Values)
                if (c.Alive) yield return c;
        }
    }

    internal bool SameGroup(WebTerminal other) => other != null && ReferenceEquals(Root, other.Root);

    /// The session that owns the given viewport's camera/pointer pose.
    internal WebTerminal ActiveSessionFor(string viewport)
    {
        // The first live child whose popoutViewports holds the viewport wins, else the root; a
        // null or empty viewport always resolves to the root. ConcurrentDictionary enumeration has
        // no defined order, so if two children claim one viewport either may be picked.
        var root = Root;
        if (!string.IsNullOrEmpty(viewport))
            foreach (var c in root.children.Values)
                if (c.Alive && c.popoutViewports.Contains(viewport)) return c;
        return root;
    }

    /// Whether this client should receive the given panel's pixels. A client whose
    /// popout is "at" a different panel drops it, so moving a popout releases the
    /// old panel's stream without the client having to say goodbye.
    internal bool WantsPanel(Panel p)
    {
        // A non-popout client (PopoutPanelId 0) takes every panel. A popout at panel 5 takes panel
        // 5 and any panel attached to one of its viewports; every other panel passes only if it is
        // a hover menu with no hover viewport while the popout owns at least one viewport.
        if (PopoutPanelId != 0 && p.ID != PopoutPanelId &&
            (p.AttachedViewport == null || !popoutViewports.Contains(p.AttachedViewport)))
            return p.hoverMenu && p.hoverViewport == null && popoutViewports.Length != 0;
        return true;
    }

    /// Whether this client should receive a stream shared by every client that
    /// shows the scene—the cut drivers that have no per-viewport request.
    internal bool WantsScene(string scene) =>
        PopoutPanelId == 0 || (scene != null && popoutViewports.Contains(scene));

    /// <summary>
    /// Read without locking by WantsPanel, WantsScene and ActiveSessionFor; an empty array means
    /// the popout owns no viewport.
    /// </summary>
    internal string[] popoutViewports = Array.Empty<string>();

    // ---- shared viewport state: answered from the browser's own report ----
    private readonly ConcurrentDictionary<int, WebTerminal> children = new();
    /// <summary>
    /// Latest pose this client itself reported, per viewport; readers reach it through
    /// ActiveSessionFor, so a child can answer with the root's pose.
    /// </summary>
    private readonly ConcurrentDictionary<string, CameraPose> cameraPoses = new();
    private readonly ConcurrentDictionary<string, PointerPose> pointerPoses = new();

    public override bool TryGetCamera(string viewport, out CameraPose pose)
    {
        // A false result means the owning session never reported this viewport, even if another
        // group member did.
        pose = default;
        if (string.IsNullOrEmpty(viewport)) return false;
        var owner = ActiveSessionFor(viewport);                 // same camera for the whole group
        return owner.cameraPoses.TryGetValue(viewport, out pose);
    }

    public override bool TryGetPointer(string viewport, out PointerPose pose)
    {
        pose = default;
        if (string.IsNullOrEmpty(viewport)) return false;
        var owner = ActiveSessionFor(viewport);                 // same pointer for the whole group
        return owner.pointerPoses.TryGetValue(viewport, out pose);
    }

    /// Only this session's own latest report; children use it to keep a
    /// path's input on the path that owns the live camera.
    internal bool TryGetOwnCamera(string viewport, out CameraPose pose)
    {
        pose = default;
        return !string.IsNullOrEmpty(viewport) && cameraPoses.TryGetValue(viewport, out pose);
    }

    /// <summary>
    /// Overwrites the previous report and stamps the arrival time, so ReportTick is server time,
    /// not client time.
    /// </summary>
    internal void StorePointerReport(string viewport, PointerPose incoming)
    {
        if (string.IsNullOrEmpty(viewport)) return;
        pointerPoses[viewport] = incoming with { ReportTick = Environment.TickCount64 };
    }

    /// <summary>
    /// LastGestureTick is carried forward from the previous report unless this one is a gesture: a
    /// gesture at t=1000 followed by a plain report at t=1500 leaves ReportTick 1500 and
    /// LastGestureTick 1000. With no earlier report, prev is the default CameraPose.
    /// </summary>
    internal void StoreCameraReport(string viewport, CameraPose incoming, bool gesture)
    {
        if (string.IsNullOrEmpty(viewport)) return;
        var now = Environment.TickCount64;
        cameraPoses.TryGetValue(viewport, out var prev);
        cameraPoses[viewport] = incoming with
        {
            ByUserGesture = gesture, ReportTick = now, LastGestureTick = gesture ? now : prev.LastGestureTick
        };
    }

    /// Tunables over built-in defaults:
    ///   InFlightBudgetBytes/MinInFlightBytes – ceiling/floor of the auto-tuned
    ///     ack budget. Effective budget = measured delivery rate × TargetInflightMs,
    ///     clamped into [MinInFlightBytes … InFlightBudgetBytes]. The ceiling caps
    ///     buffering on a fast link (cross-user lag); the floor keeps one frame
    ///     deliverable on a stalling link so it's replaced, not stalled. Before any
    ///     ack arrives it assumes the ceiling.
    ///   TargetInflightMs – target in-flight time. Larger smooths
    ///     choppy links and pipelines big frames, but raises latency and coalesces.
    ///     Smaller is snappier but throughput-limited on lossy links.
    ///   AckStallTimeoutMs – longest one credit wait; exceeding it assumes ACKs
    ///     stopped arriving on a live socket (mid-path drop), clears accounting and
    ///     resumes, so a dead-but-open link stalls one frame period, not forever.
    ///   BwHintWindowMs – averaging window (and stall window) for the pixel-pacing
    ///     hint; shorter reacts faster and is noisier.
    ///   BwHintMinOfferedBps – below this, a slowdown isn't worth announcing at all.
    ///   BwHintIntervalMs – minimum spacing between hints, per scene and session.
    public static long InFlightBudgetBytes = 512 * 1024;
    public static long MinInFlightBytes = 16 * 1024;   // exists so one huge frame can be *sent* (it replaces what's stale) but never stalls the link
    /// <summary>
    /// These are public static, so one assignment changes every session; effectiveBudget copies
    /// InFlightBudgetBytes only when a terminal is constructed, and later reads re-clamp it with
    /// Math.Min against the current ceiling.
    /// </summary>
    public static int  TargetInflightMs = 250;
    public static int  AckStallTimeoutMs = 3000;
    public static int  BwHintWindowMs = 3000;
    public static long BwHintMinOfferedBps = 300 * 1024;
    public static int  BwHintIntervalMs = 60 * 1000;
    // Backpressure. Bounded fan-out means the send queue is normally empty; it only
    // grows when the browser can't keep up, and the fix is *fresher* frames, not
    // more. So the queue is split by reliability: newest-only frames are
    // coalesced (a new one replaces an unsent older one, which can never be sent,
    // so nothing is silently lost—the receiver has the newer state too); commands are
    // FIFO and almost never queue. When the queue can't drain, we skip over
    // stale frames and warn (throttled); only a hard cap drops the connection, and
    // even then it reconnects and replays an authoritative snapshot.
    //
    // Flow control: TCP acks as soon as the browser's *kernel* has the bytes, so a
    // tab hung in synchronous JS never backs TCP up and .NET keeps "succeeding" into
    // a giant TCP buffer—the queue then can't stop it. So each frame is sent only
    // while fewer than the auto-tuned budget are unacknowledged by the receiver.
    private class OutItem
    {
        /// <summary>
        /// Must not change after enqueue: queuedBytes is adjusted by Data.Length on replacement and
        /// subtracted by the same length on dequeue.
        /// </summary>
        public byte[] Data;
        public bool IsText;
        public string VolatileKey;     // null = ordered/command; else latest-wins slot
        public Action OnSent;          // invoked (on the wire) after the frame is sent
        public Action OnReplaced;      // invoked if this *unsent* frame is superseded
    }

    /// Per-viewport bandwidth-hint bookkeeping (rolling windows and the emit
    /// state). Offered is what a pace toward this viewport asked for; delivered is
    /// what cleared it. The hint is the gap, and its diagnostic payload names the
    /// bottleneck.
    private sealed class PainterBw
    {
        /// <summary>
        /// Window start tick; a window closes on the first offered frame at least BwHintWindowMs
        /// later.
        /// </summary>
        public long WinStart;
        /// <summary>
        /// Snapshot of the cumulative statStallMs, so the window's stall time is the difference
        /// when it closes.
        /// </summary>
        public long StallAtWinStart;
        public long Offered;
        public long Delivered;
        public int OfferedFrames;
        public int DeliveredFrames;
        /// <summary>
        /// Rates of the last closed window; StatSnapshot sums these across scenes.
        /// </summary>
        public long LastOfferedBps;
        public long LastDeliveredBps;
        /// <summary>
        /// Reset to 0 by ResetBwHint, which makes the interval check pass as soon as the tick count
        /// exceeds BwHintIntervalMs.
        /// </summary>
        public long LastHintTick;
        public bool Acked;   // the viewing client acknowledged the hint
    }
    /// <summary>
    /// Unkeyed messages and keyed text go here, urgent ones at the front; keyed binary frames go to
    /// volQueue. SendLoop empties this first.
    /// </summary>
    private readonly LinkedList<OutItem> ordQueue = new();
    private readonly LinkedList<OutItem> volQueue = new();
    private readonly object outLock = new();
    /// <summary>
    /// One node per key, in either queue; a key maps to at most one queued item, which is what
    /// makes latest-wins possible.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<OutItem>> volatileNodes = new();
    /// <summary>
    /// Released once per newly queued item, not per replacement; permits can outnumber items after
    /// DrainOrderedAsync takes items early, which SendLoop absorbs with its empty-queue continue.
    /// </summary>
    private readonly SemaphoreSlim outSignal = new(0);
    private long queuedBytes;                                       // Enqueue (UI) / SendLoop (drain) run on different threads
    /// <summary>
    /// Soft limit checked only for new keyed binary frames, against the total before the new frame
    /// is added.
    /// </summary>
    private const long BudgetBytes = 8 * 1024 * 1024;               // fresh frames beyond this are dropped

    // ---- in-flight (ack) control ----
    private readonly Queue<int> sentSizes = new();
    private long sentCount, ackedCount, unackedBytes;
    private bool ackCapable;                                        // set once an ack arrives; until then don't block (old clients/early path)
    /// <summary>
    /// Replaced on every ack; waiters hold the old task, which OnAck completes outside the lock.
    /// RunContinuationsAsynchronously keeps the sender's continuation off the thread calling OnAck.
    /// </summary>
    private TaskCompletionSource creditTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The stall timeout counts from the later of this and the stall start, so any ack restarts the
    /// wait.
    /// </summary>
    private long lastAckTick;
    private long effectiveBudget = InFlightBudgetBytes;   // auto-tuned (≤ InFlightBudgetBytes), so growth stays fast
    /// <summary>
    /// Current rate window: start tick (0 means no window open) and bytes acked in it.
    /// </summary>
    private long rateWinStart, rateWinBytes;
    private bool rateWinBusy;       // window had sends into it, not just credit granted
    /// <summary>
    /// Ring of the last eight busy-window rates; the budget tracks their maximum.
    /// </summary>
    private readonly long[] rateSamples = new long[8];
    private int rateSampleIdx, rateSampleCount;
    private long deliveryBps;
    // observable stats (no user-facing telemetry)
    private long statReplaced, statDropped, statStallMs, statAckTimeouts, statAcks, statSentBytes, statSentMsgs;
    /// <summary>
    /// Static, so the congestion warning is throttled across all sessions together.
    /// </summary>
    private static long lastCongestWarnTick;
    // ---- per-painter bandwidth hint (pixel pacing) ----
    private readonly object bwLock = new();
    /// <summary>
    /// Keyed by scene name as extracted by PainterScene, or by the viewport passed to AckBwHint.
    /// </summary>
    private readonly Dictionary<string, PainterBw> painterBw = new();
    /// <summary>
    /// Guarded by locking the set itself; scenes listed here never get a bwhint.
    /// </summary>
    internal readonly HashSet<string> PixelViewports = new();

    internal WebTerminal(WebSocket socket, string remoteEndPoint)
    {
        this.socket = socket;
        this.remoteEndPoint = remoteEndPoint;
    }

    /// <summary>
    /// Text is UTF-8 encoded once here, so the queue accounts its encoded byte length.
    /// </summary>
    internal override void PostText(string json, string volatileKey = null) => Enqueue(Encoding.UTF8.GetBytes(json), true, volatileKey, false, null, null);
    internal override void PostText(string json, string volatileKey, bool urgent, Action onSent, Action onReplaced) => Enqueue(Encoding.UTF8.GetBytes(json), true, volatileKey, urgent, onSent, onReplaced);
    internal override void PostBinary(byte[] frame, string volatileKey = null) => Enqueue(frame, false, volatileKey, false, null, null);
    internal override void PostBinary(byte[] frame, string volatileKey, Action onSent, Action onFail) => Enqueue(frame, false, volatileKey, false, onSent, onFail);
    /// <summary>
    /// Drops everything once the session is dead. A keyed item first tries to overwrite its queued
    /// predecessor; otherwise it joins a queue, where new keyed binary frames may be dropped at
    /// BudgetBytes and any growth past HardCapBytes kicks the session. Callbacks and the send
    /// signal happen after the lock is released.
    /// </summary>
    private void Enqueue(byte[] data, bool isText, string volatileKey, bool urgent, Action onSent, Action onReplaced)
    {
        if (!Alive) return;
        // The observed-bandwidth hint rides ahead of each frame it describes, so a
        // viewing client learns the state while the stall it explains is happening.
        // It goes in urgent on the ordered path, ahead of that frame.
        if (!isText && volatileKey != null && volatileKey.StartsWith("painter:", StringComparison.Ordinal))
        {
            var hint = NotePainterOffered(volatileKey, data.Length);
            if (hint != null) Enqueue(Encoding.UTF8.GetBytes(hint), true, null, true, null, null);
        }
        bool overflow = false;
        long overflowQueued = 0;
        Action replacedCb = null;
        bool queuedChanged = false;
        lock (outLock)
        {
            if (volatileKey != null && volatileNodes.TryGetValue(volatileKey, out var existing))
            {
                // Latest-wins (newShader replaces the old one, …). The replaced frame
                // is dropped *unsent*—invoke its OnReplaced.
                var replaced = existing.Value;
                // Adjusts by the size difference: a 300 KB frame replacing a 200 KB one adds 100
                // KB.
                long q = Interlocked.Add(ref queuedBytes, data.Length - replaced.Data.Length);
                // The node keeps its place in line, so the newer frame goes out where the stale
                // one would have.
                existing.Value = new OutItem
                {
                    Data = data, IsText = isText, VolatileKey = volatileKey,
                    OnSent = onSent, OnReplaced = onReplaced
                };
                // An urgent replacement floats to the front of the ordered queue
                // (the current frame aborts, the finer one starts immediately).
                if (urgent && ReferenceEquals(existing.List, ordQueue) && !ReferenceEquals(existing, ordQueue.First))
                {
                    ordQueue.Remove(existing);
                    ordQueue.AddFirst(existing);
                }
                replacedCb = replaced.OnReplaced;
                Interlocked.Increment(ref statReplaced);
                FvDebug.NoteSendQueue(replaced: true, dropped: false, q);
                // A replacement that grows the total past the hard cap kicks the session too.
                if (q > HardCapBytes) { overflow = true; overflowQueued = q; }
            }
            else
            {
                // Fresh frames only: beyond the budget, drop the new frame and
                // let latest-wins catch up—commands are never dropped.
                bool freshFrame = volatileKey != null && !isText;
                // Compares the total before adding: with 8 MB plus one byte queued a 10 KB frame
                // is dropped, but with 7.9 MB queued a 2 MB frame is accepted, reaching 9.9 MB.
                if (freshFrame && Interlocked.Read(ref queuedBytes) > BudgetBytes)
                {
                    long bq = Interlocked.Read(ref queuedBytes);
                    Interlocked.Increment(ref statDropped);
                    FvDebug.NoteSendQueue(replaced: false, dropped: true, bq);
                    long now = Environment.TickCount64;
                    // At most one warning per five seconds across every session, measured with the
                    // static tick.
                    if (now - Interlocked.Read(ref lastCongestWarnTick) > 5000)
                    {
                        Interlocked.Exchange(ref lastCongestWarnTick, now);
                        FvDebug.Warn($"发送队列拥塞（会话 {remoteEndPoint}，积压 {bq / 1024}KB > {BudgetBytes / 1024}KB）," +
                                        $"丢弃 '{volatileKey}' 帧。多为网络带宽不足或浏览器接收过慢。");
                    }
                    // A dropped frame gets neither OnSent nor OnReplaced, and no signal is
                    // released.
                    return;
                }
                var item = new OutItem { Data = data, IsText = isText, VolatileKey = volatileKey, OnSent = onSent, OnReplaced = onReplaced };
                // Keyed binary to the tail of volQueue; otherwise urgent to the head of ordQueue,
                // the rest to its tail.
                LinkedListNode<OutItem> node = freshFrame ? volQueue.AddLast(item) : urgent ? ordQueue.AddFirst(item) : ordQueue.AddLast(item);
                if (volatileKey != null) volatileNodes[volatileKey] = node;
                long q = Interlocked.Add(ref queuedBytes, data.Length);
                FvDebug.NoteSendQueue(replaced: false, dropped: false, q);
                // On overflow no signal is released, because KickOverflow aborts the socket.
                if (q > HardCapBytes) { overflow = true; overflowQueued = q; } else queuedChanged = true;
            }
        }
        // Runs outside outLock, so the replaced frame's callback never executes while the queue
        // lock is held.
        SafeInvoke(replacedCb);
        if (overflow)
            KickOverflow(overflowQueued);   // kick the frozen session; it reconnects and replays
        else if (queuedChanged)
            outSignal.Release();
    }

    /// <summary>
    /// A throwing callback is logged and swallowed so it cannot break Enqueue or SendLoop.
    /// </summary>
    private static void SafeInvoke(Action a)
    {
        if (a == null) return;
        try { a(); } catch (Exception ex) { Console.WriteLine("[FairyView] send callback: " + ex.Message); }
    }

    /// <summary>
    /// n is the receiver's cumulative message count. With sizes [30, 40, 50] pending, ackedCount 2
    /// and n=4, it pops 30 and 40, freeing 70 bytes. A repeated or lower n frees nothing, but still
    /// refreshes lastAckTick and wakes the sender.
    /// </summary>
    internal void OnAck(long n)
    {
        TaskCompletionSource prev;
        lock (outLock)
        {
            long now = Environment.TickCount64;
            ackCapable = true;
            lastAckTick = now;
            statAcks++;
            long freed = 0;
            while (ackedCount < n && sentSizes.Count > 0)
            {
                int sz = sentSizes.Dequeue();
                unackedBytes -= sz;
                freed += sz;
                ackedCount++;
            }
            // Floors the ledger at zero so it can never grant extra credit.
            if (unackedBytes < 0) unackedBytes = 0;
            UpdateDeliveryRate(now, freed);
            // The swap happens under the lock and the completion outside it, so a waiter that
            // re-checks sees the updated ledger.
            prev = creditTcs;
            creditTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        FvDebug.NoteAck();
        prev.TrySetResult();   // wake the sender: credit may now be available
    }

    /// Sample delivery rate once per ~200ms window and update auto-tuned budget.
    /// Sample the rate over windows in which bytes were actually *in flight* and
    /// completing—not windows where idle credit was granted. A whole-window average
    /// counts credit the stale-frame path or an ack timeout just gave back, none of
    /// which crossed the wire. Windows with sends are the ones whose completion
    /// time says something about the link.
    private void UpdateDeliveryRate(long now, long ackedBytes)
    {
        if (rateWinStart == 0) { rateWinStart = now; rateWinBytes = 0; rateWinBusy = false; return; }
        rateWinBytes += ackedBytes;
        long dt = now - rateWinStart;
        // Acks arriving within 200 ms of the window start accumulate into the same window.
        if (dt < 200) return;
        if (rateWinBusy)
        {
            long bps = rateWinBytes * 1000 / dt;
            // Max of the last ~8 *timely* windows (~1.6s of good links), not just
            // one: a tab that stalls briefly otherwise yanks the budget down to the
            // floor on its worst window, so the next hitch replaces instead of
            // cleanly delivering.
            rateSamples[rateSampleIdx] = bps;
            rateSampleIdx = (rateSampleIdx + 1) % rateSamples.Length;
            if (rateSampleCount < rateSamples.Length) rateSampleCount++;
            long best = 0;
            // Only filled slots count, so a fresh session uses the maximum of the samples it has
            // so far.
            for (int i = 0; i < rateSampleCount; i++) best = Math.Max(best, rateSamples[i]);
            deliveryBps = best;

            long target = best * TargetInflightMs / 1000;
            // The Math.Min keeps the clamp valid when MinInFlightBytes has been set above the
            // ceiling.
            effectiveBudget = Math.Clamp(target, Math.Min(MinInFlightBytes, InFlightBudgetBytes), InFlightBudgetBytes);
        }
        // Idle windows are discarded without a sample, leaving budget and rate unchanged.
        rateWinStart = now; rateWinBytes = 0; rateWinBusy = false;
    }

    /// <summary>
    /// Returns as soon as the in-flight bytes fit the budget, the client has never acked, the
    /// session dies, the token is cancelled, or acks have been silent for AckStallTimeoutMs.
    /// Between checks it waits for the next ack or 100 ms. Example: stall from t=0, last ack at
    /// t=2500, timeout 3000: it gives up after t=5500.
    /// </summary>
    private async Task WaitCreditAsync(CancellationToken ct)
    {
        long stallStart = 0;
        while (Alive && !ct.IsCancellationRequested)
        {
            Task wait;
            lock (outLock)
            {
                // For legacy (pre-ack) clients don't throttle at all - never ack means no credit scheme
                // (this guard keeps old clients working).
                if (!ackCapable || unackedBytes <= Math.Min(effectiveBudget, InFlightBudgetBytes))
                {
                    break;
                }
                long now = Environment.TickCount64;
                if (stallStart == 0) stallStart = now;
                else if (now - Math.Max(stallStart, lastAckTick) > AckStallTimeoutMs)
                {
                    statAckTimeouts++;
                    // ACKs stopped arriving on a still-open socket (the TCP-hang
                    // problem backpressure exists for). Stop counting phantom credit:
                    // clear the in-flight ledger and resume, so a dead-but-open link
                    // at worst stalls one frame period instead of forever.
                    sentSizes.Clear();
                    unackedBytes = 0;
                    // Stale cumulative acks for the cleared messages then free nothing, because
                    // ackedCount already covers them.
                    ackedCount = sentCount;
                    rateWinStart = 0;   // a link that lost acks has no usable rate window
                    FvDebug.NoteAckTimeout();
                    break;
                }
                wait = creditTcs.Task;
            }
            // WhenAny does not throw when the delay is cancelled; the loop condition sees the
            // token instead.
            await Task.WhenAny(wait, Task.Delay(100, ct));   // re-check stale-frame / ack-stall paths
        }
        // Stall time is recorded however the wait ended, including by timeout.
        if (stallStart != 0)
        {
            long ms = Environment.TickCount64 - stallStart;
            Interlocked.Add(ref statStallMs, ms);
            FvDebug.NoteStall(ms);
        }
    }

    /// <summary>
    /// Every sent message, whether a chunk or a whole frame, adds one ledger entry that exactly one
    /// step of the ack count removes.
    /// </summary>
    private void RecordSent(int len)
    {
        long inflight;
        lock (outLock)
        {
            sentSizes.Enqueue(len);
            sentCount++;
            unackedBytes += len;
            inflight = unackedBytes;
            statSentBytes += len;
            statSentMsgs++;
            // Only windows that reach half the effective budget describe the link:
            // tiny frames the receiver ack-batches finish instantly regardless of
            // link speed, and averaging them in would re-grow the budget into
            // the congestion it was just measured from.
            if (unackedBytes * 2 >= Math.Min(effectiveBudget, InFlightBudgetBytes)) rateWinBusy = true;
        }
        FvDebug.NoteInflight(inflight);
    }

    // After the ack-budget wait, send the frame; account the in-flight bytes only
    // after the wire send so an observably-dead socket (exception) doesn't leak
    // credit/accounting (a transient TCP pause stays accounted—best-effort).
    private async Task SendFrameAsync(ReadOnlyMemory<byte> data, bool isText, CancellationToken ct)
    {
        await WaitCreditAsync(ct);
        await socket.SendAsync(data, isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary, endOfMessage: true, ct);
        RecordSent(data.Length);
    }

    /// Diagnostics snapshot (no user-facing telemetry channel to the web UI).
    internal Dictionary<string, object> StatSnapshot()
    {
        lock (outLock)
        {
            return new Dictionary<string, object>
            {
                ["queuedKB"] = Math.Round(Interlocked.Read(ref queuedBytes) / 1024.0, 1),
                ["unackedKB"] = Math.Round(unackedBytes / 1024.0, 1),
                ["budgetKB"] = Math.Min(effectiveBudget, InFlightBudgetBytes) / 1024,
                ["bwKBps"] = Math.Round(deliveryBps / 1024.0, 1),
                ["flow"] = ackCapable,
                ["replaced"] = statReplaced,
                ["dropped"] = statDropped,
                ["stallMs"] = statStallMs,
                ["ackTimeouts"] = statAckTimeouts,
                ["acks"] = statAcks,
                ["sentBytes"] = statSentBytes,
                ["sentMsgs"] = statSentMsgs,
                // per-painter pacing, summed over the last hint windows: offered
                // versus delivered.
                ["painterOfferedKBps"] = Math.Round(PainterBwSum(offered: true) / 1024.0, 1),
                ["painterDeliveredKBps"] = Math.Round(PainterBwSum(offered: false) / 1024.0, 1)
            };
        }
    }

    /// <summary>
    /// Sums each scene's last closed window; scenes that never closed a window add zero.
    /// </summary>
    private long PainterBwSum(bool offered)
    {
        long sum = 0;
        lock (bwLock) foreach (var s in painterBw.Values) sum += offered ? s.LastOfferedBps : s.LastDeliveredBps;
        return sum;
    }
    /// <summary>
    /// Clearing Alive makes Enqueue return early and ends SendLoop's loop; an abort failure is
    /// ignored.
    /// </summary>
    internal void Abort()
    {
        Alive = false;
        try { socket.Abort(); }
        catch { }
    }
    /// Shared removal for the hard caps: mark the session dead and abort the socket.
    private void KickOverflow(long queued)
    {
        // Hard-cap overflows arrive from whichever thread does the Enqueue;
        // once the session is dead, later ones return early.
        if (!Alive) return;
        Alive = false;
        FvDebug.Warn($"发送队列超硬上限（会话 {remoteEndPoint}，积压 {queued / 1024}KB > {HardCapBytes / 1024}KB）," +
                        "踢除冻结会话。前端重连后全量重放。");
        try { socket.Abort(); } catch { }   // kicks SendLoop out of its await; reconnect replays
    }

    /// <summary>
    /// Takes one permit per iteration, then ordQueue's head, falling back to volQueue. Keyed binary
    /// frames over ChunkPayloadBytes are chunked, everything else is sent whole. OnSent runs as the
    /// item leaves the queue, before its bytes are awaited on the socket. Cancellation, or a failed
    /// send, ends the loop with an exception.
    /// </summary>
    internal async Task SendLoop(CancellationToken ct)
    {
        while (Alive && socket.State == WebSocketState.Open)
        {
            // Throws OperationCanceledException when ct is cancelled.
            await outSignal.WaitAsync(ct);
            OutItem item;
            bool fromVolatile;
            lock (outLock)
            {
                var node = ordQueue.First;
                fromVolatile = node == null;
                if (node == null) node = volQueue.First;
                if (node == null) { continue; }   // already sent at a chunk boundary
                node.List.Remove(node);
                item = node.Value;
                // The key mapping is removed only if it still points at this node.
                if (item.VolatileKey != null && volatileNodes.TryGetValue(item.VolatileKey, out var vn) && ReferenceEquals(vn, node))
                    volatileNodes.Remove(item.VolatileKey);
                Interlocked.Add(ref queuedBytes, -item.Data.Length);
            }
            SafeInvoke(item.OnSent);
            // Only fresh-frame payloads chunk: commands and pongs stay whole
            // and therefore ride ahead.
            if (fromVolatile && item.Data.Length > ChunkPayloadBytes)
                await SendChunkedAsync(item, ct);
            else
                await SendFrameAsync(item.Data, item.IsText, ct);
            // Delivery is only real once the send completed; this is the other
            // half of the painter hint's arithmetic.
            if (fromVolatile && item.VolatileKey != null && item.VolatileKey.StartsWith("painter:", StringComparison.Ordinal))
                NotePainterDelivered(item.VolatileKey, item.Data.Length);
        }
    }

    // ---- observed bandwidth → painter pacing ----
    // The ack budget bounds *bytes*, not *time*, so a stalling link is invisible
    // until its acks stop. The rates below are the server's own eyes on the link,
    // smoothed over one window.

    // Per scene so a busy preview can only pace itself; no entry = not yet
    // measured, which leaves pacing uncapped.
    private static string PainterScene(string key)
    {
        int us = key.IndexOf('\u0001');
        return us > 8 ? key.Substring(8, us - 8) : key.Substring(8);
    }

    /// Returns the bwhint JSON to enqueue ahead of this frame, when pressure is
    /// real. Load alone is no trigger: a pipeline that out-produces the link is
    /// the *healthy* case. The trigger is offered materially above delivered
    /// while the link is stalled or has been measured slower, from a viewport
    /// that isn't pixel-paced, asserted at most once per interval.
    private string NotePainterOffered(string key, int len)
    {
        string scene = PainterScene(key);
        long now = Environment.TickCount64;
        lock (bwLock)
        {
            if (!painterBw.TryGetValue(scene, out var bw))
                painterBw[scene] = bw = new PainterBw { WinStart = now, StallAtWinStart = Interlocked.Read(ref statStallMs) };
            bw.Offered += len;
            bw.OfferedFrames++;
            long dt = now - bw.WinStart;
            // The frame that closes a window is counted in that window.
            if (dt < BwHintWindowMs) return null;

            long offeredBps = bw.Offered * 1000 / dt;
            long deliveredBps = bw.Delivered * 1000 / dt;
            long stallMs = Interlocked.Read(ref statStallMs) - bw.StallAtWinStart;
            double offerFps = bw.OfferedFrames * 1000.0 / dt;
            double deliverFps = bw.DeliveredFrames * 1000.0 / dt;
            bw.LastOfferedBps = offeredBps;
            bw.LastDeliveredBps = deliveredBps;
            // The next window starts now; deliveries of frames offered earlier but completing
            // later fall into it.
            bw.WinStart = now; bw.StallAtWinStart = Interlocked.Read(ref statStallMs);
            bw.Offered = bw.Delivered = 0;
            bw.OfferedFrames = bw.DeliveredFrames = 0;

            long link = deliveryBps;
            bool enoughLoad = offeredBps >= BwHintMinOfferedBps;
            bool offeredAhead = deliveredBps * 3 < offeredBps;
            // An unmeasured link (deliveryBps 0) can qualify only through stall time.
            bool bottlenecked = stallMs >= BwHintWindowMs / 2 || (link > 0 && link <= offeredBps);
            bool unpaced;
            lock (PixelViewports) unpaced = !PixelViewports.Contains(scene);
            unpaced = unpaced && !PixelStreamCoordinator.IsGlobalPixel(scene);
            // An acknowledged hint stays silent until ResetBwHint clears Acked.
            bool due = !bw.Acked && now - bw.LastHintTick >= BwHintIntervalMs;
            if (!(enoughLoad && offeredAhead && bottlenecked && unpaced && due)) return null;
            bw.LastHintTick = now;
            var d = Wire.Msg("bwhint"); d["viewport"] = scene;
            d["offeredKBps"] = Math.Round(offeredBps / 1024.0, 1);
            d["deliveredKBps"] = Math.Round(deliveredBps / 1024.0, 1);
            d["srcFps"] = Math.Round(offerFps, 1);
            d["dstFps"] = Math.Round(deliverFps, 1);
            d["linkKBps"] = Math.Round(link / 1024.0, 1);
            FvDebug.Note($"bwhint → 会话 {remoteEndPoint} 视口 '{scene}'：供给 {offeredBps / 1024}KB/s@{offerFps:F1}fps，" +
                                $"送达 {deliveredBps / 1024}KB/s@{deliverFps:F1}fps，链路 {link / 1024}KB/s，停等 {stallMs}ms");
            return Wire.Ser(d);
        }
    }

    /// <summary>
    /// Ignored for scenes without an entry, so only scenes that offered a frame accumulate
    /// deliveries.
    /// </summary>
    private void NotePainterDelivered(string key, int len)
    {
        string scene = PainterScene(key);
        lock (bwLock)
            if (painterBw.TryGetValue(scene, out var bw))
            { bw.Delivered += len; bw.DeliveredFrames++; }
    }

    /// Re-arm the viewport's hint: clear the acknowledgement and the interval.
    internal void ResetBwHint(string viewport)
    {
        if (string.IsNullOrEmpty(viewport)) return;
        // A scene with no entry is left untouched.
        lock (bwLock)
            if (painterBw.TryGetValue(viewport, out var bw)) { bw.Acked = false; bw.LastHintTick = 0; }
    }

    /// The client acknowledged the hint. Suppression is durable until
    /// ResetBwHint.
    internal void AckBwHint(string viewport)
    {
        if (string.IsNullOrEmpty(viewport)) return;
        lock (bwLock)
        {
            // Creates the entry when missing, so an acknowledgement that arrives before any
            // painter frame still suppresses later hints.
            if (!painterBw.TryGetValue(viewport, out var bw))
                painterBw[viewport] = bw = new PainterBw { WinStart = Environment.TickCount64 };
            bw.Acked = true;
        }
    }

    // Large fresh frames go out in chunks so commands can be sent between
    // them; 128KB bounds what a command can wait behind.
    /// Chunked wire format: [0x06][msgId u32 LE][index u16 LE][total u16 LE]
    /// [body].
    private const int ChunkPayloadBytes = 128 * 1024;
    /// <summary>
    /// Incremented per chunked frame, with uint wraparound; the client distinguishes frames by this
    /// id.
    /// </summary>
    private uint chunkGen;

    /// <summary>
    /// Checked after every queue change; crossing it aborts the socket through KickOverflow.
    /// </summary>
    private const long HardCapBytes = 16 * 1024 * 1024;                 // kick the client that can't keep up

    /// <summary>
    /// Example: 307200 bytes gives total (307200 + 131071) / 131072 = 3, with chunks of 131072,
    /// 131072 and 45056 bytes.
    /// </summary>
    private async Task SendChunkedAsync(OutItem item, CancellationToken ct)
    {
        byte[] data = item.Data;
        int total = (data.Length + ChunkPayloadBytes - 1) / ChunkPayloadBytes;
        uint msgId = ++chunkGen;
        // One rented buffer is reused for every chunk; this works because each SendFrameAsync is
        // awaited before the buffer is rewritten.
        byte[] buf = System.Buffers.ArrayPool<byte>.Shared.Rent(9 + ChunkPayloadBytes);
        try
        {
            for (int idx = 0; idx < total; idx++)
            {
                // Between chunks, everything queued on the ordered path goes
                // first, so one already-committed frame doesn't hold the
                // command path back for its whole wire time.
                if (idx > 0) await DrainOrderedAsync(ct);
                int off = idx * ChunkPayloadBytes;
                int len = Math.Min(ChunkPayloadBytes, data.Length - off);
                buf[0] = BinFrame.ChunkEnvelope;
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(1), msgId);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(5), (ushort)idx);
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(7), (ushort)total);
                data.AsSpan(off, len).CopyTo(buf.AsSpan(9));
                await SendFrameAsync(new ReadOnlyMemory<byte>(buf, 0, 9 + len), false, ct);
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
    }

    /// Send queued ordered frames until the queue is empty. Called from
    /// SendLoop at chunk boundaries, so every send stays on that one logical
    /// sender.
    private async Task DrainOrderedAsync(CancellationToken ct)
    {
        // Takes items without consuming outSignal permits, so SendLoop later wakes for them, finds
        // the queue empty and continues.
        while (true)
        {
            OutItem item;
            lock (outLock)
            {
                var node = ordQueue.First;
                if (node == null) break;
                ordQueue.Remove(node);
                item = node.Value;
                if (item.VolatileKey != null && volatileNodes.TryGetValue(item.VolatileKey, out var vn) && ReferenceEquals(vn, node))
                    volatileNodes.Remove(item.VolatileKey);
                Interlocked.Add(ref queuedBytes, -item.Data.Length);
            }
            SafeInvoke(item.OnSent);
            await SendFrameAsync(item.Data, item.IsText, ct);
        }
    }
    /// Listen on `port`, host ASP.NET Core in-process, and block this thread
    /// (Thread.Sleep(-1)) while the server works on background threads.
    public static void Use(int port = 8081, string name = null, byte[] ico = null)
    {
        Start(port, name, ico);
        Thread.Sleep(-1);
    }

    /// Add `localDir` under `prefix` (e.g. "/files" -> e:\tmp). Call before Start.
    public static void AddServingFiles(string prefix, string localDir)
        => WebServer.AddServingFiles(prefix, localDir);

    /// Like Use, but returns—the caller's thread keeps running.
    public static void Start(int port = 8081, string name = null, byte[] ico = null)
    {
        try
        {
            // Only exceptions that IsMissingAspNetCore recognises are handled here; anything else
            // propagates to the caller.
            WebServer.Start(port, name, ico);
        }
        catch (Exception e) when (IsMissingAspNetCore(e))
        {
            // Without the shared framework, the ASP.NET Core assemblies cannot
            // even be loaded, so FairyView.Server.WebServer.Start fails at the JIT boundary
            // (its IL references them). Report and exit rather than crashing
            // with an unfamiliar stack.
            Console.Error.WriteLine("[FairyView] FATAL: ASP.NET Core shared framework is missing.");
            Console.Error.WriteLine("[FairyView] install ASP.NET Core Runtime 8, and add to the host csproj:");
            Console.Error.WriteLine("  <FrameworkReference Include=\"Microsoft.AspNetCore.App\" />");
            Console.Error.WriteLine("[FairyView] " + e.GetType().Name + ": " + e.Message);
            // Exits the process with code 1 after printing the setup hint.
            Environment.Exit(1);
        }
    }

    /// true when any exception in the chain is a failure to load ASP.NET Core or
    /// Kestrel assemblies. Message alone isn't enough: the assembly name may
    /// only be in FileName.
    private static bool IsMissingAspNetCore(Exception ex)
    {
        for (Exception e = ex; e != null; e = e.InnerException)
        {
            if (!(e is FileNotFoundException or FileLoadException or TypeLoadException)) continue;
            string m = e.Message ?? "";
            string file = (e as FileNotFoundException)?.FileName ?? (e as FileLoadException)?.FileName ?? "";
            if (m.Contains("AspNetCore", StringComparison.OrdinalIgnoreCase) ||
                file.Contains("AspNetCore", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // No link in the chain named AspNetCore, so the exception counts as an unrelated failure.
        return false;
    }
}
