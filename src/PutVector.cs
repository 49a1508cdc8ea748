/*
 * A straight-line prop sent as a vector op: the base line fields come from LineOp, plus a pixel
 * length that defaults to 10.
 */
using System.Collections.Generic;

namespace FairyView;

public class PutVector : PutStraightLine
{
    public PutVector(string name, System.Numerics.Vector3 start, System.Numerics.Vector3 end) : base(name, start, end) { }

    internal override Dictionary<string, object> ToOp()
    {
        var d = LineOp("vector");
        d["pixelLength"] = PixelLength;
        return d;
    }
    public int PixelLength = 10;
}
