using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FairyView.Server;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FairyView.Tests;

/// <summary>One server started by the library for the whole run, on a free port.</summary>
static class Hub
{
	static readonly Lazy<int> port = new(() =>
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int p = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		WebServer.Start(p, "Test hub", new byte[] { 1, 2, 3 });
		return p;
	});
	public static int Port => port.Value;
	public static Uri Http(string path) => new($"http://localhost:{Port}{path}");

	/// <summary>Waits until the condition holds, or the timeout passes.</summary>
	public static async Task Until(Func<bool> cond, int ms = 3000)
	{
		for (var end = DateTime.UtcNow.AddMilliseconds(ms); !cond() && DateTime.UtcNow < end;) await Task.Delay(10);
	}
}

/// <summary>A WebSocket client that acks every message, as the browser does.</summary>
sealed class Client : IAsyncDisposable
{
	readonly ClientWebSocket ws = new();
	readonly BlockingCollection<(bool text, byte[] data)> inbox = new();
	readonly SemaphoreSlim sendLock = new(1, 1);
	Task loop;

	/// <summary>The server's session for this client: the newest one once it is listed.</summary>
	public WebTerminal Session { get; private set; }

	public static async Task<Client> Connect()
	{
		var c = new Client();
		int last = ServerTerminal.Sessions.Keys.DefaultIfEmpty().Max();
		await c.ws.ConnectAsync(new Uri($"ws://localhost:{Hub.Port}/ws"), CancellationToken.None);
		c.loop = Task.Run(c.Receive);
		await Hub.Until(() => ServerTerminal.Sessions.Keys.Any(k => k > last));
		c.Session = ServerTerminal.Sessions.Values.MaxBy(s => s.ID);
		return c;
	}

	async Task Receive()
	{
		var buf = new byte[1 << 16];
		var msg = new MemoryStream();
		long n = 0;
		try
		{
			while (true)
			{
				var r = await ws.ReceiveAsync(buf, CancellationToken.None);
				if (r.MessageType == WebSocketMessageType.Close) break;
				msg.Write(buf, 0, r.Count);
				if (!r.EndOfMessage) continue;
				inbox.Add((r.MessageType == WebSocketMessageType.Text, msg.ToArray()));
				msg.SetLength(0);
				await Send($"{{\"t\":\"ack\",\"n\":{++n}}}");
			}
		}
		catch (WebSocketException) { }
		inbox.CompleteAdding();
	}

	public Task Send(string json) => Send(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text);

	public async Task Send(byte[] data, WebSocketMessageType type)
	{
		await sendLock.WaitAsync();
		try { await ws.SendAsync(data, type, true, CancellationToken.None); }
		finally { sendLock.Release(); }
	}

	/// <summary>The next text message that matches, or null after the timeout.</summary>
	public JsonElement? Text(Func<JsonElement, bool> match, int ms = 3000)
	{
		var end = DateTime.UtcNow.AddMilliseconds(ms);
		while (inbox.TryTake(out var m, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
			if (m.text && JsonDocument.Parse(m.data).RootElement is var e && match(e)) return e.Clone();
		return null;
	}

	public JsonElement? Text(string t, int ms = 3000) => Text(e => e.TryGetProperty("t", out var v) && v.GetString() == t, ms);

	/// <summary>The next binary frame of the given type, or null after the timeout.</summary>
	public byte[] Binary(byte type, int ms = 3000)
	{
		var end = DateTime.UtcNow.AddMilliseconds(ms);
		while (inbox.TryTake(out var m, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
			if (!m.text && m.data.Length > 0 && m.data[0] == type) return m.data;
		return null;
	}

	public async ValueTask DisposeAsync()
	{
		try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
		await loop;
		await Task.Delay(100);   // the server finishes its close clean-ups
	}
}
