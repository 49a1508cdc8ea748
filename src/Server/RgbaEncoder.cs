using System;
using Skia = SkiaSharp;
using System.Runtime.InteropServices;

namespace FairyView.Server;

/// <summary>Encodes a captured application image (raw RGBA + width/height) to a
/// transport frame per the requested codec. Raw and Deflate give bit-exact
/// reproduction client-side; Jpeg trades minor quality loss for much smaller
/// frames and is the default.</summary>
internal static class RgbaEncoder
{
    // 'jpeg' codec: 1, 'raw' 2, 'deflate' 0 — matches BinFrame.MakeRgbaFrame.
    public static byte[] Encode(string name, byte[] rgba, int width, int height,
        ImageStream.CodecType codec, int jpegQuality)
    {
        if (rgba == null || width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            return Protocol.BinFrame.MakeRgbaFrame(name, Array.Empty<byte>(),
                width, height, (byte)codec);

        switch (codec)
        {
            case ImageStream.CodecType.Raw:
                return Protocol.BinFrame.MakeRgbaFrame(name, rgba, width, height, (byte)ImageStream.CodecType.Raw);

            case ImageStream.CodecType.Deflate:
                return Protocol.BinFrame.MakeRgbaFrame(name, Protocol.BinFrame.Deflate(rgba),
                    width, height, (byte)ImageStream.CodecType.Deflate);

            default:
            {
                try
                {
                    var jpeg = EncodeJpeg(rgba, width, height, jpegQuality);
                    return Protocol.BinFrame.MakeRgbaFrame(name, jpeg, width, height, (byte)ImageStream.CodecType.Jpeg);
                }
                catch
                {
                    // If JPEG encoding fails, fall back to deflate so the
                    // client still receives the image.
                    return Protocol.BinFrame.MakeRgbaFrame(name,
                        Protocol.BinFrame.Deflate(rgba), width, height, (byte)ImageStream.CodecType.Deflate);
                }
            }
        }
    }

    private static byte[] EncodeJpeg(byte[] rgba, int width, int height, int quality)
    {
        var info = new Skia.SKImageInfo(width, height, Skia.SKColorType.Rgba8888, Skia.SKAlphaType.Unpremul);
        using var bitmap = new Skia.SKBitmap(info);
        var rowBytes = width * 4;
        var dst = bitmap.RowBytes;
        var ptr = bitmap.GetPixels();
        if (dst == rowBytes)
            Marshal.Copy(rgba, 0, ptr, rowBytes * height);
        else
            for (int y = 0; y < height; y++)
                Marshal.Copy(rgba, y * rowBytes, ptr + y * dst, rowBytes);
        using var image = Skia.SKImage.FromBitmap(bitmap);
        var q = quality < 1 ? 1 : quality > 100 ? 100 : quality;
        using var data = image.Encode(Skia.SKEncodedImageFormat.Jpeg, q);
        return data.ToArray();
    }
}
