/*
 * Stand-in for the browser client, which is a renderer and not part of this repository. It connects
 * to the hub's WebSocket, prints each text message as one line and a one-line summary of each binary
 * frame, acknowledges every message with the cumulative count that WebTerminal.OnAck expects, and
 * sends each stdin line unchanged as a client message. "/render <viewport> <file>" declares the
 * renderer role and sends the file as an encoded frame for that viewport. End of input closes.
 */
using System.Net.WebSockets;
using System.Text;
using FairyView.Protocol;

var uri = new Uri(args.Length > 0 ? args[0] : "ws://localhost:8081/ws");
using var socket = new ClientWebSocket();
await socket.ConnectAsync(uri, CancellationToken.None);
Console.WriteLine($"connected to {uri}");
var sendLock = new SemaphoreSlim(1, 1);

async Task Send(byte[] data, WebSocketMessageType type)
{
    await sendLock.WaitAsync();
    try { await socket.SendAsync(data, type, true, CancellationToken.None); }
    finally { sendLock.Release(); }
}

var receiving = Task.Run(async () =>
{
    var buf = new byte[64 * 1024];
    var msg = new MemoryStream();
    long count = 0;
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var r = await socket.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            msg.Write(buf, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var data = msg.ToArray();
            msg.SetLength(0);
            Console.WriteLine(r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(data) : Summary(data));
            await Send(Encoding.UTF8.GetBytes($"{{\"t\":\"ack\",\"n\":{++count}}}"), WebSocketMessageType.Text);
        }
    }
    catch (WebSocketException) { }
    Console.WriteLine("disconnected");
});

string line;
while ((line = Console.ReadLine()) != null && socket.State == WebSocketState.Open)
{
    if (line.Trim().Length == 0) continue;
    if (line.StartsWith("/render "))
    {
        var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3 || !File.Exists(parts[2])) { Console.WriteLine("usage: /render <viewport> <image file>"); continue; }
        await Send(Encoding.UTF8.GetBytes("{\"t\":\"renderer\"}"), WebSocketMessageType.Text);
        await Send(BinFrame.MakePixelFrame(parts[1], File.ReadAllBytes(parts[2])), WebSocketMessageType.Binary);
        continue;
    }
    await Send(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text);
}
if (socket.State == WebSocketState.Open)
{
    await sendLock.WaitAsync();
    try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "end of input", CancellationToken.None); }
    finally { sendLock.Release(); }
}
await receiving;

// Type byte, then the chunk header for type 6 or the leading name string for the others.
static string Summary(byte[] d)
{
    if (d.Length == 0) return "binary: empty";
    if (d[0] == 6 && d.Length >= 9)
        return $"binary type 6 chunk {BitConverter.ToUInt32(d, 1)} {BitConverter.ToUInt16(d, 5) + 1}/{BitConverter.ToUInt16(d, 7)} length {d.Length}";
    var name = d.Length >= 3 && 3 + BitConverter.ToUInt16(d, 1) <= d.Length ? Encoding.UTF8.GetString(d, 3, BitConverter.ToUInt16(d, 1)) : "?";
    return $"binary type {d[0]} {name} length {d.Length}";
}
