/*
 * Keeps each named chart's series samples, heatmap grids, cursor and visible range under one lock,
 * marking every change as pending until it is sent. A single process-wide timer calls FlushAll
 * every FlushIntervalMs. FlushAll builds one delta frame per changed stream, clears the pending
 * marks and posts the bytes to the target web sessions. A failed post calls MarkResync, so that
 * session gets a full frame on the next tick, and ReplayTo sends full frames to a session that has
 * just connected. Streams register by name in a static dictionary when constructed and leave it on
 * Remove.
 */
using System.Collections.Concurrent;
using FairyView.Protocol;

namespace FairyView;

/// <summary>一条序列的声明。</summary>
public sealed class PlotSeriesDef
{
    public PlotSeriesDef() { }

    public PlotSeriesDef(string name, PlotSeriesKind kind = PlotSeriesKind.Line,
        System.Drawing.Color color = default, int yAxis = 0, string? unit = null)
    {
        Name = name;
        Kind = kind;
        Color = color;
        YAxis = yAxis;
        Unit = unit;
    }

    public string Name;
    public PlotSeriesKind Kind;
    public System.Drawing.Color Color = System.Drawing.Color.Empty;
    /// <summary>
    /// BuildFrame clamps this to 0 or 1 before sending, so any other value falls back to one of the
    /// two axes.
    /// </summary>
    public int YAxis;             // 0=左轴 1=右轴
    public string? Unit;
    public float Width = 1.5f;    // 线宽 px
}

public sealed class PlotOptions
{
    internal static readonly PlotOptions Default = new();

    public PlotXAxis XAxis = PlotXAxis.Time;     // 默认 Time（按日期），除非视图需要均匀索引
    public double? YMin, YMax;                   // null=自动
    public string? SyncGroup;                    // 同组视口联动
    public bool Legend = true;
    public bool AllowZoom = true;
    public bool ShowCursorValue = true;
    public double? FollowSeconds = 60;           // 自动跟读窗口（秒）；null=关
    public string Colormap = "viridis";
}

/// <summary>曲线区上的交互事件。</summary>
public struct PlotEvent
{
    public bool RangeChanged;
    public bool RangeReset;
    public double T0;
    public double T1;
    public bool Seek;
    public double SeekT;
}

public enum PlotSeriesKind
{
    Line = 0,
    Step = 1,
    Scatter = 2,
    Heatmap = 3,
}

public enum PlotXAxis
{
    Time = 0,
    Linear = 1,
}

/// <summary>
/// 实时曲线通道。一个 Name 一条曲线区。
/// 推送端 Append/Replace/Points/Grid + SetCursor 即实时；创建时可 <see cref="DefineSeries"/> 声明样式与属性。
///
/// 线程安全：全部入口（Append/Replace/Points/Grid/SetCursor/SetWindow/Clear/Remove）加锁保护；
/// 一个后台计时器按 <see cref="FlushIntervalMs"/> 周期 flush，无边缘专用线程。
/// 只给 WebTerminal 会话发帧；发送用 "plot:&lt;name&gt;" 易失键。
/// </summary>
public sealed class PlotStream
{
    /// <summary>flush 周期（ms）。20–100 是可接受更新率；高速传感（EMG/500Hz）走 Replace/Points 整传。</summary>
    public static int FlushIntervalMs = 50;
    /// <summary>全局按名索引；Remove 时移除。<see cref="ReplayTo"/>（重放活图）要扫它。</summary>
    private static readonly ConcurrentDictionary<string, PlotStream> streams = new();
    private static readonly object flusherInit = new();
    private static Timer? flusher;
    /// <summary>
    /// Base for the epoch-second conversions below.
    /// </summary>
    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// First byte of every frame BuildFrame produces; each Op constant that follows starts one
    /// operation in the frame body.
    /// </summary>
    private const byte TypePlot = BinFrame.PlotSamples;
    private const byte OpDefineSeries = 1;
    private const byte OpAppendSeries = 2;
    private const byte OpReplaceSeries = 3;
    private const byte OpReplaceGrid = 4;
    private const byte OpCursor = 5;
    private const byte OpWindow = 6;
    private const byte OpClear = 7;

