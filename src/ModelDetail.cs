/*
 * Holds a glTF model's bytes together with its centre, rotation, uniform scale and double-sided
 * flag. The constructor wraps the given bytes with an origin centre, identity rotation, scale 1
 * and single-sided rendering.
 */
using System.Numerics;

namespace FairyView;

/// <summary>
/// 模型 glTF 的视口变换（每资产一份）：
/// <list type="bullet">
///   <item><c>Center</c> —— 模型坐标系中的几何中心。</item>
///   <item><c>Rotate</c> —— 模型自带旋转。Identity 不改变模型方向。</item>
///   <item><c>Scale</c> —— 模型自带缩放。</item>
///   <item><c>GLTF</c> —— 模型数据。</item>
///   <item><c>ForceDblFace</c> —— 强制双面渲染。</item>
/// </list>
/// </summary>
public struct ModelDetail
{
    /// <summary> 围绕该点缩放/旋转（模型坐标系）。 </summary>
    public Vector3 Center;
    /// <summary> 初始方向四元数（xyzw）。 </summary>
    public Quaternion Rotate;
    /// <summary> 各向同性缩放。 </summary>
    public float Scale;
    public byte[] GLTF;
    public bool ForceDblFace;
    public ModelDetail(byte[] gltfBytes)
    {
        Center = default;
        Rotate = Quaternion.Identity;
        Scale = 1f;
        ForceDblFace = false;
        GLTF = gltfBytes;
    }
}
