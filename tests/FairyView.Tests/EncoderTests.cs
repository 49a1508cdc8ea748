/*
 * Encodes a 16 by 16 RGBA buffer with each ImageStream codec and checks the codec byte at offset
 * 4, just after the one-letter name. It also checks that raw mode keeps the pixels unchanged at
 * the frame's end, that JPEG output starts with FF D8, and that a three-byte buffer gives an Int32
 * of 0 at offset 13.
 */
using FairyView.Server;
using Xunit;

namespace FairyView.Tests;

public class EncoderTests
{
	// [3][u16 1]["n"][codec] ...
	static byte Codec(byte[] frame) => frame[4];

	[Fact]
	public void Encode_PicksCodecByte_AndJpegIsReal()
	{
		var rgba = Enumerable.Range(0, 16 * 16 * 4).Select(i => (byte)i).ToArray();
		var raw = RgbaEncoder.Encode("n", rgba, 16, 16, ImageStream.CodecType.Raw, 80);
		Assert.Equal(2, Codec(raw));
		Assert.Equal(rgba, raw[^rgba.Length..]);
		Assert.Equal(0, Codec(RgbaEncoder.Encode("n", rgba, 16, 16, ImageStream.CodecType.Deflate, 80)));
		var jpeg = RgbaEncoder.Encode("n", rgba, 16, 16, ImageStream.CodecType.Jpeg, 80);
		Assert.Equal(1, Codec(jpeg));
		Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[17..19]);
		var tooShort = RgbaEncoder.Encode("n", new byte[3], 16, 16, ImageStream.CodecType.Raw, 80);
		Assert.Equal(0, BitConverter.ToInt32(tooShort, 13));
	}
}
