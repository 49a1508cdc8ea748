/*
 * Defines the endpoint that scene and panel messages are posted to, with ServerTerminal fanning
 * each text or binary frame out to every entry in its Sessions table. Each Terminal gets a
 * process-wide unique ID, and FireQuit tears it down by clearing Alive, running its quit actions,
 * then notifying its registered panels.
 */
using System.Collections.Concurrent;
using FairyView.UI;

namespace FairyView;

public abstract class Terminal
{
	// every Terminal draws its own id off one shared counter
	private static int _id;
	/// <summary>
	/// Interlocked.Increment keeps IDs unique across threads; the first one is 1.
	/// </summary>
	public int ID { get; } = Interlocked.Increment(ref _id);
	public bool Alive = true;
	public UserInfo User { get; internal set; } = new();
	public readonly ConcurrentDictionary<int, Panel> RegisteredPanels = new();
	internal static Func<Terminal, PanelBuilder.PanelHandler>? welcomeHandler;
	internal readonly List<Action> quitActions = new();

	internal abstract void PostText(string json, string? volatileKey = null);
	internal virtual void PostText(string json, string? volatileKey, bool urgent, Action? onSent, Action? onReplaced)
		=> PostText(json, volatileKey);
	internal abstract void PostBinary(byte[] frame, string? volatileKey = null);
	// onFail runs when the frame is dropped unsent (replaced by a newer one under the same key).
	internal virtual void PostBinary(byte[] frame, string? volatileKey, Action? onSent, Action? onFail)
		=> PostBinary(frame, volatileKey);

	public virtual string Description => "terminal";

	public static void RegisterRemotePanel(Func<Terminal, PanelBuilder.PanelHandler> panel)
		=> welcomeHandler = panel;

	// last reported pose of the viewport a named canvas is embedded in, or false if unknown.
	public virtual bool TryGetCamera(string viewport, out CameraPose pose)
	{
		pose = default;
		return false;
	}

	// last reported world-space cursor over a named viewport — the raycast hit, or (Inside == false)
	// the ground-plane fallback.
	public virtual bool TryGetPointer(string viewport, out PointerPose pose)
	{
		pose = default;
		return false;
	}

	internal void FireQuit()
	{
		Alive = false;
		lock (quitActions)
			foreach (var a in quitActions.ToArray())
				try { a(); } catch { }
		foreach (var p in RegisteredPanels.Values.ToArray())
			p.OnTerminalQuit();
	}
}

/// <summary>
/// A Terminal that fans back out to every connected WebTerminal.
/// </summary>
public sealed class ServerTerminal : Terminal
{
	public static readonly ServerTerminal Instance = new();

	internal static readonly ConcurrentDictionary<int, WebTerminal> Sessions = new();

	public override string Description => "server(broadcast)";
	internal override void PostText(string json, string? volatileKey = null)
	{
		foreach (var session in Sessions.Values)
			session.PostText(json, volatileKey);
	}

	internal override void PostBinary(byte[] frame, string? volatileKey = null)
	{
		foreach (var session in Sessions.Values)
			session.PostBinary(frame, volatileKey);
	}
}
