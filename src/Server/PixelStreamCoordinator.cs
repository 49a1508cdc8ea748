/*
 * Keeps which viewports stream pixels instead of scene data, and relays the encoded frames that a
 * renderer session sends for such a viewport to every viewer of it as PixelFrame (type 5) frames.
 * A viewer that is handed frames for a viewport lists it in its PixelViewports until the viewport
 * goes back to scene transport. A session that comes up later is told which viewports stream pixels.
 */
using System.Collections.Concurrent;
using System.Text;
using FairyView.Protocol;

namespace FairyView.Server;

internal static class PixelStreamCoordinator
{
    // viewport name → the options it streams with
    static readonly ConcurrentDictionary<string, PixelStreamOptions?> pixelViewports = new();

    internal static void OnTransportChanged(string viewport, Transport transport, PixelStreamOptions? options)
    {
        if (transport == Transport.Pixel) { pixelViewports[viewport] = options; return; }
        pixelViewports.TryRemove(viewport, out _);
        foreach (var s in ServerTerminal.Sessions.Values)
            lock (s.PixelViewports) s.PixelViewports.Remove(viewport);
    }

    /// <summary>Tells a session that has just come up which viewports stream pixels, with their options.</summary>
    internal static void ReplayTo(WebTerminal session)
    {
        foreach (var (viewport, options) in pixelViewports)
            session.PostText(Viewport.TransportMessage(viewport, Transport.Pixel, options));
    }

    /// <summary>The viewport streams pixels for every session.</summary>
    internal static bool IsGlobalPixel(string scene) => scene != null && pixelViewports.ContainsKey(scene);

    /// <summary>
    /// A binary message from a renderer: [0x05][u16 len + UTF-8 viewport][i32 len][encoded image],
    /// the PixelFrame layout. Frames for a viewport that does not stream pixels are dropped.
    /// </summary>
    internal static void OnRendererFrame(WebTerminal from, byte[] msg)
    {
        string viewport;
        byte[] image;
        try
        {
            using var br = new BinaryReader(new MemoryStream(msg));
            if (br.ReadByte() != BinFrame.PixelFrame) throw new InvalidDataException("not a pixel frame");
            viewport = Encoding.UTF8.GetString(br.ReadBytes(br.ReadUInt16()));
            int len = br.ReadInt32();
            image = br.ReadBytes(len);
            if (image.Length != len) throw new EndOfStreamException();
        }
        catch (Exception e) when (e is IOException or InvalidDataException)
        {
            FvDebug.Warn($"renderer {from.Description}: bad pixel frame ({e.Message})");
            return;
        }
        if (!IsGlobalPixel(viewport)) return;
        var frame = BinFrame.MakePixelFrame(viewport, image);
        foreach (var s in ServerTerminal.Sessions.Values)
        {
            if (s.IsRenderer || !s.WantsScene(viewport)) continue;
            lock (s.PixelViewports) s.PixelViewports.Add(viewport);
            s.PostBinary(frame, "pixel:" + viewport);
        }
    }
}
