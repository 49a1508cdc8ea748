/*
 * Defines interactive scene operations and scene props for the browser viewer. Each one builds a
 * message dictionary in ToOp. Operations also turn the browser's JSON feedback into typed results
 * in ParseFeedback, and some override AugmentMigration to write what that feedback taught them
 * into the spec and state list used on replay. PickPoints shares its committed-point list, under a
 * lock, between feedback parsing, CommittedPoints and migration. The props shown register under
 * Identity in an owning SceneStore, and those with binary payloads store the bytes through
 * BlobStore.Put and send the returned hash instead of the data.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// Point picking on a plane given by PlanePivot, PlaneUnitX and PlaneUnitY, with optional snapping;
/// the feedback carries the pointer position and the browser's list of committed points.
/// </summary>
public class PickPoints : SceneUIOperation<PickFeedback> {
  public override string Name { get; set; } = "Pick Points";
  public bool Realtime = false;
  public int ThrottleMs = 30;
  public bool DragCommit = false;
  public int AutoFinishCount { get; set; } = 0;
  public bool Sticky { get; set; } = false;
  public bool Crosshair { get; set; } = true;
  public bool ShowHint { get; set; } = true;
  public string[] Snaps = [];
  public float SnapScreenPx = 15f;
  public Vector3 PlanePivot = Vector3.Zero;
  public Vector3 PlaneUnitX = Vector3.UnitX;
  public Vector3 PlaneUnitY = Vector3.UnitY;
  public bool ShowPlane = true;
  /// <summary>
  /// Every access to this list, in CommittedPoints, ParseFeedback and AugmentMigration, takes a
  /// lock on the list itself.
  /// </summary>
  private readonly List<Vector3> committed = new();

  /// <summary>
  /// Returns a copy made under the lock, so a caller never sees the list change while it reads.
  /// </summary>
  public IReadOnlyList<Vector3> CommittedPoints { get { lock (committed) return committed.ToArray(); } }

  internal override Dictionary<string, object> ToOp() {
    // These checks run when the message is built, so an invalid combination fails when the
    // operation is sent, not when it is configured.
    if (Sticky && AutoFinishCount != 0) throw new InvalidOperationException("PickPoints.Sticky 要求 AutoFinishCount=0");
    if (Sticky && DragCommit) throw new InvalidOperationException("PickPoints.Sticky 要求 DragCommit=false");
    return new() {
      ["op"] = "pickpoints", ["realtime"] = Realtime, ["throttleMs"] = ThrottleMs,
      ["dragCommit"] = DragCommit, ["autoFinish"] = AutoFinishCount,
      ["sticky"] = Sticky, ["crosshair"] = Crosshair, ["showHint"] = ShowHint,
      ["snaps"] = Snaps, ["snapPx"] = SnapScreenPx,
      ["plane"] = new Dictionary<string, object> { ["pivot"] = Wire.Vec(PlanePivot), ["unitX"] = Wire.Vec(PlaneUnitX), ["unitY"] = Wire.Vec(PlaneUnitY) }, ["showPlane"] = ShowPlane };
  }

  /// <summary>
  /// Fields that are missing or have the wrong JSON kind keep the PickFeedback defaults; Inside is
  /// only changed when the feedback holds a literal false.
  /// </summary>
  internal override PickFeedback ParseFeedback(System.Text.Json.JsonElement data) {
    var fb = new PickFeedback();
    if (data.ValueKind == System.Text.Json.JsonValueKind.Object) {
      // A vector needs an array of at least three entries; entries past the third are ignored.
      if (data.TryGetProperty("mouse", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Array && m.GetArrayLength() >= 3)
        fb.MouseEndXYZ = new Vector3((float)m[0].GetDouble(), (float)m[1].GetDouble(), (float)m[2].GetDouble());
      if (data.TryGetProperty("clicked", out var c)) fb.Clicked = c.ValueKind == System.Text.Json.JsonValueKind.True;
      if (data.TryGetProperty("inside", out var isd) && isd.ValueKind == System.Text.Json.JsonValueKind.False) fb.Inside = false;
      // Entries that are not arrays of at least three numbers are dropped without error.
      if (data.TryGetProperty("points", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Array)
        fb.Points = p.EnumerateArray().Where(pt => pt.ValueKind == System.Text.Json.JsonValueKind.Array && pt.GetArrayLength() >= 3)
          .Select(pt => new Vector3((float)pt[0].GetDouble(), (float)pt[1].GetDouble(), (float)pt[2].GetDouble())).ToArray();
      if (data.TryGetProperty("snap", out var sn) && sn.ValueKind == System.Text.Json.JsonValueKind.String) fb.SnappingObject = sn.GetString();
      if (data.TryGetProperty("objPos", out var op) && op.ValueKind == System.Text.Json.JsonValueKind.Array && op.GetArrayLength() >= 3)
        fb.ObjectPos = new Vector3((float)op[0].GetDouble(), (float)op[1].GetDouble(), (float)op[2].GetDouble());
    }
    // Start point trace: Sticky gives start equal to end. A click with points [A,B,C] gives start
    // B, the point before the new one. A move with no points, after an earlier feedback committed
    // [A,B], gives start B. With nothing committed, start falls back to the end position.
    lock (committed) {
      // 提交集：反馈带有 points 时整体替换，否则沿用本地提交集
      if (fb.Points.Length > 0) { committed.Clear(); committed.AddRange(fb.Points); }
      // 起点锚定到上一个提交点
      fb.MouseStartXYZ = Sticky ? fb.MouseEndXYZ
        : fb.Clicked ? (fb.Points.Length > 1 ? fb.Points[^2] : fb.MouseEndXYZ)
        : committed.Count > 0 ? committed[^1] : fb.MouseEndXYZ;
    }
    // 记录对应视口的指针位置
    var t = Target ?? Session;
    if (t != null && !string.IsNullOrEmpty(ViewportName))
      t.StorePointerReport(ViewportName, new PointerPose { WorldPos = fb.MouseEndXYZ, Inside = fb.Inside });
    return fb;
  }

  // 已提交的点写入规范，重开会话后才会被回放
  private protected override void AugmentMigration(Dictionary<string, object> spec, List<Dictionary<string, object>> states) {
    // Copies under the lock and builds the wire list outside it; an empty set leaves the spec
    // without a points key.
    Vector3[] pts;
    lock (committed) pts = committed.ToArray();
    if (pts.Length > 0) spec["points"] = pts.Select(p => Wire.Vec(p)).ToList();
  }
}

/// <summary>
/// Each result record is (name, selector bits, first sub-item name), parsed by ParseSelRecord.
/// </summary>
public class SelectObjects : SceneUIOperation<(string, System.Collections.BitArray, string)[]> {
  public SelectObject.SelectionMode Mode;
  private string[] lastFeedbackNames;
  public override string Name { get; set; } = "Select Objects";
  public float PaintRadius = 10f;
  public bool FineSelectOnPointClouds { get; set; } = false;
  public bool FineSelectOnHandle { get; set; } = false;
  public bool ShowHint { get; set; } = true;
  public bool Adjustable { get; set; } = true;
  public bool Sticky { get; set; } = false;
  /// <summary>
  /// StateCount at the moment of the latest feedback; -1 until any feedback arrives.
  /// </summary>
  private int lastFeedbackAfterState = -1;

  public SelectObjects(SelectObject.SelectionMode mode) { Mode = mode; }

  internal override Dictionary<string, object> ToOp() {
    // Sticky mode requires Adjustable, and this is checked when the message is built.
    if (Sticky && !Adjustable) throw new InvalidOperationException("SelectObjects.Sticky 要求 Adjustable=true（常驻必须允许调节选择）");
    return new() {
      ["op"] = "select", ["mode"] = (int)Mode, ["paintRadius"] = PaintRadius,
      ["finePC"] = FineSelectOnPointClouds, ["fineHandle"] = FineSelectOnHandle,
      ["showHint"] = ShowHint, ["sticky"] = Sticky, ["adjustable"] = Adjustable, ["orderedPick"] = false
    };
  }

  // 选择模式会话内变更，仅广播 op 状态
  public void SetSelectionMode(SelectObject.SelectionMode m, float radius = 10f) {
    // Fields are updated as well, so a later ToOp or a replay sends the new mode rather than the
    // mode used at construction.
    Mode = m; PaintRadius = radius;
    SendOpState(new() { ["op"] = "selmode", ["mode"] = (int)m, ["paintRadius"] = radius });
  }

  public void SetSelection(string[] selection) => SendOpState(new() { ["op"] = "setsel", ["names"] = selection });
  public void SetObjectSelectable(string name) => SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = true });
  public void SetObjectUnselectable(string name) => SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = false });
  public void SetObjectSubSelectable(string name) => SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = true });
  public void SetObjectSubUnselectable(string name) => SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = false });

  // 反馈为记录数组，每条 {name, firstSub, selector}
  internal override (string, System.Collections.BitArray, string)[] ParseFeedback(System.Text.Json.JsonElement data) {
    // Data that is not an array gives an empty result, and lastFeedbackNames then becomes an empty
    // array rather than staying unchanged.
    var result = new List<(string, System.Collections.BitArray, string)>();
    if (data.ValueKind == System.Text.Json.JsonValueKind.Array)
      foreach (var e in data.EnumerateArray()) result.Add(ParseSelRecord(e));
    // Records without a name are left out of the remembered names but are kept in the returned
    // result.
    lastFeedbackNames = [.. result.Select(r => r.Item1).Where(n => !string.IsNullOrEmpty(n))];
    lastFeedbackAfterState = StateCount;
    return result.ToArray();
  }
  private protected override void AugmentMigration(Dictionary<string, object> spec, List<Dictionary<string, object>> states) {
    if (lastFeedbackNames == null) return;
    // 若之后新发出的 setsel（SetSelection）状态已晚于该反馈记录，跳过
    if (LastStateIndex("setsel") >= lastFeedbackAfterState) return;
    // Earlier setsel states are removed and a single one built from the feedback names is
    // appended, so a replay ends on the selection the user last made.
    states.RemoveAll(s => s.TryGetValue("op", out var o) && o is string so && so == "setsel");
    states.Add(new() { ["op"] = "setsel", ["names"] = lastFeedbackNames });
  }

  /// <summary>
  /// Shared with PickObjects. A missing name or firstSub gives null, and a missing or non-string
  /// selector gives a null BitArray.
  /// </summary>
  internal static (string, System.Collections.BitArray, string) ParseSelRecord(System.Text.Json.JsonElement e) {
    string name = e.TryGetProperty("name", out var n) ? n.GetString() : null;
    string firstSub = e.TryGetProperty("firstSub", out var fs) ? fs.GetString() : null;
    System.Collections.BitArray sel = null;
    if (e.TryGetProperty("selector", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.String)
      sel = new System.Collections.BitArray(Convert.FromBase64String(s.GetString()));
    return (name, sel, firstSub);
  }
}

/// <summary>
/// Reuses the browser's select operation with orderedPick set, and returns a single record.
/// </summary>
public class PickObjects : SceneUIOperation<(string, System.Collections.BitArray, string)> {
  public override string Name { get; set; } = "Pick Objects";
  public int Count { get; set; } = 1;
  public bool AllowRepeatedPick { get; set; } = false;
  public bool ShowHint { get; set; } = true;

  /// <summary>
  /// A negative Count is clamped to 0 before it is sent as autoFinish.
  /// </summary>
  internal override Dictionary<string, object> ToOp() => new() {
    ["op"] = "select", ["mode"] = 0, ["orderedPick"] = true, ["autoFinish"] = Math.Max(0, Count),
    ["allowRepeat"] = AllowRepeatedPick, ["showHint"] = ShowHint, ["sticky"] = false,
    ["finePC"] = false, ["fineHandle"] = false
  };

  // 仅改变可拾取子集，广播 op 状态更新
  public void SetObjectSelectable(string name) => SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = true });
  public void SetObjectUnselectable(string name) => SendOpState(new() { ["op"] = "selectable", ["name"] = name, ["on"] = false });
  public void SetObjectSubSelectable(string name) => SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = true });
  public void SetObjectSubUnselectable(string name) => SendOpState(new() { ["op"] = "subselectable", ["name"] = name, ["on"] = false });

  /// <summary>
  /// Takes the first record of an array, or a bare object as one record; anything else, including
  /// an empty array, gives an all-null tuple.
  /// </summary>
  internal override (string, System.Collections.BitArray, string) ParseFeedback(System.Text.Json.JsonElement data) {
    if (data.ValueKind == System.Text.Json.JsonValueKind.Array && data.GetArrayLength() > 0)
      return SelectObjects.ParseSelRecord(data[0]);
    if (data.ValueKind == System.Text.Json.JsonValueKind.Object)
      return SelectObjects.ParseSelRecord(data);
    return (null, null, null);
  }
}

/// <summary>
/// Each result record is (object name, position, rotation) reported by the browser after a move.
/// </summary>
public class Manipulation : SceneUIOperation<(string, System.Numerics.Vector3, System.Numerics.Quaternion)[]> {
  public ManipulateDof Dof;
  public string[] Targets;
  public string HintText;
  private string[] lastFeedbackNames;
  public override string Name { get; set; } = "Manipulate";
  public bool RealtimeResult = false;
  public CoordSpace Space = CoordSpace.World;
  public float TranslateSnap = 0f;
  public float RotateSnapDeg = 0f;

  public Manipulation(ManipulateDof dof) { Dof = dof; }

  internal override Dictionary<string, object> ToOp() {
    var spec = new Dictionary<string, object> {
      ["op"] = "manipulate", ["dof"] = (int)Dof, ["realtime"] = RealtimeResult,
      ["space"] = (int)Space, ["snapT"] = TranslateSnap, ["snapR"] = RotateSnapDeg
    };
    if (!string.IsNullOrEmpty(HintText)) spec["hint"] = HintText;
    if (Targets != null && Targets.Length > 0) spec["targets"] = Targets;
    return spec;
  }

  /// <summary>
  /// Each entry must have name, pos and rot, or GetProperty throws. rot is read in x, y, z, w order
  /// into the Quaternion constructor.
  /// </summary>
  internal override (string, System.Numerics.Vector3, System.Numerics.Quaternion)[] ParseFeedback(System.Text.Json.JsonElement data) {
    var result = new List<(string, Vector3, System.Numerics.Quaternion)>();
    if (data.ValueKind == System.Text.Json.JsonValueKind.Array)
      foreach (var e in data.EnumerateArray()) {
        string name = e.GetProperty("name").GetString();
        var p = e.GetProperty("pos");
        var r = e.GetProperty("rot");
        result.Add((name, new Vector3((float)p[0].GetDouble(), (float)p[1].GetDouble(), (float)p[2].GetDouble()),
                    new System.Numerics.Quaternion((float)r[0].GetDouble(), (float)r[1].GetDouble(), (float)r[2].GetDouble(), (float)r[3].GetDouble())));
      }
    // Names are replaced only when the feedback is non-empty, so an empty report keeps the names
    // from earlier feedback.
    if (result.Count > 0) lastFeedbackNames = [.. result.Select(r => r.Item1).Where(n => !string.IsNullOrEmpty(n))];
    return result.ToArray();
  }

  // 未指定目标时，以反馈回传的操控对象名补入规范，重开会话才能回放
  private protected override void AugmentMigration(Dictionary<string, object> spec, List<Dictionary<string, object>> states) {
    // Explicit Targets always take precedence over names learned from feedback.
    if (Targets != null && Targets.Length > 0) return;
    if (lastFeedbackNames != null && lastFeedbackNames.Length > 0) spec["targets"] = lastFeedbackNames;
  }

  public enum CoordSpace {
    World = 0,
    Local = 1,
  }
}

/// <summary>
/// Base for scene items. Owner is set when the item is added to a scene, and Identity is the
/// registry key in that scene.
/// </summary>
public abstract class SceneProp : SceneApi {
  public string Name;
  internal SceneStore owner;
  /// <summary>
  /// Subclasses override this so that different types can share a key; LoadModel and ReloadModel
  /// both use model:Name.
  /// </summary>
  internal virtual string Identity => GetType().Name + ":" + Name;
  /// <summary>
  /// Any use before the prop is added to a scene throws, so Remove and Transform can only be called
  /// after that.
  /// </summary>
  private protected SceneStore Owner => owner ?? throw new InvalidOperationException(GetType().Name + " '" + Name + "' 尚未通过 viewport.AddProp 写入任何场景。");

  protected SceneProp() { }

  /// <summary>
  /// 从场景移除该属性：从注册表摘除，同时广播移除。
  /// </summary>
  public virtual void Remove() { Owner.Remove(Identity); Owner.Broadcast(new() { ["op"] = "remove", ["pattern"] = Name }, null); }

  // 按名折入并广播
  public void Transform(TransformObject to) { to.Name = Name; Owner.Broadcast(to.ToOp(), to.Terminal); }
}

// ---- 通用属性构造器 ----
public class LoadModel : SceneProp {
  // 最近一次载入的 glTF 哈希按 "场景\x01模型名" 记住
  internal static readonly ConcurrentDictionary<string, string> gltfHashes = new();
  public ModelDetail Detail;

  public LoadModel(string clsName, ModelDetail detail) { Name = clsName; Detail = detail; }

  internal override string Identity => "model:" + Name;
  internal override Dictionary<string, object> ToOp() {
    // With no owner, the null scene name joins as empty, so the key starts with the separator.
    string key = owner?.SceneName + "\x01" + Name;
    // When no GLTF bytes are given, the hash last recorded for this key is reused; it is null if
    // the model was never loaded.
    string h = Detail.GLTF != null ? BlobStore.Put(Detail.GLTF) : LastHash(key);
    // The hash is recorded even when it is null, replacing any earlier entry for the key.
    gltfHashes[key] = h;
    return new() { ["op"] = "loadmodel", ["cls"] = Name, ["blob"] = h, ["center"] = Wire.Vec(Detail.Center), ["rotate"] = Wire.Quat(Detail.Rotate), ["scale"] = Detail.Scale, ["dblFace"] = Detail.ForceDblFace };
  }
  internal static string LastHash(string key) => gltfHashes.TryGetValue(key, out var h) ? h : null;
  /// <summary>
  /// The prefix includes the separator, so forgetting scene "a" does not remove keys of scene "ab";
  /// the comparison is ordinal.
  /// </summary>
  internal static void ForgetScene(string scene) { var p = scene + "\x01"; foreach (var k in gltfHashes.Keys) if (k.StartsWith(p, StringComparison.Ordinal)) gltfHashes.TryRemove(k, out _); }
}

/// <summary>
/// It inherits Identity and ToOp unchanged, so it sends the same loadmodel message under the same
/// key.
/// </summary>
public class ReloadModel : LoadModel { public ReloadModel(string clsName, ModelDetail detail) : base(clsName, detail) { } }

public class PutModelObject : SceneProp {
  public string ClsName;
  public Vector3 NewPosition;
  public System.Numerics.Quaternion NewQuaternion;
  public Color BaseColor = Color.White;

  public PutModelObject(string name, string clsName, Vector3 position) { Name = name; ClsName = clsName; NewPosition = position; NewQuaternion = System.Numerics.Quaternion.Identity; }

  internal override Dictionary<string, object> ToOp() {
    var o = new Dictionary<string, object> { ["op"] = "putmodel", ["name"] = Name, ["cls"] = ClsName, ["pos"] = Wire.Vec(NewPosition), ["quat"] = Wire.Quat(NewQuaternion) };
    // Compares ARGB values because Color equality also compares names, and a white built from
    // numbers would not equal Color.White; white sends no color field.
    if (BaseColor.ToArgb() != Color.White.ToArgb()) o["color"] = Wire.Rgba(BaseColor);
    return o;
  }
}

public class DefineMesh : SceneProp {
  public string ClsName;
  public float[] Positions;
  public bool Smooth;
  public Color Color = Color.White;

  /// <summary>
  /// Name and ClsName both take the class name, and Identity uses ClsName.
  /// </summary>
  public DefineMesh(string clsName, float[] positions) { Name = clsName; ClsName = clsName; Positions = positions; }

  internal override string Identity => "mesh:" + ClsName;
  internal override Dictionary<string, object> ToOp() {
    // Four bytes per float in machine byte order, and count is the number of vertices; for
    // example, 9 floats give 36 bytes and a count of 3.
    var bytes = new byte[Positions.Length * 4];
    Buffer.BlockCopy(Positions, 0, bytes, 0, bytes.Length);
    return new() { ["op"] = "mesh", ["cls"] = ClsName, ["blob"] = BlobStore.Put(bytes), ["count"] = Positions.Length / 3, ["color"] = Wire.Rgba(Color), ["smooth"] = Smooth };
  }
}

public class PutPointCloud : SceneProp {
  public Vector3 NewPosition;
  public Vector4[] XyzSzs;
  public Color[] Colors;
  public string HandleString;
  public System.Numerics.Quaternion NewQuaternion;

  public PutPointCloud(string name, Vector4[] xyzSzs) { Name = name; XyzSzs = xyzSzs; NewQuaternion = System.Numerics.Quaternion.Identity; }

  /// <summary>
  /// Each point is a 20-byte record: four floats (x, y, z, size) followed by a 32-bit color.
  /// </summary>
  internal override unsafe Dictionary<string, object> ToOp() {
    int n = XyzSzs?.Length ?? 0;
    var bytes = new byte[n * 20];
    fixed (byte* raw = bytes) {
      float* f = (float*)raw;
      // Points past the end of Colors, or every point when Colors is null, get -1 as their color;
      // 2 points with 1 color give 40 bytes, and the second color is -1.
      for (int i = 0; i < n; i++) { f[i * 5] = XyzSzs[i].X; f[i * 5 + 1] = XyzSzs[i].Y; f[i * 5 + 2] = XyzSzs[i].Z; f[i * 5 + 3] = XyzSzs[i].W; *(int*)(f + i * 5 + 4) = i < (Colors?.Length ?? 0) ? (int)Wire.Rgba(Colors[i]) : -1; }
    }
    return new() { ["op"] = "pointcloud", ["name"] = Name, ["blob"] = BlobStore.Put(bytes), ["count"] = n, ["pos"] = Wire.Vec(NewPosition), ["quat"] = Wire.Quat(NewQuaternion), ["handle"] = HandleString };
  }
}

public class PutImageQuad : SceneProp {
  public Vector3 NewPosition;
  public System.Numerics.Quaternion NewQuaternion;
  public float Width = 1f, Height = 1f;
  public int PixelWidth, PixelHeight;
  public byte[] Rgba;
  public ImageQuadFilter Filter = ImageQuadFilter.Bilinear;

  public PutImageQuad(string name, byte[] rgba, int pixelWidth, int pixelHeight) { Name = name; Rgba = rgba; PixelWidth = pixelWidth; PixelHeight = pixelHeight; NewQuaternion = System.Numerics.Quaternion.Identity; }

  internal override Dictionary<string, object> ToOp() {
    // A null image sends an empty blob, but the declared pixel size is still sent.
    var bytes = Rgba ?? [];
    return new() { ["op"] = "imagequad", ["name"] = Name, ["blob"] = BlobStore.Put(bytes), ["pos"] = Wire.Vec(NewPosition), ["quat"] = Wire.Quat(NewQuaternion), ["w"] = Width, ["h"] = Height, ["pw"] = PixelWidth, ["ph"] = PixelHeight, ["filter"] = (int)Filter };
  }
}

public class PutTileLayer : SceneProp {
  public float TileSize;
  public Color[] Palette = [Color.FromArgb(80, 0, 160, 0)];
  public int Bpp = 1;
  public float Z;
  public int[] LodPixels = [2048, 1024, 512, 256, 128];
  public float MaxDistance = 400f;
  public float Density = 1f;
  /// <summary>
  /// 瓦片请求回调。
  /// </summary>
  public Action<Terminal, string, (int ix, int iy, int lod)[]> OnRequest;

  public PutTileLayer(string name, float tileSizeM) { Name = name; TileSize = tileSizeM; }

  internal override Dictionary<string, object> ToOp() => new() {
    ["op"] = "tilelayer", ["name"] = Name, ["tile"] = TileSize,
    ["palette"] = (Palette ?? []).Select(Wire.Rgba).ToArray(), ["bpp"] = Bpp, ["z"] = Z,
    ["lods"] = LodPixels, ["maxDist"] = MaxDistance, ["density"] = Density
  };
}

/// <summary>
/// Name combines layer, grid position and LOD, so each tile has its own registry entry and removal
/// pattern.
/// </summary>
public class PutTile : SceneProp {
  public string Layer;
  public int Ix, Iy, Lod, Px;
  public string BlobHash { get; private set; } // 瓦片负载哈希
  public byte[] Indices; // 逻辑索引（0=透明），按所属图层 bpp 打包为打包索引

  public PutTile(string layer, int ix, int iy, int lod, byte[] indices, int px) {
    Layer = layer; Ix = ix; Iy = iy; Lod = lod; Indices = indices; Px = px;
    Name = $"{layer}#{ix},{iy}@{lod}";
  }

  internal override Dictionary<string, object> ToOp() {
    // Uses the owning scene's bpp for the layer, or 8 when there is no owner or the lookup gives
    // null, in which case the indices are sent unpacked.
    int bpp = owner?.TileLayerBpp(Layer) ?? 8;
    var packed = Pack(Indices ?? [], Px, bpp);
    BlobHash = BlobStore.Put(packed);
    return new() { ["op"] = "tile", ["name"] = Name, ["layer"] = Layer, ["ix"] = Ix, ["iy"] = Iy, ["lod"] = Lod, ["px"] = Px, ["bpp"] = bpp, ["blob"] = BlobHash };
  }

  // 逻辑索引按 bpp 打包（高位在前）；打包索引 0 = 透明
  private static byte[] Pack(byte[] indices, int px, int bpp) {
    // With 8 or more bits per pixel, the same array is returned with no masking.
    if (bpp >= 8) return indices;
    int per = 8 / bpp;
    int dst = (px + per - 1) / per;
    var outB = new byte[dst * px];
    int mask = (1 << bpp) - 1;
    for (int r = 0; r < px; r++) {
      int src = r * px, d = r * dst;
      for (int c = 0; c < px; c++) {
        // Values are masked to bpp bits, so out-of-range indices wrap rather than spill into the
        // next pixel.
        int v = indices[src + c] & mask;
        // Zero is skipped because the new buffer already starts at zero.
        if (v == 0) continue;
        int shift = 8 - bpp - bpp * (c % per);
        outB[d + c / per] |= (byte)(v << shift);
      }
    }
    return outB;
  }
}

public class PutStraightLine : SceneProp {
  public Vector3 Start, End;
  /// <summary>
  /// When an endpoint name is set, that end follows the named prop instead of the fixed coordinate.
  /// </summary>
  public string PropStart = "";   // 端点引用的场景属性名（空=固定）
  public string PropEnd = "";
  public Painter.ArrowType ArrowType = Painter.ArrowType.None;
  public int Width = 1;
  public Color Color = Color.White;
  public int DashDensity;

  public PutStraightLine(string name, Vector3 start, Vector3 end) { Name = name; Start = start; End = end; }

  internal override Dictionary<string, object> ToOp() => LineOp("line");

  /// <summary>
  /// Shared builder that takes the op kind as a parameter, so a derived line type can send the same
  /// fields under another op.
  /// </summary>
  private protected Dictionary<string, object> LineOp(string kind) => new() {
    ["op"] = kind, ["name"] = Name, ["propStart"] = PropStart, ["propEnd"] = PropEnd,
    ["start"] = Wire.Vec(Start), ["end"] = Wire.Vec(End), ["arrow"] = (int)ArrowType,
    ["width"] = Width, ["color"] = Wire.Rgba(Color), ["dash"] = DashDensity
  };
}

public class PutPolyline : SceneProp {
  public Vector3[] Points;
  public int Width = 1;
  public Color Color = Color.White;
  public int DashDensity;

  public PutPolyline(string name, Vector3[] points) { Name = name; Points = points; }

  internal override unsafe Dictionary<string, object> ToOp() {
    int n = Points?.Length ?? 0;
    // Twelve bytes per point, as three floats in machine byte order; a null array sends an empty
    // blob with a count of 0.
    var bytes = new byte[n * 12];
    fixed (byte* raw = bytes) {
      float* f = (float*)raw;
      for (int i = 0; i < n; i++) { f[i * 3] = Points[i].X; f[i * 3 + 1] = Points[i].Y; f[i * 3 + 2] = Points[i].Z; }
    }
    return new() { ["op"] = "polyline", ["name"] = Name, ["blob"] = BlobStore.Put(bytes), ["count"] = n, ["width"] = Width, ["color"] = Wire.Rgba(Color), ["dash"] = DashDensity };
  }
}

public class PutViewportVector : SceneProp {
  public Vector3 Start;
  public string PropAnchor = "";  // 锚点属性名（空=用固定 Start）
  public Vector3 Direction;       // 方向向量
  public float Size = 0.06f;      // 箭头头尺寸
  public int Width = 1;
  public Color Color = Color.White;

  // 固定锚点（Start 即锚）或属性锚点（空 PropAnchor=固定 Start）
  public PutViewportVector(string name, Vector3 start, Vector3 direction) { Name = name; Start = start; Direction = direction; }
  /// <summary>
  /// A null anchor becomes empty, and Start stays at zero because it is not assigned here.
  /// </summary>
  public PutViewportVector(string name, string propAnchor, Vector3 direction) { Name = name; PropAnchor = propAnchor ?? ""; Direction = direction; }

  internal override Dictionary<string, object> ToOp() => new() {
    ["op"] = "viewportvector", ["name"] = Name, ["start"] = Wire.Vec(Start), ["dir"] = Wire.Vec(Direction),
    ["propAnchor"] = PropAnchor, ["size"] = Size, ["width"] = Width, ["color"] = Wire.Rgba(Color)
  };
}

/// <summary>
/// Degrees of freedom a Manipulation offers, as flags: axes to move along and to turn about.
/// </summary>
[Flags]
public enum ManipulateDof {
  None = 0,
  MoveX = 1, MoveY = 2, MoveZ = 4,
  RotateX = 8, RotateY = 16, RotateZ = 32,
  Move = MoveX | MoveY | MoveZ,
  Rotate = RotateX | RotateY | RotateZ,
  All = Move | Rotate,
}

/// <summary>图像面片的纹理采样方式。</summary>
public enum ImageQuadFilter {
  Nearest = 0,
  Bilinear = 1,
}
