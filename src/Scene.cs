/*
 * Keeps each named scene as a table of drawing stanzas plus recorded states, and sends scene
 * messages to connected sessions. SceneRegistry maps scene names to SceneStore instances. A
 * store's Add, Remove and RemovePattern update the stanza table under one lock, adjust blob
 * reference counts outside it, and queue broadcasts. Queued ops are batched for up to 15 ms or
 * 4096 ops before one serialized message goes to every session that wants the scene. States and
 * direct posts flush that queue first so ordering holds, and Replay sends a newcomer everything in
 * one message.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// Anything addressable by scene ops.
/// </summary>
public abstract class SceneApi
{
	internal abstract Dictionary<string, object> ToOp();
	protected SceneApi() { }
}

/// <summary>
/// One log per named scene: accumulated stanzas + transient states.
/// </summary>
internal sealed class SceneStore
{
	public string SceneName { get; }

	// identity -> cached stanza
	private readonly Dictionary<string, Dictionary<string, object>> props = new();
	// scene-wide states, each replaced by its own type
	private readonly List<Dictionary<string, object>> transientStates = new();
	// per-session states; keyed by the session's own rootId
	private readonly Dictionary<int, List<Dictionary<string, object>>> sessionStates = new();
	// layer name -> last PutTileLayer
	private readonly Dictionary<string, PutTileLayer> tileLayers = new();
	private readonly object sync = new();
	public volatile bool Retained;

	// coalesce broadcasts into batches
	private const int FlushDelayMs = 15;
	private const int MaxPendingOps = 4096;
	private Timer? flushTimer;
	private readonly List<Dictionary<string, object>> pendingOps = new();
	private readonly object pendingSync = new();
	/// <summary>
	/// True while a timer flush is pending, so further broadcasts in that window only append to the
	/// queue.
	/// </summary>
	private bool flushScheduled;

	public SceneStore(string sceneName) => SceneName = sceneName;

	public void Add(SceneProp p)
	{
		// The layer object is remembered by name so that tile requests and Bpp lookups can reach
		// it, not just its stanza.
		if (p is PutTileLayer t)
			lock (sync)
				tileLayers[t.Name] = t;
		var op = p.ToOp();
		Dictionary<string, object>? replaced;
		lock (sync)
		{
			props.TryGetValue(p.Identity, out replaced);
			props[p.Identity] = op;
		}
		// The value replaced above loses its stanza. Release only after lock.
		BlobStore.AddRef(BlobOf(op));
		BlobStore.Release(BlobOf(replaced));
		Broadcast(op);
	}

	static string? BlobOf(Dictionary<string, object>? op)
		=> op != null && op.TryGetValue("blob", out var h) ? h as string : null;

	public void Remove(string identity)
	{
		Dictionary<string, object>? removed;
		lock (sync)
		{
			props.Remove(identity, out removed);
			if (identity.StartsWith("PutTileLayer:", StringComparison.Ordinal))
				tileLayers.Remove(identity[13..]);
		}
		BlobStore.Release(BlobOf(removed));
	}

	/// <summary>
	/// The scene is dropping: releases the blobs of every stanza it holds.
	/// </summary>
	public void ReleaseAllBlobs()
	{
		List<string> hashes;
		lock (sync) hashes = props.Values.Select(BlobOf).Where(h => h != null).ToList()!;
		foreach (var h in hashes) BlobStore.Release(h!);
	}

	// bpp of the layer's current stanza, 8 if the layer is unknown
	internal int TileLayerBpp(string layer)
	{
		lock (sync)
			return layer != null && tileLayers.TryGetValue(layer, out var t) ? t.Bpp : 8;
	}

	// a client wants layer tiles -> the layer's request hook
	public void DispatchTileRequest(Terminal session, string layer, (int ix, int iy, int lod)[] tiles)
	{
		PutTileLayer? t;
		lock (sync)
			if (!tileLayers.TryGetValue(layer, out t)) return;
		// The hook runs outside the lock, and its exceptions are only logged, so one layer's
		// failure does not reach the caller.
		try { t.OnRequest?.Invoke(session, layer, tiles); }
		catch (Exception e) { Console.WriteLine($"[FairyView] tilelayer '{layer}' OnRequest: {e.Message}"); }
	}

	// Removes every prop whose identity matches a wildcard pattern against the part after
	// the handler prefix.
	public void RemovePattern(string pattern)
	{
		if (string.IsNullOrEmpty(pattern)) return;
		bool any = false;
		List<string>? released = null;
		lock (sync)
		{
			// Without wildcards the part after the first ':' must equal the pattern exactly.
			string[] keys;
			if (pattern.IndexOfAny(new[] { '*', '?' }) < 0)
				keys = props.Keys.Where(k => { int p = k.IndexOf(':') + 1; return k.Length - p == pattern.Length && string.CompareOrdinal(k, p, pattern, 0, pattern.Length) == 0; }).ToArray();
			else
			{
				// Escape turns * into \* and ? into \?, which then become .* and a single dot. For
				// "lbl*" the regex is ^lbl.*$, anchored so that the whole suffix must match.
				var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
				keys = props.Keys.Where(k => rx.IsMatch(k[(k.IndexOf(':') + 1)..])).ToArray();
			}
			foreach (var k in keys)
			{
				props.Remove(k, out var removed);
				string? h = BlobOf(removed);
				if (h != null) (released ??= new()).Add(h);
				if (k.StartsWith("PutTileLayer:", StringComparison.Ordinal))
					tileLayers.Remove(k[13..]);
				any = true;
			}
		}
		if (released != null) foreach (var h in released) BlobStore.Release(h);
		// Viewers get the pattern itself, and only when at least one prop was removed.
		if (any) Broadcast(new() { ["op"] = "remove", ["pattern"] = pattern });
	}

	static string StateKey(Dictionary<string, object> op)
	{
		var k = op["op"]?.ToString() ?? "";
		// per-target states are distinguished by pattern
		if ((Equals(op["op"], "showHide") || Equals(op["op"], "objAppearance")) && op.TryGetValue("pattern", out var p))
			k += "|" + p?.ToString();
		return k;
	}

	/// <summary>
	/// Caches the state for replay and delivers it directly to target. Transient,
	/// so never coalesced — a rapid-fire state would lose all but the winner in a batch.
	/// </summary>
	public void RecordState(Dictionary<string, object> op, Terminal target)
	{
		// A ServerTerminal target makes the state scene-wide and a WebTerminal keeps it per root
		// session. Any other target gets the state delivered without it being cached.
		if (target is ServerTerminal)
			lock (sync)
			{
				transientStates.RemoveAll(s => StateKey(s) == StateKey(op));
				transientStates.Add(op);
			}
		else if (target is WebTerminal session)
			lock (sync)
			{
				// Keyed by the session's Root.ID, so sessions with the same Root share this list.
				if (!sessionStates.TryGetValue(session.Root.ID, out var list)) sessionStates[session.Root.ID] = list = new();
				list.RemoveAll(s => StateKey(s) == StateKey(op));
				list.Add(op);
			}
		// Flush first so a state never jumps ahead of geometry it refers to.
		FlushPending();
		PostBatch(new() { op }, target);
	}

	/// <summary>
	/// A session is about to drop: its per-session states would otherwise sit here forever.
	/// </summary>
	public void ForgetSessionStates(int rootId)
	{
		lock (sync) { sessionStates.Remove(rootId); }
	}

	/// <summary>
	/// A session has re-anchored to a new Root id. Its per-session states
	/// are keyed on the old Root id, so carry them across.
	/// </summary>
	public void RehomeSessionStates(int oldRootId, int newRootId)
	{
		lock (sync)
			if (sessionStates.Remove(oldRootId, out var list)) sessionStates[newRootId] = list;
	}

	/// <summary>
	/// Ships ops to exactly one session rather than broadcasting — for an op whose correct value varies
	/// per session.
	/// </summary>
	public void PostDirect(List<object> ops, WebTerminal? session)
	{
		if (session == null || ops == null || ops.Count == 0) return;
		// Unlike PostBatch, this posts to the given session only, not to its Group.
		FlushPending();
		var msg = Wire.Msg("scene");
		msg["vp"] = SceneName;
		msg["ops"] = ops;
		session.PostText(Wire.Ser(msg));
	}

	public void Broadcast(Dictionary<string, object> op, Terminal? terminal = null)
	{
		// A targeted op bypasses the queue, after flushing it so that earlier broadcasts still
		// arrive first.
		if (terminal != null && !(terminal is ServerTerminal))
		{
			FlushPending();
			PostBatch(new() { op }, terminal);
			return;
		}
		bool overflow = false;
		lock (pendingSync)
		{
			pendingOps.Add(op);
			// At 4096 queued ops the queue is flushed inline on this thread instead of waiting for
			// the timer.
			if (pendingOps.Count >= MaxPendingOps) overflow = true;
			else if (!flushScheduled)
			{
				flushScheduled = true;
				flushTimer ??= new Timer(_ => FlushPending(), null, Timeout.Infinite, Timeout.Infinite);
				flushTimer.Change(FlushDelayMs, Timeout.Infinite);
			}
		}
		if (overflow) FlushPending();
	}

	private void FlushPending()
	{
		List<object> batch;
		lock (pendingSync)
		{
			flushScheduled = false;
			if (pendingOps.Count == 0) return;
			// The queue is copied and cleared under its lock, then posted outside it, so
			// broadcasts can keep queueing during the send.
			batch = pendingOps.Cast<object>().ToList();
			pendingOps.Clear();
		}
		PostBatch(batch, ServerTerminal.Instance);
	}

	private void PostBatch(List<object> ops, Terminal target)
	{
		var msg = Wire.Msg("scene");
		msg["vp"] = SceneName;
		msg["ops"] = ops;
		string text = Wire.Ser(msg);
		FvDebug.NoteSceneBroadcast(text.Length, ops.Count);
		// Only sessions that want this scene get it.
		if (target is ServerTerminal)
		{
			foreach (var s in ServerTerminal.Sessions.Values)
				if (s.WantsScene(SceneName)) s.PostText(text);
		}
		else if (target is WebTerminal session)
		{
			foreach (var r in session.Group)
				if (r.WantsScene(SceneName)) r.PostText(text);
		}
		else target.PostText(text);
	}

	/// <summary>One message of the whole accumulated scene, for a fresh client.</summary>
	public void Replay(Terminal session)
	{
		if (session is WebTerminal w && !w.WantsScene(SceneName)) return;
		// Queued ops are sent before the snapshot is taken, so they are not delivered after it.
		FlushPending();
		List<object> ops;
		lock (sync)
		{
			// The order is stanzas, then scene-wide states, then the states of this session's
			// Root, so states follow the geometry they refer to.
			ops = props.Values.Cast<object>().Concat(transientStates).ToList();
			if (session is WebTerminal ws && sessionStates.TryGetValue(ws.Root.ID, out var own)) ops.AddRange(own);
		}
		if (ops.Count == 0) return;
		var msg = Wire.Msg("scene");
		msg["vp"] = SceneName;
		msg["ops"] = ops;
		session.PostText(Wire.Ser(msg));
	}

	/// <summary>Pending coalesced ops, so a drop/replay broadcast doesn't strand them.</summary>
	public void FlushBeforeDrop() => FlushPending();

	public Dictionary<string, object>? SnapshotStatusBar()
	{
		lock (sync)
		{
			Dictionary<string, object>? last = null;
			foreach (var s in transientStates)
				if (Equals(s["op"], "statusBar")) last = s;
			// RecordState keeps one entry per key, and statusBar keys by op name alone, so at most
			// one is found. Only its text, color and hint are returned.
			return last == null ? null : StatusSlotView(last);
		}
	}

	// Only the text, color and hint of a status.
	static Dictionary<string, object> StatusSlotView(Dictionary<string, object> op)
	{
		var d = new Dictionary<string, object>();
		if (op.TryGetValue("text", out var t)) d["text"] = t;
		if (op.TryGetValue("color", out var c)) d["color"] = c;
		if (op.TryGetValue("hint", out var h)) d["hint"] = h;
		return d;
	}
}

internal static class SceneRegistry
{
	private static readonly Dictionary<string, SceneStore> stores = new();
	private static readonly object sync = new();

	public static SceneStore GetOrCreate(string scene) => GetOrCreate(scene, out _);

	public static SceneStore GetOrCreate(string scene, out bool created)
	{
		lock (sync)
		{
			// created is true exactly when the lookup fails; on a hit the existing store is
			// returned with created false.
			if (!(created = !stores.TryGetValue(scene, out var store)))
				return store;
			stores[scene] = store = new SceneStore(scene);
			return store;
		}
	}

	public static bool TryGet(string scene, out SceneStore store)
	{
		lock (sync) return stores.TryGetValue(scene, out store!);
	}

	public static void Drop(string scene)
	{
		SceneStore? s;
		lock (sync)
			if (!stores.Remove(scene, out s)) return;
		// Pending ops are flushed before the blobs are released and dropScene is sent, so queued
		// ops don't arrive after the drop.
		s.FlushBeforeDrop();
		s.ReleaseAllBlobs();
		LoadModel.ForgetScene(scene);
		Painter.OnSceneDropped(scene);
		var msg = Wire.Msg("scene");
		msg["vp"] = scene;
		msg["ops"] = new List<object> { new Dictionary<string, object> { ["op"] = "dropScene" } };
		// The drop goes to every session through ServerTerminal, without the WantsScene filter
		// that PostBatch applies.
		ServerTerminal.Instance.PostText(Wire.Ser(msg));
	}

	public static void ReplayAll(Terminal session)
	{
		SceneStore[] copy;
		lock (sync) copy = stores.Values.ToArray();
		foreach (var s in copy) s.Replay(session);
	}

	/// <summary>
	/// Lets per-session scene states die with their session. Only a root session holds them.
	/// </summary>
	public static void OnSessionClosed(WebTerminal session)
	{
		// Only sessions without a Parent are handled, and their own ID is the key passed on.
		if (session.Parent != null) return;
		SceneStore[] copy;
		lock (sync) copy = stores.Values.ToArray();
		foreach (var s in copy) s.ForgetSessionStates(session.ID);
	}

	/// <summary>
	/// Moves per-session states from an old Root id to a new one in every scene.
	/// </summary>
	public static void RehomeSessionStates(int oldRootId, int newRootId)
	{
		SceneStore[] copy;
		lock (sync) copy = stores.Values.ToArray();
		foreach (var s in copy) s.RehomeSessionStates(oldRootId, newRootId);
	}

	// scene name -> its last status bar, or null
	public static Dictionary<string, object> SnapshotStatusBars()
	{
		lock (sync)
		{
			var d = new Dictionary<string, object>();
			// Each store's lock is taken while the registry lock is held. The value is null for
			// scenes with no status bar.
			foreach (var kv in stores) d[kv.Key] = kv.Value.SnapshotStatusBar();
			return d;
		}
	}
}
