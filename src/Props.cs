/*
 * Each class here holds the settings of one scene drawing operation and turns them into a wire
 * stanza in ToOp: a dictionary keyed by short field names with an "op" discriminator, whose
 * vectors, quaternions and colors go through the Wire helpers. Callers set an instance up through
 * constructors, public fields or fluent setters, then hand it to the scene store, which calls ToOp
 * and keeps the result. SpotText builds a text list that ToOp passes along by reference.
 * TransformObject tracks which of position and rotation were set, so its stanza can tell the
 * viewer which parts to apply.
 */
using System.Numerics;
using FairyView.Protocol;

namespace FairyView;

/// <summary>
/// High-level: text anchored to a 3D world point.
/// </summary>
public class SpotText : SceneProp
{
	public SpotText(string name) { Name = name; }
	private Vector3 worldPos;
	private Vector2 ndcOff, pixOff, pivot;
	private string relative = "";
	/// <summary>
	/// Each DrawText appends one entry, and ToOp puts this same list into the stanza, so texts
	/// added later are also visible through stanzas already built from this instance.
	/// </summary>
	private readonly List<Dictionary<string, object>> texts = new();

	/// <summary>
	/// Each setter returns this so calls can chain, e.g. new
	/// SpotText("a").WorldPos(p).DrawText("hi", Color.Red).
	/// </summary>
	public SpotText WorldPos(Vector3 pos) { worldPos = pos; return this; }

	public SpotText NDCOffset(Vector2 offset) { ndcOff = offset; return this; }
	public SpotText PixelOffset(Vector2 offset) { pixOff = offset; return this; }
	public SpotText Pivot(Vector2 p) { pivot = p; return this; }
	public SpotText RelativeTo(string what) { relative = what; return this; }
	public SpotText DrawText(string text, System.Drawing.Color color)
	{
		texts.Add(new() { ["text"] = text, ["color"] = Wire.Rgba(color) });
		return this;
	}
	/// <summary>
	/// Builds a fresh dictionary on each call; the offsets and pivot are zero vectors and relative
	/// is an empty string when never set.
	/// </summary>
	internal override Dictionary<string, object> ToOp() => new()
	{
		["op"] = "spottext", ["name"] = Name, ["pos"] = Wire.Vec(worldPos), ["ndc"] = Wire.Vec(ndcOff), ["pix"] = Wire.Vec(pixOff),
		["pivot"] = Wire.Vec(pivot), ["relative"] = relative, ["texts"] = texts,
	};
}

/// <summary>
/// Places a sub-model directly under its Earth at an absolute pose.
/// </summary>
public class SetObjectMoonTo : SceneProp
{
	public SetObjectMoonTo(string name) { Name = name; }
	public string Earth = "";
	public Vector3 Pos;
	public Quaternion Quat = Quaternion.Identity;
	internal override Dictionary<string, object> ToOp() => new()
	{ ["op"] = "moon", ["name"] = Name, ["earth"] = Earth, ["pos"] = Wire.Vec(Pos), ["quat"] = Wire.Quat(Quat) };
}

/// <summary>
/// Changes the position/rotation of a model
/// </summary>
public class TransformObject : SceneProp
{
	public enum Type { PosRot, Pos, Rot }

	public enum Coord { Absolute, Relative, }

	public Coord Coordinate = Coord.Absolute;
	private Vector3 _pos;
	private Quaternion _quat = Quaternion.Identity;

	/// <summary>
	/// Starts as PosRot. The setters below update it: setting Pos leaves Pos or PosRot as they are
	/// and turns Rot into PosRot, while setting Quat leaves Rot or PosRot as they are and turns Pos
	/// into PosRot. Its int value is sent as "type".
	/// </summary>
	internal Type dirty = Type.PosRot;

	/// <summary>
	/// Can change pos after added to scene
	/// </summary>
	public Vector3 Pos { get { return _pos; } set { _pos = value; dirty = dirty != Type.Rot && dirty != Type.PosRot ? Type.Pos : Type.PosRot; } }
	/// <summary>
	/// Can change rotation after added to scene
	/// </summary>
	public Quaternion Quat { get { return _quat; } set { _quat = value; dirty = dirty != Type.Pos && dirty != Type.PosRot ? Type.Rot : Type.PosRot; } }
	/// <summary>
	/// Milliseconds to interpolate over.
	/// </summary>
	public int TimeMs;
	/// <summary>
	/// Which terminal this transform targets. null broadcasts it.
	/// </summary>
	public Terminal Terminal = null;