    /// <summary>
    /// T and V are parallel lists kept at equal length, and the absolute index of T[0] is BaseIdx.
    /// </summary>
    private sealed class SeriesState
    {
        public PlotSeriesDef Def = null!;
        public readonly List<double> T = new();
        public readonly List<double> V = new();
        public long BaseIdx;          // 裁剪/替换/清空后的累计样本计数（下发为绝对索引基）
        /// <summary>
        /// Appends within one flush interval share this start, so they go out as a single APPEND
        /// op.
        /// </summary>
        public int PendingFrom = -1;  // 本批从此索引起为新样本；-1=无追加
        public bool ReplacePending;   // 本批整体替换
        public bool ClearPending;     // 本批清空
        // heatmap
        public int GridW, GridH;
        public float[]? Grid;
        public double GridX0, GridX1, GridY0, GridY1;
        public bool GridPending;
    }

    /// <summary>
    /// Guards all instance state, including resync, which is written from send-failure callbacks.
    /// </summary>
    private readonly object sync = new();
    private readonly List<SeriesState> order = new();
    private readonly Dictionary<string, SeriesState> series = new();

    private bool defsPending;
    private bool dirty;           // 任何变更都会置真，flush 据此取脏快照
    private bool removed;
    private double? cursor;       // null=清
    private bool cursorPending;
    private double? win0, win1;   // null=清
    private bool windowPending;

    /// <summary>Append 模式的环形上限，防长时间实时推流把内存吃光。</summary>
    public int RetainPoints = 8192;

    /// <summary>
    /// A second stream with the same name replaces the first in the registry, so the first is no
    /// longer flushed or replayed.
    /// </summary>
    public PlotStream(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("PlotStream 需要非空名字", nameof(name));
        Name = name;
        streams[name] = this;
        EnsureFlusher();
    }

    public string Name { get; }

    /// <summary>当前绑定的目标会话。<c>null</c>（默认）= 所有连接的网页端；
    /// 设为某个 <c>WebTerminal</c> 则只发给它。</summary>
    public Terminal? Terminal;

    /// <summary>epoch 秒 ↔ 本地 DateTime。</summary>
    public static double ToEpochSeconds(DateTime t) => (t.ToUniversalTime() - UnixEpoch).TotalSeconds;
    /// <summary>
    /// Inverse of ToEpochSeconds, returning local time.
    /// </summary>
    public static DateTime FromEpochSeconds(double s) => UnixEpoch.AddSeconds(s).ToLocalTime();
    public static double Now => ToEpochSeconds(DateTime.UtcNow);

    // ---------- 声明 ----------

    public void DefineSeries(params PlotSeriesDef?[] defs)
    {
        // A null array is ignored; null entries and nameless definitions are skipped, but the
        // definitions are still marked for resend.
        if (defs == null) return;
        lock (sync)
        {
            foreach (var d in defs)
            {
                if (d is null || string.IsNullOrEmpty(d.Name)) continue;
                // Only the definition is swapped, and any samples or grid already held for that
                // name are kept.
                GetOrAdd(d.Name!).Def = d;
            }
            defsPending = true; dirty = true;
        }
    }

    // ---------- 数据 ----------

    /// <summary>追加单点（高速传感不要逐点调用，会 O(n)+锁；用 <see cref="Append(string,ReadOnlySpan{double},ReadOnlySpan{double})"/> 批量）。</summary>
    public void Append(string seriesName, double t, double v)
        => Append(seriesName, stackalloc double[] { t }, stackalloc double[] { v });

