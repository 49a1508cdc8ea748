/*
 * Starts an object selection in the viewer and decodes what was picked. ToOp sends the current
 * mode, paint radius and fine-select flags when the operation starts. The other public methods
 * push state changes through SendOpState while it runs. ParseFeedback turns the reply array into
 * tuples of name, optional point bitmask and first sub-object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;

namespace FairyView;

public class SelectObject : SceneUIOperation<(string Name, BitArray? PointsSelected, string? FirstSubObject)[]>
{
    public override string Name { get; set; } = "Select Object";

    public SelectionMode Mode = SelectionMode.Click;
    public float PaintRadius = 10f;
    public bool FineSelectOnPointClouds { get; set; } = false;
    public bool FineSelectOnHandle { get; set; } = false;
    public bool ShowHint { get; set; } = true;

    internal override Dictionary<string, object> ToOp() =>
        new()
        {
            ["op"] = "select",
            ["mode"] = (int)Mode,
            ["paintRadius"] = PaintRadius,
            ["finePC"] = FineSelectOnPointClouds,
            ["fineHandle"] = FineSelectOnHandle,
            ["showHint"] = ShowHint
        };

    /// <summary>
    /// The local fields change as well as the sent state, so a later ToOp carries the new mode. The
    /// radius is reset to 10 unless given, even for Click or Rectangle.
    /// </summary>
    public void SetSelectionMode(SelectionMode m, float radius = 10f)
    {
        Mode = m;
        PaintRadius = radius;
        // The mode goes out as its integer: Click 0, Rectangle 1, Paint 2.
        SendOpState(new() { ["op"] = "selmode", ["mode"] = (int)m, ["paintRadius"] = radius });
    }

    public void SetSelection(string[] selection) =>
        SendOpState(new() { ["op"] = "setsel", ["names"] = selection });

    /// <summary>
    /// The selectable and subselectable calls share one shape and differ only in the op name and
    /// the on flag.
    /// </summary>
    public void SetObjectSelectable(string name) =>
        SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = true });

    public void SetObjectUnselectable(string name) =>
        SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = false });

    public void SetObjectSubSelectable(string name) =>
        SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = true });

    public void SetObjectSubUnselectable(string name) =>
        SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = false });

    internal override (string Name, BitArray? PointsSelected, string? FirstSubObject)[] ParseFeedback(JsonElement data)
    {
        var list = new List<(string, BitArray?, string?)>();
        // A reply that is not an array yields an empty array, not null.
        if (data.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in data.EnumerateArray())
            {
                string? name = item.TryGetProperty("name", out var n) ? n.GetString() : null;
                string? firstSub = item.TryGetProperty("firstSub", out var f) ? f.GetString() : null;
                BitArray? points = null;
                // BitArray takes bits least significant first within each byte. For example, the
                // single byte 0x01 gives 8 bits with only bit 0 set. Count is therefore always a
                // multiple of 8 and can exceed the object's point count. Invalid base64 throws
                // FormatException, and a non-string selector leaves the mask null.
                if (item.TryGetProperty("selector", out var b) && b.ValueKind == JsonValueKind.String)
                    points = new BitArray(Convert.FromBase64String(b.GetString()!));
                // An item without a name yields a null Name; the ! only silences the nullable
                // check.
                list.Add((name!, points, firstSub));
            }
        }
        return list.ToArray();
    }

    public enum SelectionMode { Click = 0, Rectangle = 1, Paint = 2 }
}
