/*
 * Builds unindexed triangle lists as flat float arrays: three floats per vertex and nine per
 * triangle, centred on the origin. Box expands 8 corners through a per-face index table. Cylinder
 * and Sphere sample points on circles from angles and emit two triangles for each quad. Invalid
 * sizes or segment counts throw ArgumentOutOfRangeException.
 */
using System.Numerics;

namespace FairyView;

/// <summary>
/// 几何体原语：返回三角形列表的顶点流（每顶点 xyz 三个 float），<b>中心在原点</b>。
/// </summary>
public static class MeshPrimitives
{
    /// <summary> 长方体，各边长 sx/sy/sz，中心在原点。
    /// 8 角 × 12 三角（按索引展开）。 </summary>
    public static float[] Box(float sx, float sy, float sz)
    {
        // Any edge length that is not positive throws, reported under the name sx.
        if (sx <= 0 || sy <= 0 || sz <= 0) throw new ArgumentOutOfRangeException(nameof(sx), "Box 边长必须为正。");
        float hx = sx / 2, hy = sy / 2, hz = sz / 2;
        var c = new[]
        {
            new Vector3(-hx,-hy,-hz), new Vector3(+hx,-hy,-hz), new Vector3(+hx,+hy,-hz), new Vector3(-hx,+hy,-hz),
            new Vector3(-hx,-hy,+hz), new Vector3(+hx,-hy,+hz), new Vector3(+hx,+hy,+hz), new Vector3(-hx,+hy,+hz),
        };
        int[][] tris =
        {
            new[] { 0,2,1, 0,3,2 }, // back  (z-)
            new[] { 4,5,6, 4,6,7 }, // front (z+)
            new[] { 0,1,5, 0,5,4 }, // bottom(y-)
            new[] { 2,3,7, 2,7,6 }, // top   (y+)
            new[] { 1,2,6, 1,6,5 }, // right (x+)
            new[] { 3,0,4, 3,4,7 }, // left  (x-)
        };
        // 6 faces × 6 indices × 3 floats gives 108 floats; Box(2,2,2) puts every corner at ±1 on
        // each axis.
        var f = new List<float>(tris.Length * 6 * 3);
        foreach (var t in tris)
            foreach (int i in t) { f.Add(c[i].X); f.Add(c[i].Y); f.Add(c[i].Z); }
        return f.ToArray();
    }

    /// <summary>
    /// 圆柱，沿 z 轴，半径 radius，高度 height（z ∈ [-h/2, +h/2]），中心在原点。
    /// <c>segments</c> = 周向分段（至少 3）。
    /// <c>caps</c> = 是否封闭上下底面。
    /// </summary>
    public static float[] Cylinder(float radius, float height, int segments = 24, bool caps = true)
    {
        if (radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));

        // A height of 2 gives a bottom z of -1 and a top z of 1.
        float bottomZ = -height / 2;
        float topZ = height / 2;
        // Each segment emits 6 side vertices and, with caps, 6 cap vertices, 3 floats each; 24
        // segments with caps give 864 floats.
        var list = new List<float>(segments * (caps ? 12 : 6) * 3);
        // 侧面
        for (int i = 0; i < segments; i++)
            {
                (float x0, float y0) = SegPoint(i);
                (float x1, float y1) = SegPoint(i + 1);
                // The side quad between angles i and i+1 becomes two triangles spanning bottom to
                // top.
                Add(x0, y0, bottomZ); Add(x1, y1, bottomZ); Add(x1, y1, topZ);
                Add(x0, y0, bottomZ); Add(x1, y1, topZ); Add(x0, y0, topZ);
            }
        if (!caps) return list.ToArray();

        // 上下两个底面
        for (int i = 0; i < segments; i++)
            {
                (float x0, float y0) = SegPoint(i);
                (float x1, float y1) = SegPoint(i + 1);
                // The top cap fans from (0,0,topZ) in x0-then-x1 order, and the bottom cap uses
                // the reverse order, so the two caps wind opposite ways.
                Add(0, 0, topZ); Add(x0, y0, topZ); Add(x1, y1, topZ);
                Add(0, 0, bottomZ); Add(x1, y1, bottomZ); Add(x0, y0, bottomZ);
            }
        return list.ToArray();
        void Add(float x, float y, float z) { list.Add(x); list.Add(y); list.Add(z); }
        (float x, float y) SegPoint(int i)
        {
            // With segments 4 the angles are 0, π/2, π and 3π/2; SegPoint(segments) lands at 2π,
            // the same point as index 0 up to rounding, which closes the ring.
            float angle = i * (MathF.PI * 2 / segments);
            return (radius * MathF.Cos(angle), radius * MathF.Sin(angle));
        }
    }

    /// <summary>
    /// 球体半径 radius，中心在原点。
    /// <c>segments</c> = 水平分段（至少 3）。
    /// <c>rings</c> = 垂直分段（至少 2）。
    /// </summary>
    public static float[] Sphere(float radius, int segments = 16, int rings = 12)
    {
        if (radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));
        if (segments < 3) throw new ArgumentOutOfRangeException(nameof(segments));
        if (rings < 2) throw new ArgumentOutOfRangeException(nameof(rings));
        // Each of the rings × segments quads yields 6 vertices; the defaults 16 × 12 give 192
        // quads and 3456 floats.
        var list = new List<float>(rings * segments * 6 * 3);
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < segments; s++)
            {
                // At r = 0 and r + 1 = rings, phi is 0 or π, so the two points on that ring
                // coincide at a pole.
                Vector3 p0 = Pos(s, r), p1 = Pos(s + 1, r), p2 = Pos(s + 1, r + 1), p3 = Pos(s, r + 1);
                Add(p0); Add(p2); Add(p1);
                Add(p0); Add(p3); Add(p2);
            }
        return list.ToArray();
        void Add(Vector3 p)
        {
            list.Add(p.X);
            list.Add(p.Y);
            list.Add(p.Z);
        }
        Vector3 Pos(int s, int r)
        {
            double theta = ((double)s) * 2 * Math.PI / segments;   // 水平角度：经度
            // phi runs from 0 to π, so z goes from +radius at r = 0 to -radius at r = rings.
            double phi = r * Math.PI / rings;                      // 垂直角度：纬度
            return new Vector3(
                (float)(Math.Sin(phi) * Math.Cos(theta) * radius),
                (float)(Math.Sin(phi) * Math.Sin(theta) * radius),
                (float)(Math.Cos(phi) * radius));
        }
    }
}