    /// <summary>
    /// Empty input returns before taking the lock, and a length mismatch throws before anything is
    /// stored.
    /// </summary>
    public void Append(string seriesName, ReadOnlySpan<double> t, ReadOnlySpan<double> v)
    {
        if (t.Length == 0) return;
        if (t.Length != v.Length) throw new ArgumentException("t 与 v 长度不一致");
        lock (sync)
        {
            var s = GetOrAdd(seriesName);
            // The start is set only by the first append after a flush, and not at all while a
            // REPLACE is pending, because that op already carries every sample. Example: 100
            // committed samples, then appends of 3 and 2 give PendingFrom = 100 and one APPEND of
            // 5 samples.
            if (!s.ReplacePending && s.PendingFrom < 0) s.PendingFrom = s.T.Count;
            for (int i = 0; i < t.Length; i++) { s.T.Add(t[i]); s.V.Add(v[i]); }
            // The ring limit is checked after every append.
            Trim(s);
            dirty = true;
        }
    }

    /// <summary>
    /// Equal empty spans are allowed and leave the series empty, which is then sent as a REPLACE
    /// with count 0.
    /// </summary>
    public void Replace(string seriesName, ReadOnlySpan<double> t, ReadOnlySpan<double> v)
    {
        if (t.Length != v.Length) throw new ArgumentException("t 与 v 长度不一致");
        lock (sync)
        {
            var s = GetOrAdd(seriesName);
            // Advancing the base by the discarded count keeps new absolute indices from reusing
            // those of old samples.
            s.BaseIdx += s.T.Count;            // 丢弃旧样本的全局计数，防重叠
            s.T.Clear(); s.V.Clear();
            for (int i = 0; i < t.Length; i++) { s.T.Add(t[i]); s.V.Add(v[i]); }
            // Appends that arrive before the next flush see ReplacePending and join this REPLACE
            // instead of starting an APPEND.
            s.ReplacePending = true; s.PendingFrom = -1;
            dirty = true;
        }
    }

    public void Points(string seriesName, ReadOnlySpan<double> x, ReadOnlySpan<double> y, bool replace = true)
    {
        if (replace) Replace(seriesName, x, y);
        else Append(seriesName, x, y);
    }

    /// <summary>上传一张 heatmap（w*h 的行主序数组）及其坐标范围。</summary>
    public void Grid(string seriesName, int w, int h, ReadOnlySpan<float> cells,
                     double x0, double x1, double y0, double y1)
    {
        // Cells beyond w*h are ignored; only the first w*h are copied.
        if (w <= 0 || h <= 0 || cells.Length < w * h) throw new ArgumentException("cells 长度不足 w*h");
        lock (sync)
        {
            var s = GetOrAdd(seriesName);
            // Switching to Heatmap forces a definition resend, and from then on BuildFrame sends
            // only grid ops for this series.
            if (s.Def.Kind != PlotSeriesKind.Heatmap) { s.Def.Kind = PlotSeriesKind.Heatmap; defsPending = true; }
            // The buffer is reused when the size is unchanged.
            if (s.Grid == null || s.Grid.Length != w * h) s.Grid = new float[w * h];
            cells.Slice(0, w * h).CopyTo(s.Grid);
            s.GridW = w; s.GridH = h; s.GridX0 = x0; s.GridX1 = x1; s.GridY0 = y0; s.GridY1 = y1;
            s.GridPending = true;
            dirty = true;
        }
    }

    // ---------- 游标 / 窗口 ----------

    public void SetCursor(double? t)
    {
        // Null clears the cursor, which is sent as a 0 flag byte.
        lock (sync) { cursor = t; cursorPending = true; dirty = true; }
    }

    public void SetWindow(double? t0, double? t1)
    {
        lock (sync) { win0 = t0; win1 = t1; windowPending = true; dirty = true; }
    }