	internal override Dictionary<string, object> ToOp() => new()
	{
		["op"] = "transform",
		["name"] = Name,
		["coord"] = (int)Coordinate,
		["type"] = (int)dirty,
		["pos"] = Wire.Vec(_pos),
		["quat"] = Wire.Quat(_quat),
		["timeMs"] = TimeMs,
	};
}

/// <summary>
/// Transforms (translates/rotates) sub-objects matching pattern
/// </summary>
public class TransformSubObject : SceneProp
{
	public TransformSubObject(string objectNamePattern) { ObjectNamePattern = objectNamePattern; }

	/// <summary>
	/// The pattern objects to transform
	/// </summary>
	public string ObjectNamePattern { get; set; }
	/// <summary>
	/// The pattern of sub-objects to transform
	/// </summary>
	public string SubObjectName { get; set; } = "";
	/// <summary>
	/// The id of the sub-objects to transform. -1 is the default
	/// </summary>
	public int SubObjectId { get; set; } = -1;
	/// <summary>
	/// Will translate the sub object by this amount
	/// </summary>
	public Vector3 Translation { get; set; }
	/// <summary>
	/// Will rotate the sub object by this amount
	/// </summary>
	public Quaternion Rotation { get; set; } = Quaternion.Identity;
	public bool Revert { get; set; }

	internal override Dictionary<string, object> ToOp() => new()
	{
		["op"] = "subtransform", ["pattern"] = ObjectNamePattern, ["sub"] = SubObjectName,
		["subId"] = SubObjectId, ["pos"] = Wire.Vec(Translation), ["quat"] = Wire.Quat(Rotation), ["revert"] = Revert,
	};
}

/// <summary>
/// Draws an icon handle in 3D space that is always screen-size.
/// </summary>
public class PutHandleIcon : SceneProp
{
	public PutHandleIcon(string name, Vector3 position, string icon) { Name = name; Position = position; Icon = icon; }

	public Vector3 Position;
	public Quaternion Quat = Quaternion.Identity;
	/// <summary>
	/// Scale for the icon, use about 1 for just a bit larger than a person
	/// </summary>
	public float Size = 1;
	public System.Drawing.Color Color = System.Drawing.Color.White;
	public System.Drawing.Color BgColor = System.Drawing.Color.OrangeRed;
	public string Icon;

	/// <summary>
	/// Size is sent as given, and both colors go through Wire.Rgba, which means white on orange-red
	/// unless they are changed.
	/// </summary>
	internal override Dictionary<string, object> ToOp() => new()
	{
		["op"] = "handleicon", ["name"] = Name, ["pos"] = Wire.Vec(Position), ["quat"] = Wire.Quat(Quat),
		["size"] = Size, ["icon"] = Icon, ["color"] = Wire.Rgba(Color), ["bg"] = Wire.Rgba(BgColor),
	};
}


public class PutTextAlongLine : SceneProp
{
	public PutTextAlongLine(string name, Vector3 start, Vector3 direction, string text) { Name = name; Start = start; Direction = direction; Text = text; }
	public Vector3 Start;
	/// <summary>
	/// This direction is modified by the DirectionProp if it is set, basically the unit vector is rotated by the prop quaternion
	/// </summary>
	public Vector3 Direction;
	public string Text;
	/// <summary>
	/// Empty by default. It is sent as "dirProp" next to the raw Direction, which ToOp does not
	/// rotate itself.
	/// </summary>
	public string DirectionProp = "";
	public float VerticalOffset;
	public float Size = 1;
	public bool Billboard = false;
	public System.Drawing.Color Color = System.Drawing.Color.White;

	internal override Dictionary<string, object> ToOp() => new()
	{
		["op"] = "textline", ["name"] = Name, ["start"] = Wire.Vec(Start), ["dir"] = Wire.Vec(Direction),
		["text"] = Text, ["size"] = Size, ["voff"] = VerticalOffset, ["billboard"] = Billboard,
		["color"] = Wire.Rgba(Color), ["dirProp"] = DirectionProp,
	};
}
