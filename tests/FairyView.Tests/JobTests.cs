/*
 * Tests one job each (toolbar panels, scene state replay, painters, plot and image streams, hover
 * menus, mesh primitives, build info) against a live hub through connected test clients. Most
 * tests change server state, read what an already connected client receives, then connect a second
 * client to check what gets replayed to a late session. Helpers and waits come from HubTests and
 * the Client and Hub test types, and tests that register panels or menus remove them in finally
 * blocks so later tests see a clean hub.
 */
using System.Drawing;
using System.Numerics;
using System.Text;
using System.Text.Json;
using FairyView.Protocol;
using FairyView.Server;
using Xunit;

namespace FairyView.Tests;

/// <summary>One short test for each job not already driven by HubTests or RuleTests.</summary>
public class JobTests
{
	/// <summary>
	/// Decodes the whole binary frame as UTF-8 only to look for an embedded name, so this is a
	/// loose substring check and not a parse of the frame layout.
	/// </summary>
	static bool Has(byte[] frame, string s) => Encoding.UTF8.GetString(frame).Contains(s);

	/// <summary>
	/// Matches a "scene" message for viewport vp whose ops array has at least one op with the given
	/// name; a message without "vp" never matches.
	/// </summary>
	static bool SceneOp(JsonElement e, string vp, string op) =>
		e.GetProperty("t").GetString() == "scene" && e.TryGetProperty("vp", out var v) && v.GetString() == vp
		&& e.GetProperty("ops").EnumerateArray().Any(o => o.GetProperty("op").GetString() == op);

	[Fact]
	public async Task ToolbarPanel_SentAsToolbarOfItsViewport_ButtonClickReachesHandler()
	{
		int clicks = 0;
		var panel = new Panel(ServerTerminal.Instance).AsToolbarPanel("tb");
		panel.Define(pb => { if (new ToolbarPanelBuilder(pb).Button("Tool")) clicks++; });
		try
		{
			await using var c = await Client.Connect();
			// Waits for the message whose id equals the panel's ID and takes its definition, so
			// messages for other panels are skipped.
			var def = c.Text(e => e.TryGetProperty("id", out var id) && id.GetInt32() == panel.ID).Value.GetProperty("def");
			Assert.True(def.GetProperty("toolbar").GetBoolean());
			// Clicks the first widget, which is the only button the definition adds.
			await c.Send(HubTests.Ev(panel.ID, def.GetProperty("widgets")[0].GetProperty("id").GetString()));
			await Hub.Until(() => clicks > 0);
			Assert.Equal(1, clicks);
		}
		finally { panel.Exit(); }
	}