    /// <summary>清空样本（保留序列定义）；<paramref name="seriesName"/> 为空=全部。</summary>
    public void Clear(string? seriesName = null)
    {
        // With a name that matches no series, nothing is cleared, but a flush is still requested.
        lock (sync)
        {
            foreach (var s in order)
                if (seriesName == null || s.Def.Name == seriesName)
                {
                    s.BaseIdx += s.T.Count;
                    s.T.Clear(); s.V.Clear(); s.Grid = null; s.GridPending = false;
                    // After this, an Append sets PendingFrom to 0, so the next frame carries CLEAR
                    // and then an APPEND starting at the new BaseIdx.
                    s.ReplacePending = false; s.PendingFrom = -1; s.ClearPending = true;
                }
            dirty = true;
        }
    }

    /// <summary>从终端移除本通道并注销。</summary>
    public void Remove()
    {
        lock (sync)
        {
            removed = true;
            foreach (var s in order) { s.T.Clear(); s.V.Clear(); s.Grid = null; s.ClearPending = true; }
            dirty = true;
        }
        // The removal frame goes out now: once the stream leaves the registry, no timer tick
        // flushes it.
        Flush();
        // Removing by key and value removes the entry only while it still points to this instance,
        // so a newer stream with the same name stays registered.
        streams.TryRemove(new KeyValuePair<string, PlotStream>(Name, this));
    }

    // ---------- 内部：分配/裁剪（持锁调用） ----------

    private SeriesState GetOrAdd(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("序列名不能为空");
        if (!series.TryGetValue(name, out var s))
        {
            s = new SeriesState { Def = new PlotSeriesDef(name) };
            series[name] = s; order.Add(s);
            // A new series has to be declared to the browser, so definitions are resent.
            defsPending = true;
        }
        return s;
    }

    /// <summary>
    /// With the default 8192, trimming waits until the count passes 10240, then drops it back to
    /// 8192, which cuts one block roughly every 2048 points instead of on each append. The floor is
    /// 16: a RetainPoints of 10 trims above 20 down to 16.
    /// </summary>
    private void Trim(SeriesState s)
    {
        int cap = Math.Max(16, RetainPoints);
        if (s.T.Count <= cap + (cap / 4)) return;          // 留 25% hysteresis 防复制抖动
        int drop = s.T.Count - cap;
        s.T.RemoveRange(0, drop); s.V.RemoveRange(0, drop);
        s.BaseIdx += drop;
        // If the drop reached past the start of the pending batch, some new samples are gone and
        // an APPEND range can't be formed, so the series is resent whole. Example: PendingFrom
        // 8000, count 20000, drop 11808 gives -3808, so a REPLACE is sent.
        if (s.PendingFrom >= 0) { s.PendingFrom -= drop; if (s.PendingFrom < 0) { s.PendingFrom = -1; s.ReplacePending = true; } }
    }

    // ---------- flush ----------

    private static void EnsureFlusher()
    {
        // The timer period is fixed when the timer is created, so later changes to FlushIntervalMs
        // don't affect it.
        if (flusher != null) return;
        lock (flusherInit)
        {
            flusher ??= new Timer(_ => FlushAll(), null, FlushIntervalMs, FlushIntervalMs);
        }
    }

    /// <summary>
    /// An exception in one stream is logged, and the remaining streams still flush.
    /// </summary>
    private static void FlushAll()
    {
        foreach (var p in streams.Values)
        {
            try { p.Flush(); }
            catch (Exception e) { FvDebug.Warn($"PlotStream '{p.Name}' flush 异常：{e.Message}"); }
        }
    }

    /// <summary>F5/重连（或新用户）重放：给会话发每条曲线的一次全量帧。</summary>
    internal static void ReplayTo(Terminal session)
    {
        // A stream bound to a different session is skipped unless the bound terminal is a
        // ServerTerminal.
        foreach (var p in streams.Values)
        {
            if (p.Terminal != null && !ReferenceEquals(p.Terminal, session) && p.Terminal is not ServerTerminal)
                continue;
            byte[]? full;
            // Building a full frame doesn't clear pending marks, so the regular delta still goes
            // out on the next tick.
            lock (p.sync) full = p.BuildFrame(full: true);
            if (full != null)
            {
                WebTerminal? wt = session as WebTerminal;
                // Only a WebTerminal gets a failure callback, because resync is tracked by session
                // ID.
                session.PostBinary(full, volatileKey: p.VolatileKey, onSent: null,
                    onFail: wt is null ? null : new Action(() => p.MarkResync(wt.ID)));
            }
        }
    }

