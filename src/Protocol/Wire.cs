using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace FairyView.Protocol;

/// <summary>JSON of dynamically shaped messages (dictionaries, lists, numbers).
/// Each message carries its type under the key 't'.</summary>
public static class Wire
{
    // Relaxed escaping (no \uXXXX escapes for non-ASCII).
    static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Ser(object o) => JsonSerializer.Serialize(o, Opts);

    public static Dictionary<string, object> Msg(string type) =>
        new Dictionary<string, object> { ["t"] = type };

    public static object Vec(Vector3 v) => new float[] { v.X, v.Y, v.Z };
    public static object Vec(Vector2 v) => new float[] { v.X, v.Y };
    public static object Quat(Quaternion q) => new float[] { q.X, q.Y, q.Z, q.W };
    public static uint Rgba(Color c) => (uint)(c.R | (c.G << 8) | (c.B << 16) | (c.A << 24));
}
