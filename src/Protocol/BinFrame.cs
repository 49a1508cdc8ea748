using System.IO;
using System.Text;

namespace FairyView.Protocol;

/// <summary>
/// Binary frames for bulk data over the WebSocket. The receiver learns how to
/// dispatch from the first byte of each binary message.
///
/// Wire format per type (all integers little-endian, strings are a u16 byte
/// length followed by UTF-8 bytes):
///   0x02 Blob:         str hash, i32 deflatedLen, byte[] deflated
///   0x03 RgbaStream:   str name, u8 codec, i32 width, i32 height, i32 len, byte[] encoded
///   0x05 PixelFrame:   str viewport, i32 jpegLen, byte[] jpeg
/// Tags 0x01 (PainterBatch), 0x04 (PlotSamples) and 0x06 (ChunkEnvelope) are
/// reserved dispatch values for the other bulk payloads.
/// </summary>
public static class BinFrame
{
    // ---- Dispatch tags ----
    public const byte PainterBatch   = 1;
    public const byte Blob           = 2;
    public const byte RgbaStream     = 3;
    public const byte PlotSamples    = 4;
    public const byte PixelFrame     = 5;
    public const byte ChunkEnvelope  = 6;

    /// <summary>Make a Blob (type 2) payload carrying the deflated bytes of a
    /// content-addressed blob together with its hash.</summary>
    public static byte[] MakeBlobFrame(string hash, byte[] deflated)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(Blob);
        WriteStr(bw, hash);
        bw.Write(deflated.Length);
        bw.Write(deflated);
        return ms.ToArray();
    }

    /// <summary>Make an RGBA frame (type 3). The codec byte tells the receiver
    /// how to decode the payload: 2 = raw RGBA, 0 = deflated RGBA, 1 = JPEG.</summary>
    public static byte[] MakeRgbaFrame(string name, byte[] encoded, int width, int height,
        byte codec)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(RgbaStream);
        WriteStr(bw, name);
        bw.Write(codec);
        bw.Write(width);
        bw.Write(height);
        bw.Write(encoded.Length);
        bw.Write(encoded);
        return ms.ToArray();
    }

    /// <summary>Make a PixelFrame (type 5) — an encoded image for the viewport
    /// named by <paramref name="viewport"/>, so the client can look it up.</summary>
    public static byte[] MakePixelFrame(string viewport, byte[] jpeg)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(PixelFrame);
        WriteStr(bw, viewport);
        bw.Write(jpeg.Length);
        bw.Write(jpeg);
        return ms.ToArray();
    }

    /// <summary>Write a length-prefixed UTF-8 string (max 65535 bytes — the
    /// callers keep this in check). A null string is written as empty.</summary>
    public static void WriteStr(BinaryWriter bw, string s)
    {
        var b = Encoding.UTF8.GetBytes(s ?? "");
        bw.Write((ushort)b.Length);
        bw.Write(b);
    }

    /// <summary>Deflate the given raw bytes with the fastest compression level.</summary>
    public static byte[] Deflate(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var zs = new System.IO.Compression.DeflateStream(ms,
            System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
            zs.Write(raw, 0, raw.Length);
        return ms.ToArray();
    }
}
