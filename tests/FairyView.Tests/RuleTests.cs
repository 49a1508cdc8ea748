/*
 * Tests protocol rules one at a time: send-queue replacement of volatile frames, blob reference
 * counting, routing of tile requests, and migration of an interactive operation to a popout. Two
 * tests drive internal parts directly (a WebTerminal over a memory stream, the static BlobStore),
 * and the others go through a live hub and connected test clients.
 */
using System.Net.WebSockets;
using FairyView.Protocol;
using Xunit;

namespace FairyView.Tests;

public class RuleTests
{
	[Fact]
	public async Task SendQueue_NewerVolatileFrameReplacesQueuedOne_OnlyNewerIsSent()
	{
		var wire = new MemoryStream();
		// Backing the socket with a MemoryStream makes every frame sent land in the wire buffer,
		// where the test can read it.
		var session = new WebTerminal(WebSocket.CreateFromStream(wire, true, null, TimeSpan.Zero), "test");
		var log = new List<string>();
		// Both frames are posted before the send loop starts, so the second one, with the same key
		// "k", finds the first still queued and replaces it.
		session.PostBinary(new byte[] { 9, 1 }, "k", () => log.Add("sent old"), () => log.Add("replaced old"));
		session.PostBinary(new byte[] { 9, 2 }, "k", () => log.Add("sent new"), () => log.Add("replaced new"));
		using var cts = new CancellationTokenSource(1000);
		// The loop is never awaited; the token cancels it after 1000 ms so the test can't hang.
		var loop = session.SendLoop(cts.Token);
		while (!log.Contains("sent new") && !cts.IsCancellationRequested) await Task.Delay(10);
		// The old frame's replaced callback fires and its sent callback never does.
		Assert.Equal(new[] { "replaced old", "sent new" }, log);
		// The last two bytes on the wire are the sent payload, and none of them may be 1, the old
		// frame's second byte.
		Assert.DoesNotContain((byte)1, wire.ToArray()[^2..]);
	}

	[Fact]
	public void BlobStore_RefsPinAndUnpin_ExtraReleaseIsIgnored_ReleasedBlobStaysFetchable()
	{
		// GUID bytes give unique content, so the hash is new and starts unreferenced, counted in
		// UnrefBytes.
		var hash = BlobStore.Put(Guid.NewGuid().ToByteArray());
		long unref = BlobStore.UnrefBytes;
		BlobStore.AddRef(hash);
		BlobStore.AddRef(hash);
		BlobStore.Release(hash);
		// One of the two references remains, so the blob's bytes are still not counted as
		// unreferenced.
		Assert.True(BlobStore.UnrefBytes < unref);
		BlobStore.Release(hash);
		Assert.Equal(unref, BlobStore.UnrefBytes);
		// A third release has no reference left to drop and must not change the count.
		BlobStore.Release(hash);
		Assert.Equal(unref, BlobStore.UnrefBytes);
		Assert.True(BlobStore.TryGet(hash, out _));
		BlobStore.Remove(hash);
		Assert.False(BlobStore.TryGet(hash, out _));
	}

	[Fact]
	public async Task TileRequest_ReachesLayerHookWithRequestingSession_UnknownLayerIgnored()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "tiles");
		var got = new List<(Terminal, string, (int, int, int)[])>();
		vp.AddProp(new PutTileLayer("L", 10) { OnRequest = (t, l, tiles) => { lock (got) got.Add((t, l, tiles)); } });
		await using var c = await Client.Connect();
		var session = c.Session;
		// The unknown layer is requested first, so if it wrongly reached the hook it would be
		// recorded before the real request.
		await c.Send("{\"t\":\"tiles\",\"scene\":\"tiles\",\"layer\":\"nope\",\"tiles\":[[0,0,0]]}");
		await c.Send("{\"t\":\"tiles\",\"scene\":\"tiles\",\"layer\":\"L\",\"tiles\":[[1,2,3]]}");
		await Hub.Until(() => { lock (got) return got.Count > 0; });
		// The extra delay gives a late or duplicate hook call time to appear before Assert.Single
		// checks.
		await Task.Delay(100);
		lock (got)
		{
			var (t, layer, tiles) = Assert.Single(got);
			Assert.Same(session, t);
			Assert.Equal((1, 2, 3), tiles.Single());
		}
	}

	[Fact]
	public async Task Operation_MigratesToPopoutThatTakesItsViewport_OldTargetIgnored_CancelTerminates()
	{
		var vp = new Viewport(ServerTerminal.Instance, name: "ops");
		await using var a = await Client.Connect();
		var root = a.Session;
		int terminated = 0;
		var op = new PickPoints { Terminated = () => terminated++ };
		vp.Start(op, root);
		Assert.Equal(op.OpID, a.Text("wsop").Value.GetProperty("op").GetInt32());
		await using var b = await Client.Connect();
		// Session B opens a popout under A's root session that takes viewport "ops", so the
		// running operation should move to B.
		await b.Send($"{{\"t\":\"popout\",\"parent\":{root.ID},\"pid\":0,\"viewport\":\"ops\"}}");
		Assert.Equal("end", a.Text("wsop").Value.GetProperty("kind").GetString());
		var start = b.Text("wsop").Value;
		Assert.Equal(("start", op.OpID), (start.GetProperty("kind").GetString(), start.GetProperty("op").GetInt32()));
		string cancel = $"{{\"t\":\"op\",\"op\":{op.OpID},\"kind\":\"cancel\"}}";
		// A cancel from the old target must be ignored: after 200 ms nothing has terminated.
		await a.Send(cancel);
		await Task.Delay(200);
		Assert.Equal(0, terminated);
		// The same cancel from the new target ends the operation exactly once.
		await b.Send(cancel);
		await Hub.Until(() => terminated > 0);
		Assert.Equal(1, terminated);
	}
}
