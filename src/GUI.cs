/*
 * Process-wide UI settings and helpers: the repaint floor and the session a panel pass or client
 * message is being handled for (GUI), the ID counters of panels and scene operations (Ids), and
 * console diagnostics (FvDebug), whose notes print only while FvDebug.Enabled is set.
 */
namespace FairyView;

public static class GUI
{
	/// <summary>Panel.Repaint 的最短延迟（ms）。</summary>
	public static int MinRepaintMs = 30;

	/// <summary>默认终端；null = 全部终端（ServerTerminal）。</summary>
	public static Terminal? DefaultTerminal;

	/// <summary>
	/// The session whose panel pass or message is running on this thread; null outside of one.
	/// </summary>
	[ThreadStatic] internal static WebTerminal? dispatchSession;
}

internal static class Ids
{
	private static int panel, op;
	public static int NextPanel() => Interlocked.Increment(ref panel);
	public static int NextOp() => Interlocked.Increment(ref op);
}

/// <summary>控制台诊断：Warn 总是输出，Note* 只在 Enabled 时输出。</summary>
public static class FvDebug
{
	public static bool Enabled;

	internal static void Warn(string msg) => Console.Error.WriteLine("[FairyView] " + msg);
	internal static void Note(string msg) { if (Enabled) Console.WriteLine("[FairyView] " + msg); }
	internal static void NoteSendQueue(bool replaced, bool dropped, long queuedBytes)
		=> Note($"send queue: replaced={replaced} dropped={dropped} queued={queuedBytes}B");
	internal static void NoteAck() => Note("ack");
	internal static void NoteStall(long ms) => Note($"stalled {ms}ms waiting for acks");
	internal static void NoteInflight(long bytes) => Note($"in flight {bytes}B");
	internal static void NoteAckTimeout() => Note("ack timeout: in-flight ledger cleared");
	internal static void NoteSceneBroadcast(int length, int ops) => Note($"scene broadcast {ops} ops, {length} chars");
	internal static void NotePainterFlush(int length, int units, bool fresh) => Note($"painter flush {units} units, {length}B, fresh={fresh}");
	internal static void NotePainterClear() => Note("painter clear");
}
