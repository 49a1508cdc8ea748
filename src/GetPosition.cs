/*
 * Asks the viewer for a picked world position and turns the JSON reply into a WorldPosition. ToOp
 * sends the snap list, the pick method as its integer value and the realtime flag. ParseFeedback
 * sets each field only when its property is present, so missing parts keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using FairyView.Protocol;

namespace FairyView;

public class WorldPosition
{
    public Vector3 MousePos;
    public string? SnappingObject;
    public Vector3 ObjectPos;
    public int SubId;
}

public class GetPosition : SceneUIOperation<WorldPosition>
{
    public override string Name { get; set; } = "Get Position";

    internal override Dictionary<string, object> ToOp() =>
        new() { ["op"] = "getpos", ["snaps"] = Snaps, ["method"] = (int)Method, ["realtime"] = Realtime };

    internal override WorldPosition? ParseFeedback(JsonElement data)
    {
        var pos = new WorldPosition();
        // If mouse is missing, is not an array or has fewer than three entries, MousePos stays
        // Vector3.Zero. Extra entries are ignored, and doubles are narrowed to float.
        if (data.TryGetProperty("mouse", out var m) && m.ValueKind == JsonValueKind.Array && m.GetArrayLength() >= 3)
            pos.MousePos = new Vector3((float)m[0].GetDouble(), (float)m[1].GetDouble(), (float)m[2].GetDouble());
        // GetString returns null for a JSON null and throws for a number or any other non-string
        // value.
        if (data.TryGetProperty("snap", out var s))
            pos.SnappingObject = s.GetString();
        if (data.TryGetProperty("objPos", out var o) && o.ValueKind == JsonValueKind.Array && o.GetArrayLength() >= 3)
            pos.ObjectPos = new Vector3((float)o[0].GetDouble(), (float)o[1].GetDouble(), (float)o[2].GetDouble());
        // GetInt32 throws if subId is not an integer that fits in an int.
        if (data.TryGetProperty("subId", out var sd)) pos.SubId = sd.GetInt32();
        return pos;
    }

    public string[] Snaps = Array.Empty<string>();
    public PickMode Method = PickMode.GridPlane;
    public bool Realtime = false;
    /// <summary>
    /// GridPlane is the only member, so the method field always goes out as 0.
    /// </summary>
    public enum PickMode { GridPlane }
}