	[Fact]
	public async Task SceneStates_SceneWideReplayedToNewSession_PerSessionStaysWithItsSession()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "states");
		await using var a = await Client.Connect();
		var sessionA = a.Session;
		vp.Issue(new SetAppearance { PointScale = 3 });
		vp.Issue(new SetViewportHud(), sessionA);
		// Issued to all terminals, so this is scene-wide like the appearance and unlike the HUD,
		// which went to session A alone.
		new SetMainMenuBar { Show = true }.IssueToAllTerminals();
		// Waiting until A sees the per-session HUD op makes sure all three states were issued
		// before B connects.
		Assert.NotNull(a.Text(e => SceneOp(e, "states", "viewportHud")));
		await using var b = await Client.Connect();
		var ops = new List<string>();
		// Collects ops from every scene message B receives until none arrives within 500 ms, which
		// is the whole replay.
		for (JsonElement? e; (e = b.Text("scene", 500)) != null;)
			ops.AddRange(e.Value.GetProperty("ops").EnumerateArray().Select(o => o.GetProperty("op").GetString()));
		Assert.Contains("appearance", ops);
		Assert.Contains("mainMenuBar", ops);
		Assert.DoesNotContain("viewportHud", ops);
	}

	[Fact]
	public async Task Painter_BatchBroadcastAsType1_LastFrameReplayedToNewSession()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "paint");
		await using var a = await Client.Connect();
		vp.GetPainter("dots").DrawDot(Color.Red, Vector3.One);
		var frame = a.Binary(BinFrame.PainterBatch);
		Assert.True(Has(frame, "paint") && Has(frame, "dots"));
		await using var b = await Client.Connect();
		// The late session must get a byte-for-byte copy of the last batch.
		Assert.Equal(frame, b.Binary(BinFrame.PainterBatch));
	}

	[Fact]
	public async Task PlotStream_SamplesSentAsType4_NewSessionGetsFullFrame_RemoveReachesLiveSessions()
	{
		var plot = new PlotStream("plot");
		plot.DefineSeries(new PlotSeriesDef("temp"));
		await using var a = await Client.Connect();
		plot.Append("temp", 1, 20);
		Assert.True(Has(a.Binary(BinFrame.PlotSamples), "plot"));
		await using var b = await Client.Connect();
		Assert.True(Has(b.Binary(BinFrame.PlotSamples), "temp"));
		plot.Remove();
		// Expected frame broadcast once the stream is removed.
		byte[] removal = [BinFrame.PlotSamples, 4, 0, .. "plot"u8, 1, 0, 7, 0, 0];   // one CLEAR op with an empty series name
		byte[] f;
		// Skips other plot frames until the removal frame shows up; a null result means the client
		// stopped receiving before it came.
		while ((f = a.Binary(BinFrame.PlotSamples)) != null && !f.SequenceEqual(removal)) { }
		Assert.NotNull(f);
	}

	[Fact]
	public async Task ImageStream_UpdateSendsEncodedFrame_ReplayedToNewSession_RemoveStopsReplay()
	{
		var rgba = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
		var img = new ImageStream("cam", 2, 2) { Codec = ImageStream.CodecType.Raw };
		await using var a = await Client.Connect();
		img.Update(rgba);
		var expected = RgbaEncoder.Encode("cam", rgba, 2, 2, ImageStream.CodecType.Raw, 80);
		Assert.Equal(expected, a.Binary(BinFrame.RgbaStream));
		// B is disposed at the end of this statement, so only A and the later C stay open.
		await using (var b = await Client.Connect()) Assert.Equal(expected, b.Binary(BinFrame.RgbaStream));
		img.Remove();
		await using var c = await Client.Connect();
		// After removal a new session must get no image frame within 500 ms.
		Assert.Null(c.Binary(BinFrame.RgbaStream, 500));
	}

	[Fact]
	public async Task HoverMenu_HoverMessageRendersMenuForHoveredName()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "hover");
		var menu = vp.DeclareHoverMenu("box*", (pb, name) => pb.Label("menu of " + name));
		try
		{
			await using var c = await Client.Connect();
			// The hover menu is found by the "hovermenu":true flag in its raw message, not by a
			// known ID.
			var id = c.Text(e => e.GetRawText().Contains("\"hovermenu\":true")).Value.GetProperty("id").GetInt32();
			// "box7" matches the "box*" pattern, so the builder runs with that name and its label
			// must reach the client.
			await c.Send($"{{\"t\":\"hover\",\"id\":{id},\"kind\":\"hover\",\"name\":\"box7\",\"sx\":1,\"sy\":2}}");
			Assert.NotNull(c.Text(e => e.GetRawText().Contains("menu of box7")));
		}
		finally { menu.Dispose(); }
	}

	[Fact]
	public void MeshPrimitives_TrianglesFaceOutwardOnTheSurface()
	{
		foreach (var mesh in new[] { MeshPrimitives.Box(2, 2, 2), MeshPrimitives.Sphere(1), MeshPrimitives.Cylinder(1, 2) })
		{
			Assert.Equal(0, mesh.Length % 9);
			for (int i = 0; i < mesh.Length; i += 9)
			{
				// Each run of 9 floats is one triangle, read as three xyz vertices at offsets 0, 3
				// and 6.
				var p = new[] { 0, 3, 6 }.Select(k => new Vector3(mesh[i + k], mesh[i + k + 1], mesh[i + k + 2])).ToArray();
				// The bound is sqrt(3), the corner distance of a 2x2x2 box centred on the origin;
				// it also covers the unit sphere and the radius-1, height-2 cylinder, whose
				// farthest points lie at sqrt(2).
				Assert.All(p, v => Assert.True(v.Length() <= 1.7321f + 1e-4f));
				var n = Vector3.Cross(p[1] - p[0], p[2] - p[0]);
				// The dot product of the face normal with the vertex sum (three times the
				// centroid) is non-negative only when the normal points away from the origin,
				// which holds for these convex shapes centred there.
				Assert.True(Vector3.Dot(n, p[0] + p[1] + p[2]) >= 0, $"triangle {i / 9} faces inward");
			}
		}
		// A zero extent is rejected.
		Assert.Throws<ArgumentOutOfRangeException>(() => MeshPrimitives.Box(0, 1, 1));
	}

	[Fact]
	public void BuildInfo_ReportsTheLibraryAssemblyVersion()
	{
		// ToString(3) gives major.minor.build, which must prefix the reported version string.
		Assert.StartsWith(typeof(BuildInfo).Assembly.GetName().Version.ToString(3), BuildInfo.FairyViewVersion);
	}
}
