/*
 * Three scene-state operations, each naming its wire op through OpName and storing values with
 * Set. The grid operation also keeps a Vector3 copy of each vector under a separate key so that
 * its getters can read the value back. Its ToOp removes those keys from the base dictionary.
 * Appearance and pointer tracking only write values, and appearance converts colours with
 * Wire.Rgba.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using System.Text.Json;
using FairyView.Protocol;

namespace FairyView;

public class SetOperatingGridAppearance : CommonSceneState
{
    private protected override string OpName => "grid";

    public System.Numerics.Vector3 Pivot
    {
        get => Get<System.Numerics.Vector3>("pivotV", System.Numerics.Vector3.Zero);
        // Each vector setter writes two keys: the Vector3 under the V-suffixed key, which the
        // getter reads, and the Wire.Vec form under the plain key, which is sent. Setting only one
        // would make the getter disagree with what goes out.
        set { Set("pivotV", value); Set("pivot", Wire.Vec(value)); }
    }
    public System.Numerics.Vector3 UnitX
    {
        // If the axis was never set, the getter falls back to Vector3.UnitX, just as Pivot falls
        // back to Vector3.Zero.
        get => Get<System.Numerics.Vector3>("unitXV", System.Numerics.Vector3.UnitX);
        set { Set("unitXV", value); Set("unitX", Wire.Vec(value)); }
    }
    public System.Numerics.Vector3 UnitY
    {
        get => Get<System.Numerics.Vector3>("unitYV", System.Numerics.Vector3.UnitY);
        set { Set("unitYV", value); Set("unitY", Wire.Vec(value)); }
    }
    public bool Show
    {
        get => Get("show", false);
        set => Set("show", value);
    }
    // Make the grid lie on the viewer's camera plane.
    public bool UseViewPlane
    {
        // Write-only, so callers cannot read back whether the view plane was requested.
        set => Set("useViewPlane", value);
    }

    internal override Dictionary<string, object> ToOp()
    {
        var d = base.ToOp();
        // the raw Vector3 values stay local; only their wire forms go out.
        d.Remove("pivotV"); d.Remove("unitXV"); d.Remove("unitYV");
        return d;
    }
}

public class SetObjectApperance : CommonSceneState
{
    private protected override string OpName => "objAppearance";

    /// <summary>
    /// Every member of this class is write-only; values go to the op dictionary and cannot be read
    /// back from here.
    /// </summary>
    public string NamePattern { set => Set("pattern", value); }
    public bool BringToFront { set => Set("bringToFront", value); }
    public System.Drawing.Color ShineColor { set => Set("shine", Wire.Rgba(value)); }
    public bool UseBorder { set => Set("useBorder", value); }
    /// <summary>
    /// The float is stored as given; no range is checked here.
    /// </summary>
    public float Transparency { set => Set("transparency", value); }
    public System.Drawing.Color SelectedColor { set => Set("selectedColor", Wire.Rgba(value)); }
    public System.Drawing.Color SelectedShineColor { set => Set("selectedShine", Wire.Rgba(value)); }
}

public class SetPointerTracking : CommonSceneState
{
    private protected override string OpName => "pointerTracking";

    // Stream the world position under the pointer.
    public bool Report { get => Get("report", false); set => Set("report", value); }
    // Show a crosshair that follows the pointer.
    public bool Crosshair { get => Get("crosshair", false); set => Set("crosshair", value); }
}
