/*
 * Carries a pick result parsed from client feedback; Inside starts true and Points starts as an
 * empty array.
 */
using System.Numerics;
using System.Text.Json;

namespace FairyView;

/// <summary>拾取操作的客户端反馈：鼠标起止坐标、是否点击、吸附对象及其位置、点集。</summary>
public class PickFeedback
{
   public Vector3 MouseStartXYZ;
   public Vector3 MouseEndXYZ;
   public bool Clicked;
   public string SnappingObject;
   public Vector3 ObjectPos;
   public bool Inside = true;
   public Vector3[] Points = Array.Empty<Vector3>();
}
