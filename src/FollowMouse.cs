/*
 * Tracks a mouse-drawn vertex path. ToOp sends the realtime, throttle and drag-commit settings.
 * Each reply goes through ParseFeedback, which replaces the shared committed list with the reply's
 * points when it has any and works out where the current segment starts. CommittedPoints returns a
 * copy taken under the same lock, so readers on other threads see a whole set.
 */
using System;
using System.Numerics;
using System.Text.Json;
using FairyView.Protocol;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace FairyView;

public class FollowFeedback
{
    public Vector3 MouseStartXYZ;
    public Vector3 MouseEndXYZ;
    public bool Clicked;
    // every committed vertex since the op began
    public Vector3[] Points = Array.Empty<Vector3>();
}

public class FollowMouse : SceneUIOperation<FollowFeedback>
{
    public override string Name { get; set; } = "Follow Mouse";

    // Committed vertices since the op began.
    public IReadOnlyList<Vector3> CommittedPoints
    {
        // Copying inside the lock keeps a reader from seeing the list halfway through the Clear
        // and AddRange in ParseFeedback.
        get { lock (committed) return committed.ToArray(); }
    }
    private readonly List<Vector3> committed = new();

    internal override Dictionary<string, object> ToOp() =>
        new() { ["op"] = "followmouse", ["realtime"] = Realtime, ["throttleMs"] = ThrottleMs, ["dragCommit"] = DragCommit };

    internal override FollowFeedback ParseFeedback(JsonElement data)
    {
        var f = new FollowFeedback();
        if (data.ValueKind == JsonValueKind.Object)
        {
            if (data.TryGetProperty("mouse", out var m)
                && m.ValueKind == JsonValueKind.Array && m.GetArrayLength() >= 3)
                f.MouseEndXYZ = new Vector3((float)m[0].GetDouble(), (float)m[1].GetDouble(), (float)m[2].GetDouble());
            // Only a JSON true counts; a string "true" or the number 1 leaves Clicked false.
            if (data.TryGetProperty("clicked", out var c)) f.Clicked = c.ValueKind == JsonValueKind.True;
            if (data.TryGetProperty("points", out var p) && p.ValueKind == JsonValueKind.Array)
                f.Points = p.EnumerateArray()
                    .Where(q => q.ValueKind == JsonValueKind.Array && q.GetArrayLength() >= 3)
                    .Select(q => new Vector3((float)q[0].GetDouble(), (float)q[1].GetDouble(), (float)q[2].GetDouble()))
                    .ToArray();
        }
        lock (committed)
        {
            // the wire carries the server's whole committed set; a reply that
            // carries none leaves the accumulation untouched.
            if (f.Points.Length > 0) { committed.Clear(); committed.AddRange(f.Points); }
            // When clicked, the start is the second-to-last point: for points [A,B,C] it is B, and
            // with only [A] it equals the mouse position. When not clicked, the start is the last
            // committed vertex, so with committed [A,B] the live segment runs from B to the
            // pointer.
            f.MouseStartXYZ = f.Clicked
                ? (f.Points.Length > 1 ? f.Points[^2] : f.MouseEndXYZ)
                : (committed.Count > 0 ? committed[^1] : f.MouseEndXYZ);
        }
        return f;
    }

    public bool Realtime = false;
    /// <summary>
    /// Sent as given; zero or negative values are not checked here.
    /// </summary>
    public int ThrottleMs = 30;
    public bool DragCommit = false;
}
