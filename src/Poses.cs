/*
 * Hold read-only snapshots of the last camera and pointer reports for a viewport, with ages
 * measured in milliseconds against Environment.TickCount64.
 */
using System.Numerics;

namespace FairyView;

/// <summary>
/// Last reported camera of a viewport.
/// </summary>
public readonly struct CameraPose
{
	public Vector3 LookAt { get; init; }
	public float Azimuth { get; init; }
	public float Altitude { get; init; }
	public float Distance { get; init; }
	public float Fov { get; init; }
	public SetCamera.ProjectionMode Projection { get; init; }
	public bool LockPan { get; init; }
	public bool LockRotate { get; init; }
	public bool LockZoom { get; init; }
	public ViewMode Mode { get; init; }
	public bool ModeLocked { get; init; }
	public int ViewportWidth { get; init; }
	public int ViewportHeight { get; init; }
	public bool ByUserGesture { get; init; }
	public long ReportTick { get; init; }
	public long LastGestureTick { get; init; }

	public long AgeMs => Environment.TickCount64 - ReportTick;
	/// <summary>
	/// A LastGestureTick of 0 means no gesture was recorded and gives long.MaxValue, so any age
	/// threshold treats it as long ago.
	/// </summary>
	public long GestureAgeMs => LastGestureTick == 0 ? long.MaxValue : Environment.TickCount64 - LastGestureTick;
}

/// <summary>
/// Last reported world-space cursor over a viewport.
/// </summary>
public readonly struct PointerPose
{
	public Vector3 WorldPos { get; init; }
	public bool Inside { get; init; }
	public long ReportTick { get; init; }

	/// <summary>
	/// For example, a ReportTick of 1000 read at tick 1250 gives an age of 250.
	/// </summary>
	public long AgeMs => Environment.TickCount64 - ReportTick;
}
