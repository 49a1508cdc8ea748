/*
 * Collects immediate-mode draw items for each (scene, name) painter and broadcasts them as one
 * binary frame per painter from a shared 33 ms timer. Script threads append encoded items under
 * the painter's lock through the Draw methods. Clear sets the current batch aside as an exit batch
 * and starts a new one. Flush picks under the lock either the exit batch, sent once within 300 ms
 * of Clear, or the current batch when it is dirty, and serializes it. Outside the lock it stores
 * the frame as lastFrame and posts it to the painter's terminal or to every session wanting the
 * scene. ReplayTo resends stored frames on reconnect, and OnSceneDropped discards a dropped
 * scene's painters.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// 3D 即时模式绘图（Render 的 API）。每个 <see cref="Painter"/> 由 (场景名, 绘图名) 唯一标识，
/// 累积一批即时模式绘图项（点/点云、线、文字、多边形），由单一 33ms 定时器打包广播。
/// <para>
/// 脏才发送；最近一帧保存下来，断线续连/重拉时补发。
/// </para>
/// </summary>
public class Painter
{
    public string Scene { get; }

    /// <summary> （脚本侧）绘图名。</summary>
    public string Name { get; }

    /// <summary>
    /// One timer shared by all painters, created lazily by EnsureFlusher.
    /// </summary>
    static Timer? flusher;
    /// <summary>
    /// Keyed by (scene, name), so GetPainter returns the same instance for the same pair.
    /// </summary>
    static readonly ConcurrentDictionary<(string, string), Painter> painters = new();
    // 各脚本线程锁内追加；定时线程锁内整批打包，锁外广播。
    readonly object sync = new();
    List<byte[]> drawing = new();
    /// <summary>
    /// Counts units rather than items: a DrawDots call with n points adds n, and every other draw
    /// adds 1.
    /// </summary>
    int drawingUnits;   // 当前批的单元计数
    List<byte[]>? committed;          // Clear 前的上一批（退场帧）
    int committedUnits;               // 对应的单元计数
    bool dirty;                       // 有变更未发送?
    /// <summary>
    /// Equals committed once that exit batch has been sent, which limits it to one send per Clear.
    /// </summary>
    List<byte[]>? sentCommitted;      // 已发送过的退场批
    internal byte[]? lastFrame;                 // 最近一次广播的帧，重拉时直接重发
    long lastPartialWarnTick;       // 半帧告警去抖（约 5s 一次）
    DateTime lastClearTime = DateTime.MinValue;
    // 可选传输终端：null = 按场景广播到全部 WebTerminal。
    public Terminal? Terminal = null;

    Painter(string scene, string name) { Scene = scene; this.Name = name; }
    /// <summary>非空=绘制基于该道具位姿；""=视口绘图。</summary>
    string attachedTo = "";
    /// <summary>幂等绑定：同一道具再绑不重发；变更时标脏重发。</summary>
    public void AttachTo(string? propName)
    {
        lock (sync)
        {
            var name = propName ?? "";
            // Rebinding to the same prop returns without marking dirty; null is treated as "".
            if (attachedTo == name) return;
            attachedTo = name;
            // Resetting sentCommitted lets a pending exit batch be sent again with the new
            // attachment.
            sentCommitted = null;
            dirty = true;           // 变换不经 Add()，必须自标脏
        }
    }

    internal static Painter GetPainter(string scene, string name)
    {
        EnsureFlusher();
        // GetOrAdd stores one painter per key even if the factory runs more than once under
        // contention.
        return painters.GetOrAdd((scene, name), k => new Painter(k.Item1, k.Item2));
    }

    // 一个定时器（每 33ms）刷新所有 Painter；首个 Painter 出现时拉起。
    static readonly object flusherInit = new();
    static void EnsureFlusher()
    {
        // Checks without the lock first; ??= inside the lock lets only one timer be created.
        if (flusher != null) return;
        lock (flusherInit)
            flusher ??= new Timer(_ => FlushAll(), null, 33, 33);
    }
    // A tick that finds the previous one still flushing is skipped, so no older frame is posted
    // after a newer one.
    static int flushing;
    static void FlushAll()
    {
        if (Interlocked.Exchange(ref flushing, 1) == 1) return;
        try { foreach (var p in painters.Values) p.Flush(); }
        finally { Volatile.Write(ref flushing, 0); }
    }

    // -------------- 每终端渲染 --------------

    /// <summary> 场景被丢弃：移除该场景下的全部 Painter。 </summary>
    internal static void OnSceneDropped(string scene)
    {
        // Keys are copied to an array before removal so the dictionary is not enumerated while it
        // changes.
        foreach (var key in painters.Keys.Where(k => k.Item1 == scene).ToArray()) painters.TryRemove(key, out _);
    }
    /// <summary>
    /// 断线续连补发：每个仍存活、无专属终端的 Painter 的最近帧按原 volatileKey 重发。
    /// </summary>
    internal static void ReplayTo(Terminal session)
    {
        var ws = session as WebTerminal;
        foreach (var p in painters.Values)
        {
            if (ws != null && !ws.WantsScene(p.Scene)) continue;   // 场景过滤同实时路径
            var f = p.lastFrame;
            // Painters with a dedicated terminal are not replayed here.
            if (f != null && p.Terminal == null)
                session.PostBinary(f, p.VolatileKey);
        }
    }
    string VolatileKey => "painter:" + Scene + "\u0001" + this.Name;       // 帧折叠键：(场景, 绘图名)

    // ---------- 打包并广播 ----------
    void Flush()
    {
        byte[] frame;
        int units;   // 本帧项数
        bool fresh = false;          // 本次发送的是当前批
        bool partialHazard = false;  // 疑似半帧（须在 lock 内定）
        int committedCount = 0;
        double clearAge = 0;
        lock (sync)
        {
            List<byte[]> items;
            int itemCount;
            // Clear 后 300ms 内，先把上一批作为退场帧发一次
            bool clearing = committed != null && (DateTime.Now - lastClearTime).TotalMilliseconds <= 300;
            // Example: after a Clear at time t, the flush at t+33 ms sends the old batch, later
            // flushes up to t+300 ms return early, and after that the still-dirty new batch goes
            // out.
            if (clearing)
            {
                if (ReferenceEquals(sentCommitted, committed)) return;   // 退场帧已发过
                items = committed!;
                itemCount = committedUnits;
                sentCommitted = committed;
            }
            else
            {
                if (!dirty) return;   // 稳态：已发画面免重发
                dirty = false;
                items = drawing;
                itemCount = drawingUnits;
                sentCommitted = null;
                fresh = true;
                committedCount = committed == null ? 0 : committedUnits;
                clearAge = lastClearTime == DateTime.MinValue ? -1 : (DateTime.Now - lastClearTime).TotalMilliseconds;
                // Flags a probable partial frame when the previous batch exceeded 1000 units and
                // the new non-empty batch is under 80% of it, for example 3000 after 5000.
                partialHazard = committedCount > 1000 && itemCount > 0 && itemCount < committedCount * 0.8;
            }

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            // Frame layout: tag 0x01, scene, name, attached prop name, item count, then each
            // item's raw bytes; the count is items, not units.
            bw.Write(BinFrame.PainterBatch);
            BinFrame.WriteStr(bw, Scene);
            BinFrame.WriteStr(bw, Name);
            BinFrame.WriteStr(bw, attachedTo);
            bw.Write(items.Count);
            foreach (var it in items) bw.Write(it);
            frame = ms.ToArray();
            units = itemCount;
        }

        // lock 外：日志不占锁
        if (partialHazard)
        {
            var now = Environment.TickCount64;
            // Warns at most about once every 5 seconds per painter.
            if (now - Interlocked.Read(ref lastPartialWarnTick) > 5000)
            {
                Interlocked.Exchange(ref lastPartialWarnTick, now);
                FvDebug.Warn($"painter '{this.Name}' 疑似半帧上屏: 回退发送 {units} 项（上一完整帧 {committedCount} 项，"
                    + $"距 Clear {clearAge:F0}ms）。多为绘制线程一帧耗时超 300ms（点数过大/CPU 慢）导致。");
            }
        }
        // Notes the case where a Clear of a non-empty batch is shown by sending an empty current
        // batch.
        if (fresh && units == 0 && committedCount > 0)
            FvDebug.Note($"painter '{Scene}:{Name}' 清屏经回退路径上屏（距 Clear {clearAge:F0}ms，上一帧 {committedCount} 项）");
        // Set before posting so that a replay running at the same time already finds this frame.
        lastFrame = frame;
        FvDebug.NotePainterFlush(frame.Length, units, fresh);
        // lastFrame 先存好，供重拉补发
        if (Terminal != null)
            Terminal.PostBinary(frame, VolatileKey);
        else
            foreach (var ws in ServerTerminal.Sessions.Values)
                if (ws.WantsScene(Scene)) ws.PostBinary(frame, VolatileKey);
    }
    void Add(byte[] item, int units = 1)   // units = 该项的计数单元（点云为点数）
    {
        lock (sync)
        {
            drawing.Add(item);
            drawingUnits += units;
            // Any new item marks the painter dirty so the next flush sends the current batch.
            dirty = true;
        }
    }

    // Clear(): 上一批留作退场帧，此后新绘制进入新批；
    // Clear 后 300ms 内退场帧发一次，之后发送新批。
    public void Clear()
    {
        lock (sync)
        {
            // committed keeps the old list object, which is why drawing must get a fresh list
            // below.
            committed = drawing;             // 原画面 → 退场帧
            committedUnits = drawingUnits;
            drawing = new List<byte[]>();    // 新批必须新对象，免改写退场帧
            drawingUnits = 0;
            lastClearTime = DateTime.Now;
            dirty = true;
        }
        FvDebug.NotePainterClear();
    }

    public void DrawDot(Color color, Vector3 xyz, float size = 1)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)0x01);
        bw.Write(xyz.X);
        bw.Write(xyz.Y);
        bw.Write(xyz.Z);
        bw.Write(size);
        bw.Write(Wire.Rgba(color));
        Add(ms.ToArray());
    }

    /// <summary>把颜色打包为 DrawDots 逐点色数组所用的格式。</summary>
    public static uint PackColor(Color c) => Wire.Rgba(c);

    /// <summary>
    /// 数组变体逐点染色（xyz 段 + rgba 段，16B/点）：一条指令画一整片点云。
    /// rgba[i] 用 <see cref="PackColor"/> 打包；点数取两数组较短者。
    /// </summary>
    public void DrawDots(ReadOnlySpan<Vector3> xyz, ReadOnlySpan<uint> rgba, float size = 1)
    {
        // The point count is the shorter span, so 100 positions with 80 colours draw 80 points.
        int n = Math.Min(xyz.Length, rgba.Length);
        if (n <= 0) return;
        // Layout: tag 0x07, float size at byte 1, int count at byte 5, then all xyz triples (12
        // bytes each) followed by all colours (4 bytes each); 1000 points take 16009 bytes.
        var item = new byte[9 + n * 16];
        item[0] = 0x07;
        BinaryPrimitives.WriteSingleLittleEndian(item.AsSpan(1), size);
        BinaryPrimitives.WriteInt32LittleEndian(item.AsSpan(5), n);
        // Vector3 values are copied in memory byte order as three contiguous floats, while the
        // header fields are written little-endian explicitly.
        MemoryMarshal.AsBytes(xyz.Slice(0, n)).CopyTo(item.AsSpan(9));                                 // xyz 段
        MemoryMarshal.AsBytes(rgba.Slice(0, n)).CopyTo(item.AsSpan(9 + n * 12));                       // rgba 段
        Add(item, n);
    }

    /// <summary>单色变体：与逐点色数组路径同格式，每点填同一颜色。</summary>
    public void DrawDots(Color color, ReadOnlySpan<Vector3> xyz, float size = 1)
    {
        int n = xyz.Length;
        if (n <= 0) return;
        var item = new byte[9 + n * 16];
        item[0] = 0x07;
        BinaryPrimitives.WriteSingleLittleEndian(item.AsSpan(1), size);
        BinaryPrimitives.WriteInt32LittleEndian(item.AsSpan(5), n);
        MemoryMarshal.AsBytes(xyz).CopyTo(item.AsSpan(9));                                 // xyz 段
        var c = Wire.Rgba(color);
        var rgba = item.AsSpan(9 + n * 12);
        // Every point gets the same packed colour, written little-endian.
        for (int i = 0; i < n; i++) BinaryPrimitives.WriteUInt32LittleEndian(rgba.Slice(i * 4), c);    // rgba 段
        Add(item, n);
    }

    public void DrawLine(Color color, Vector3 start, Vector3 end, float width = 1, ArrowType arrow = ArrowType.None,
        int dashScale = 0)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)0x02);
        bw.Write(start.X);
        bw.Write(start.Y);
        bw.Write(start.Z);
        bw.Write(end.X);
        bw.Write(end.Y);
        bw.Write(end.Z);
        bw.Write(width);
        // Arrow flags fit in one byte; Start | End is written as 3.
        bw.Write((byte)arrow);
        bw.Write((byte)Math.Clamp(dashScale, 0, 255));   // 钳到编码范围
        bw.Write(Wire.Rgba(color));
        Add(ms.ToArray());
    }
    /// <summary>
    /// 在 <paramref name="tCenter"/> 处绘制文字。
    /// </summary>
    public void DrawText(Color color, Vector3 tCenter, string s)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)0x03);
        bw.Write(tCenter.X);
        bw.Write(tCenter.Y);
        bw.Write(tCenter.Z);
        bw.Write(Wire.Rgba(color));
        BinFrame.WriteStr(bw, s);
        Add(ms.ToArray());
    }

    /// <summary>填充多边形：平面内的 2D 顶点，经平移 <paramref name="trans"/> 与旋转 <paramref name="quat"/> 放入场景。</summary>
    public void DrawPolygonFilled(Vector2[]? points2D, Vector3 trans, Quaternion quat, Color borderColor,
        Color fillColor, float thickness = 0)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write((byte)0x04);
        // A null array is encoded as zero vertices, and the transform and colours still follow.
        bw.Write((ushort)(points2D != null ? points2D.Length : 0));                  // 顶点数 = u16
        if (points2D != null) foreach (var pt in points2D) { bw.Write(pt.X); bw.Write(pt.Y); }
        bw.Write(trans.X);
        bw.Write(trans.Y);
        bw.Write(trans.Z);
        bw.Write(quat.X);
        bw.Write(quat.Y);
        bw.Write(quat.Z);
        bw.Write(quat.W);
        bw.Write(Wire.Rgba(borderColor));
        bw.Write(Wire.Rgba(fillColor));
        bw.Write(thickness);
        Add(ms.ToArray());
    }

    /// <summary>
    /// A flags enum, so Start | End draws arrows at both ends.
    /// </summary>
    [Flags]
    public enum ArrowType
    {
        /// <summary> 不绘制箭头。</summary>
        None = 0,
        /// <summary> 在起点绘制箭头。</summary>
        Start = 1 << 0,
        /// <summary> 在终点绘制箭头。</summary>
        End = 1 << 1
    }
}