    private string VolatileKey => "plot:" + Name;

    /// <summary>标记某会话在下次 flush 收到全量帧。</summary>
    private void MarkResync(int sessionId)
    {
        // Setting dirty makes the next tick flush even when no data changed.
        lock (sync) { resync.Add(sessionId); dirty = true; }
    }

    private readonly HashSet<int> resync = new();

    private void Flush()
    {
        byte[]? delta, full;
        List<WebTerminal> targets;
        HashSet<int>? forceFull;
        lock (sync)
        {
            if (!dirty) return;
            dirty = false;
            targets = new List<WebTerminal>();
            // A bound WebTerminal receives frames only while Alive. Any other binding, including
            // null, sends to every ServerTerminal session.
            if (Terminal is WebTerminal wt) { if (wt.Alive) targets.Add(wt); }
            else targets.AddRange(ServerTerminal.Sessions.Values);
            // With nobody to receive, the pending changes are dropped, and later sessions get the
            // current state through ReplayTo or full frames.
            if (targets.Count == 0) { CommitPending(); resync.Clear(); return; }
            // The set is copied because resync is cleared and can change after the lock is
            // released.
            forceFull = resync.Count == 0 ? null : new HashSet<int>(resync);
            resync.Clear();
            delta = BuildFrame(full: false);
            // A full frame is built only when some session needs one.
            full = forceFull != null ? BuildFrame(full: true) : null;
            CommitPending();
        }
        // Posting happens outside the lock, because MarkResync callbacks take sync themselves.
        foreach (var wt in targets)
        {
            // The delta is null when only a resync caused this flush, so sessions not in forceFull
            // are skipped.
            var bytes = forceFull != null && forceFull.Contains(wt.ID) ? full : delta;
            if (bytes == null) continue;
            int sid = wt.ID;
            wt.PostBinary(bytes, volatileKey: VolatileKey, onSent: null,
                onFail: () => MarkResync(sid));   // 浏览器没收到 → 下次 flush 推全量
        }
    }

    private void CommitPending()
    {
        defsPending = false; cursorPending = false; windowPending = false;
        foreach (var s in order)
        {
            s.ReplacePending = false; s.PendingFrom = -1; s.ClearPending = false; s.GridPending = false;
        }
    }

