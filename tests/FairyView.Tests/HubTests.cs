/*
 * Drives the shared test server through real WebSocket and HTTP clients. Welcome handlers,
 * accounts, lock audit hooks and server panels are process-wide, so each test sets them before
 * connecting and resets what it changed. Tests post client messages in the "t" layout that Route
 * reads, then wait for the matching text or binary reply, with a timeout. An expected silence is
 * checked by a short timeout that returns null.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FairyView.Auth;
using FairyView.Protocol;
using FairyView.Server;
using Xunit;

namespace FairyView.Tests;

public class HubTests
{
	/// <summary>
	/// Throws if the panel has no widget of that kind.
	/// </summary>
	static string WidgetId(JsonElement panel, string kind) =>
		panel.GetProperty("def").GetProperty("widgets").EnumerateArray()
			.First(w => w.GetProperty("k").GetString() == kind).GetProperty("id").GetString();

	/// <summary>
	/// Matches panel messages not flagged global, such as the welcome panel the session owns.
	/// </summary>
	static bool Own(JsonElement e) => e.GetProperty("t").GetString() == "panel" && !e.GetProperty("global").GetBoolean();

	/// <summary>
	/// A click without val, seq or cid, which Route defaults to empty, 0 and null.
	/// </summary>
	internal static string Ev(int pid, string wid) => $"{{\"t\":\"ev\",\"pid\":{pid},\"wid\":\"{wid}\",\"kind\":\"click\"}}";

	[Fact]
	public async Task Start_ServesTitleFaviconFilesAndMissingAs404()
	{
		var dir = Directory.CreateTempSubdirectory().FullName;
		File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
		// The trailing slash is trimmed, so "/extra/a.txt" resolves inside dir.
		WebServer.AddServingFiles("/extra/", dir);
		using var http = new HttpClient();
		Assert.Contains("<title>Test hub</title>", await http.GetStringAsync(Hub.Http("/")));
		Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync(Hub.Http("/favicon.ico")));
		Assert.Equal("hello", await http.GetStringAsync(Hub.Http("/extra/a.txt")));
		// A missing file under a served prefix falls through to 404.
		Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(Hub.Http("/extra/b.txt"))).StatusCode);
	}

	[Fact]
	public async Task WelcomePanel_ClickRepaintsAsPatch_ResyncSendsFullFrame()
	{
		int clicks = 0;
		// Set before connecting, because BringUp reads the handler when the session comes up.
		Terminal.welcomeHandler = t => pb => { if (pb.Button("Go")) clicks++; pb.Label($"clicked {clicks}"); };
		await using var c = await Client.Connect();
		var panel = c.Text(Own).Value;
		int pid = panel.GetProperty("id").GetInt32();
		// The click reruns the builder, and the change reaches the client as a patch. The resync
		// that follows must still carry "clicked 1" in a full frame.
		await c.Send(Ev(pid, WidgetId(panel, "bt")));
		var patch = c.Text("panelPatch").Value;
		Assert.Contains("clicked 1", patch.GetRawText());
		await c.Send($"{{\"t\":\"resync\",\"pid\":{pid}}}");
		var full = c.Text(Own).Value;
		Assert.Contains("clicked 1", full.GetRawText());
		Assert.Equal(1, clicks);
		Terminal.welcomeHandler = null;
	}

	[Fact]
	public async Task ButtonAboveUserRole_IsDisabledAndItsClickIgnored()
	{
		int clicks = 0;
		// Admin is above the anonymous user's Operator role, so the button arrives disabled and
		// its click yields no patch within 500 ms.
		Terminal.welcomeHandler = t => pb => { if (pb.Button("Admin", enableRole: Role.Admin)) clicks++; };
		await using var c = await Client.Connect();
		var panel = c.Text(Own).Value;
		var button = panel.GetProperty("def").GetProperty("widgets")[0];
		Assert.True(button.GetProperty("disabled").GetBoolean());
		await c.Send(Ev(panel.GetProperty("id").GetInt32(), button.GetProperty("id").GetString()));
		Assert.Null(c.Text("panelPatch", 500));
		Assert.Equal(0, clicks);
		Terminal.welcomeHandler = null;
	}

	[Fact]
	public async Task Login_RejectsBadPasswordAndToken_ThenBringsSessionUp()
	{
		// Once a user exists, new sessions first receive a login request.
		Accounts.AddUser("ann", "pw", Role.Admin);
		Terminal.welcomeHandler = t => pb => pb.Label("welcome " + pb.User.Name);
		try
		{
			await using var a = await Client.Connect();
			Assert.True(a.Text("login").Value.GetProperty("required").GetBoolean());
			await a.Send("{\"t\":\"login\",\"user\":\"ann\",\"pass\":\"no\"}");
			Assert.False(a.Text("login").Value.GetProperty("ok").GetBoolean());
			await a.Send("{\"t\":\"login\",\"user\":\"ann\",\"pass\":\"pw\"}");
			var ok = a.Text("login").Value;
			Assert.Equal("Admin", ok.GetProperty("role").GetString());
			Assert.Contains("welcome ann", a.Text(Own).Value.GetRawText());

			// A second socket logs in with the token the first login issued.
			await using var b = await Client.Connect();
			await b.Send("{\"t\":\"token\",\"token\":\"forged\"}");
			Assert.False(b.Text("token").Value.GetProperty("ok").GetBoolean());
			await b.Send($"{{\"t\":\"token\",\"token\":\"{ok.GetProperty("token").GetString()}\"}}");
			Assert.Equal("ann", b.Text("token").Value.GetProperty("user").GetString());
		}
		finally
		{
			// An empty account list replaces ann, so ann does not carry into later tests.
			var none = Path.GetTempFileName();
			File.WriteAllText(none, "[]");
			Accounts.LoadFromFile(none);
			Terminal.welcomeHandler = null;
		}
	}

	[Fact]
	public async Task Lock_DeniesOtherSessionAndIgnoresItsEvents_UntilOwnerCloses()
	{
		int edits = 0;
		var audit = new List<string>();
		Action<string, string, string> log = (u, w, what) => { lock (audit) audit.Add(what); };
		LockManager.Audit += log;
		// The panel is registered on the server, so both clients receive it on connect.
		var panel = new Panel(ServerTerminal.Instance);
		panel.Define(pb => { if (pb.Button("Edit")) edits++; });
		try
		{
			// Not wrapped in await using, because the test disposes it midway.
			var a = await Client.Connect();
			await using var b = await Client.Connect();
			var wid = WidgetId(b.Text(e => e.TryGetProperty("id", out var id) && id.GetInt32() == panel.ID).Value, "bt");
			string Lock = $"{{\"t\":\"lock\",\"pid\":{panel.ID},\"wid\":\"{wid}\"}}";
			int Count() { lock (audit) return audit.Count; }
			await a.Send(Lock);
			await Hub.Until(() => Count() == 1);
			await b.Send(Lock);
			await b.Send(Ev(panel.ID, wid));
			await Hub.Until(() => Count() == 2);
			// Gives b's click time to be routed, so that an ignored event is actually observed.
			await Task.Delay(200);
			Assert.Equal(0, edits);
			// Closing a runs LockManager.ReleaseAll, so b's next request is audited as acquire.
			await a.DisposeAsync();
			await b.Send(Lock);
			await Hub.Until(() => Count() == 3);
			lock (audit) Assert.Equal(new[] { "acquire", "denied", "acquire" }, audit);
		}
		finally { LockManager.Audit -= log; panel.Exit(); }
	}

	[Fact]
	public async Task PixelViewport_RendererFramesRelayedToViewersAsType5()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "pixels");
		vp.SetTransport(Transport.Pixel, new PixelStreamOptions { Width = 4, Height = 4 });
		await using var viewer = await Client.Connect();
		await using var renderer = await Client.Connect();
		// The delay lets the renderer declaration be routed before the binary frame is sent, since
		// binary frames from non-renderers are dropped.
		await renderer.Send("{\"t\":\"renderer\"}");
		await Task.Delay(200);
		await renderer.Send(BinFrame.MakePixelFrame("pixels", new byte[] { 0xFF, 0xD8, 9 }), WebSocketMessageType.Binary);
		var frame = viewer.Binary(BinFrame.PixelFrame);
		Assert.Equal(BinFrame.MakePixelFrame("pixels", new byte[] { 0xFF, 0xD8, 9 }), frame);
		// The sender is a renderer and is skipped when the frame is relayed.
		Assert.Null(renderer.Binary(BinFrame.PixelFrame, 300));
	}

	[Fact]
	public async Task PixelTransport_ToldToSessionsThatConnectLater_UntilBackToScene()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "px");
		vp.SetTransport(Transport.Pixel, new PixelStreamOptions { Width = 4, Height = 4 });
		static bool Px(JsonElement e) => e.GetProperty("t").GetString() == "transport" && e.GetProperty("viewport").GetString() == "px";
		// The transport message is replayed on connect with the options as sent, including fps 30
		// and q 80, which the test never set.
		await using (var c = await Client.Connect())
			Assert.Equal("{\"t\":\"transport\",\"viewport\":\"px\",\"mode\":1,\"options\":{\"w\":4,\"h\":4,\"fps\":30,\"q\":80}}",
				c.Text(Px)?.GetRawText());
		// After switching back to scene transport, a session that connects later hears nothing
		// about "px".
		vp.SetTransport(Transport.Scene);
		await using var later = await Client.Connect();
		Assert.Null(later.Text(Px, 300));
	}

	[Fact]
	public async Task MeshBlob_ReplayedToNewSessionAndFetchedByHash()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "blobs");
		vp.AddProp(new DefineMesh("cube", MeshPrimitives.Box(1, 1, 1)));
		await using var c = await Client.Connect();
		var scene = c.Text(e => e.GetProperty("t").GetString() == "scene" && e.GetProperty("vp").GetString() == "blobs").Value;
		// The first op of the replayed scene names its mesh by hash. Requesting that hash returns
		// a Blob frame whose name string is the hash.
		var hash = scene.GetProperty("ops")[0].GetProperty("blob").GetString();
		await c.Send($"{{\"t\":\"blob\",\"hash\":\"{hash}\"}}");
		var frame = c.Binary(BinFrame.Blob);
		Assert.Equal(hash, Encoding.UTF8.GetString(frame, 3, BitConverter.ToUInt16(frame, 1)));
	}

	[Fact]
	public async Task CameraReport_IsStoredForThatSession_AndBadMessagesKeepItAlive()
	{
		await using var c = await Client.Connect();
		var session = c.Session;
		// Invalid JSON and an unknown type are each logged and skipped. The later camera report
		// proves the session is still alive.
		await c.Send("not json");
		await c.Send("{\"t\":\"nonsense\"}");
		await c.Send("{\"t\":\"camera\",\"viewport\":\"v\",\"pose\":{\"distance\":7,\"lookAt\":[1,2,3]}}");
		await Hub.Until(() => session.TryGetCamera("v", out _));
		Assert.True(session.TryGetCamera("v", out var pose));
		Assert.Equal(7, pose.Distance);
		Assert.Equal(new System.Numerics.Vector3(1, 2, 3), pose.LookAt);
	}
}
