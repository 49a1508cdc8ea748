/*
 * Encodes RGBA frames for named streams with the chosen codec and posts each one as a binary frame
 * under the key "rgba:" plus the name. Frames go to the owning terminal, or to the server terminal
 * when none is set. Update keeps the encoded frame and registers the stream by name in a static
 * table. ReplayTo resends each registered stream's last frame to a session, and Remove takes the
 * stream out of the table.
 */
using System.Collections.Concurrent;
using FairyView.Server;

namespace FairyView;

/// <summary>
/// RGBA 图像流：脚本把任意程序生成的图按具名流持续推给客户端。
/// <para>
/// 整帧覆盖，编码格式可选（<see cref="CodecType"/>）。数据走二进制帧车道（键 "rgba:" + 名），
/// 最近一帧在客户端重拉时补发。
/// </para>
/// </summary>
public class ImageStream
{
    /// <summary> 编码格式：<br/>
    /// - <see cref="Deflate"/> 无损压缩（适合文字/UI 截图）<br/>
    /// - <see cref="Jpeg"/> 有损压缩（适合画面/视频）<br/>
    /// - <see cref="Raw"/> 原始数据（带宽消耗大） </summary>
    public enum CodecType { Deflate = 0, Jpeg = 1, Raw = 2 }

    public string Name;
    public int Width;
    public int Height;
    public Terminal? Terminal = null;   // 归属终端；null = 服务器终端（全部客户端）
    public CodecType Codec = CodecType.Jpeg;
    public int JpegQuality = 80;
    byte[]? lastFrame;   // 最近一次已编码的帧：重拉时补发
    public ImageStream(string name, int width, int height)
    {
        this.Name = name; this.Width = width; this.Height = height;
    }
    /// <summary> 推一帧 RGBA 字节（width*height*4，行优先自上而下）。 </summary>
    public void Update(byte[] rgba)
    {
        // An empty name, null data or a size that is not positive drops the frame silently.
        if (string.IsNullOrEmpty(Name) || rgba is null || Width <= 0 || Height <= 0) return;
        byte[] f = RgbaEncoder.Encode(Name, rgba, Width, Height, Codec, JpegQuality);
        lastFrame = f;                          // 重连/重拉时补发的那一帧
        // A later stream with the same name replaces this one in the table.
        streams[Name] = this;                   // 登记为当前流：重拉时补发
        (Terminal ?? ServerTerminal.Instance).PostBinary(f, "rgba:" + Name);
    }
    public void Remove()
    {
        // Removes the entry only if it still refers to this instance.
        if (Name != null)
            streams.TryRemove(new KeyValuePair<string, ImageStream>(Name, this));     // 不在注册表的流重拉时不补发
        lastFrame = null;
    }
    /// <summary> 把仍存活的最近帧补发给重拉的客户端。 </summary>
    internal static void ReplayTo(Terminal session)
    {
        foreach (var s in streams.Values)
        {
            var f = s.lastFrame;
            if (f is null) continue;
            // Streams bound to another terminal are skipped; unbound streams replay to any
            // session.
            if (s.Terminal != null && !ReferenceEquals(s.Terminal, session)) continue;
            session.PostBinary(f, "rgba:" + s.Name);
        }
    }
    static readonly ConcurrentDictionary<string, ImageStream> streams = new();
}