    /// <summary>构造 plot 帧。<paramref name="full"/> 用于重连/重放：曲线帧为 REPLACE，
    /// 热图按现态携带。</summary>
    private byte[]? BuildFrame(bool full)
    {
        // Frame layout: type byte, stream name, then a ushort op count that is written as 0 here
        // and patched once the ops are known.
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(TypePlot);
        BinFrame.WriteStr(bw, Name);
        long countPatch = ms.Position;
        bw.Write((ushort)0);
        int ops = 0;

        if (removed)
        {
            bw.Write(OpClear); BinFrame.WriteStr(bw, "");  // value="" = 整个话题移除
            ops++;
            PatchCount(ms, countPatch, ops);
            return ms.ToArray();
        }

        // The define op lists every series, not only the ones that changed.
        if (full || defsPending)
        {
            bw.Write(OpDefineSeries);
            bw.Write((ushort)order.Count);
            foreach (var s in order)
            {
                var d = s.Def;
                BinFrame.WriteStr(bw, d.Name);
                bw.Write((byte)d.Kind);
                bw.Write((uint)d.Color.ToArgb());
                bw.Write((byte)Math.Clamp(d.YAxis, 0, 1));
                BinFrame.WriteStr(bw, d.Unit ?? "");
                bw.Write(d.Width);
            }
            ops++;
        }

        foreach (var s in order)
        {
            if (s.Def.Kind == PlotSeriesKind.Heatmap)
            {
                // In a full frame, a heatmap without a grid is sent as cleared; in a delta, CLEAR
                // is sent only when Clear or Remove marked it.
                if (full ? s.Grid == null : s.ClearPending)
                { bw.Write(OpClear); BinFrame.WriteStr(bw, s.Def.Name); ops++; }
                if (s.Grid != null && (full || s.GridPending))
                {
                    // 热图整图覆盖（全量按现态）
                    bw.Write(OpReplaceGrid);
                    BinFrame.WriteStr(bw, s.Def.Name);
                    bw.Write(s.GridW); bw.Write(s.GridH);
                    bw.Write(s.GridX0); bw.Write(s.GridX1); bw.Write(s.GridY0); bw.Write(s.GridY1);
                    bw.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(s.Grid.AsSpan(0, s.GridW * s.GridH)));
                    ops++;
                }
                continue;
            }
            // Full frames resend every curve as a REPLACE starting at its absolute BaseIdx.
            if (full)
            {
                WriteSamples(bw, OpReplaceSeries, s, 0, s.T.Count);
                ops++;
                continue;
            }
            // CLEAR is written before any REPLACE or APPEND for the same series, so the browser
            // clears first and then applies the new data.
            if (s.ClearPending) { bw.Write(OpClear); BinFrame.WriteStr(bw, s.Def.Name); ops++; }
            if (s.ReplacePending)
            {
                WriteSamples(bw, OpReplaceSeries, s, 0, s.T.Count);
                ops++;
            }
            else if (s.PendingFrom >= 0 && s.PendingFrom < s.T.Count)
            {
                // APPEND_SERIES 带这批首个新样本的绝对索引。
                WriteSamples(bw, OpAppendSeries, s, s.PendingFrom, s.T.Count - s.PendingFrom);
                ops++;
            }
        }

        // Written as a presence byte followed by a double, with 0.0 when the cursor is null; the
        // window uses the same form for each bound.
        if (full || cursorPending)
        {
            bw.Write(OpCursor); bw.Write((byte)(cursor.HasValue ? 1 : 0)); bw.Write(cursor ?? 0.0);
            ops++;
        }
        if (full || windowPending)
        {
            bw.Write(OpWindow);
            bw.Write((byte)(win0.HasValue ? 1 : 0)); bw.Write(win0 ?? 0.0);
            bw.Write((byte)(win1.HasValue ? 1 : 0)); bw.Write(win1 ?? 0.0);
            ops++;
        }

        // Null means nothing to send, and callers skip posting.
        if (ops == 0) return null;
        PatchCount(ms, countPatch, ops);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the count in little-endian order at the placeholder, matching the ushort BinaryWriter
    /// wrote there.
    /// </summary>
    private static void PatchCount(MemoryStream ms, long pos, int ops)
    {
        long end = ms.Position;
        ms.Position = pos;
        ms.WriteByte((byte)(ops & 0xff));
        ms.WriteByte((byte)((ops >> 8) & 0xff));
        ms.Position = end;
    }

    /// <summary>
    /// Op body: name, long absolute start index, int count, then count times in seconds followed by
    /// count values, copied as raw doubles in the host's byte order.
    /// </summary>
    private static void WriteSamples(BinaryWriter bw, byte op, SeriesState s, int from, int count)
    {
        bw.Write(op);
        BinFrame.WriteStr(bw, s.Def.Name);
        bw.Write(s.BaseIdx + from);
        bw.Write(count);
        if (count == 0) return;
        var ts = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(s.T).Slice(from, count);
        var vs = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(s.V).Slice(from, count);
        bw.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(ts));
        bw.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(vs));
    }

}
