/*
 * Builds scene settings that are sent to browser clients as "scene" ops: appearance, camera, view
 * mode, HUD, object visibility and framing. Most settings keep their values in a key/value table,
 * and an op is a copy of that table plus an op name. Setting issued through IssueVia is recorded
 * in a SceneStore. The main menu bar and the page status bar build their own ops and post them
 * straight to a terminal. When they go to ServerTerminal.Instance, the op is also kept in a static
 * registry so it can be replayed to each new WebTerminal session. The main menu registry also
 * resolves each session's own menu before the global one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Numerics;
using FairyView.Protocol;

namespace FairyView;

/// <summary>可下发给客户端的场景状态（序列化为一条 op）。</summary>
public abstract class SceneUIState : SceneApi
{
}

/// <summary>以键值表承载字段的场景状态：ToOp 产出全部已设字段加上 op 名。</summary>
public abstract class CommonSceneState : SceneUIState
{
   /// <summary>
   /// Holds only the fields a caller has assigned, so ToOp sends only those fields and the client
   /// keeps its own values for the rest.
   /// </summary>
   private protected readonly Dictionary<string, object> fields = new();

   private protected abstract string OpName { get; }

   private protected void Set(string k, object v) => fields[k] = v;

   /// <summary>
   /// Returns the stored value only when its runtime type is exactly T, and otherwise returns the
   /// default. For example, a boxed int under "maxFps" reads back as an int, but reading that same
   /// key as float would return dft.
   /// </summary>
   private protected T Get<T>(string k, T dft) => fields.TryGetValue(k, out var v) && v is T t ? t : dft;

   /// <summary>
   /// Copies the table, so later property sets do not change an op that was already built. The "op"
   /// key is added last and wins over any field of that name.
   /// </summary>
   internal override Dictionary<string, object> ToOp() => new(fields) { ["op"] = OpName };

   internal virtual void OnIssue(Terminal target) { }

   /// <summary>下发到 target（空 = 全部终端）并记入 store。</summary>
   internal void IssueVia(SceneStore store, Terminal target)
   {
      // A null target means every terminal, which is represented by ServerTerminal.Instance.
      target ??= ServerTerminal.Instance;
      // Runs the subclass hook before the op is built and recorded, so anything the hook sets is
      // part of the recorded op.
      OnIssue(target);
      store.RecordState(ToOp(), target);
   }
}

/// <summary>场景整体外观。</summary>
public class SetAppearance : CommonSceneState
{
   private protected override string OpName => "appearance";

   /// <summary>
   /// A getter reports the built-in default until the property is set, but that default is never
   /// sent. An unset UseEDL reads true, yet "useEDL" is absent from ToOp.
   /// </summary>
   public bool UseEDL { get => Get("useEDL", true); set => Set("useEDL", value); }
   public float PointScale { get => Get("pointScale", 2f); set => Set("pointScale", value); }
   public float EdlRadius { get => Get("edlRadius", 1.4f); set => Set("edlRadius", value); }
   public float EdlStrength { get => Get("edlStrength", 6f); set => Set("edlStrength", value); }
   public int MaxFps { get => Get("maxFps", 60); set => Set("maxFps", value); }
   public bool UseGround { get => Get("useGround", true); set => Set("useGround", value); }
   public bool UseBorder { get => Get("useBorder", true); set => Set("useBorder", value); }
   public bool DrawGroundGrid { get => Get("drawGroundGrid", true); set => Set("drawGroundGrid", value); }
   /// <summary>
   /// The colour properties are write-only; each is converted to its wire form with Wire.Rgba when
   /// it is assigned.
   /// </summary>
   public Color HoverShineColor { set => Set("hoverShine", Wire.Rgba(value)); }
   public Color SelectedShineColor { set => Set("selectedShine", Wire.Rgba(value)); }
   public Color HoverBorderColor { set => Set("hoverBorder", Wire.Rgba(value)); }
   public Color SelectedBorderColor { set => Set("selectedBorder", Wire.Rgba(value)); }
   public bool Bring2FrontOnHovering { get => Get("bring2front", true); set => Set("bring2front", value); }
   public bool UseDefaultSky { get => Get("useDefaultSky", false); set => Set("useDefaultSky", value); }
}

/// <summary>相机位置、投影与锁定。</summary>
public class SetCamera : CommonSceneState
{
   private protected override string OpName => "camera";

   public Vector3 LookAt { set => Set("lookAt", Wire.Vec(value)); }
   public float Azimuth { set => Set("azimuth", value); }
   public float Altitude { set => Set("altitude", value); }
   public float Distance { set => Set("distance", value); }
   public float Fov { set => Set("fov", value); }
   public ProjectionMode Projection { set => Set("projection", (int)value); }

   /// <summary>同时设置平移/旋转/缩放锁。</summary>
   public bool LockAll
   {
      set
      {
         // All three keys are written, so a later LockPan, LockRotate or LockZoom assignment
         // overrides just its own key. Which value wins depends on the order of the assignments.
         Set("lockPan", value);
         Set("lockRotate", value);
         Set("lockZoom", value);
      }
   }

   public bool LockPan { set => Set("lockPan", value); }
   public bool LockRotate { set => Set("lockRotate", value); }
   public bool LockZoom { set => Set("lockZoom", value); }

   public enum ProjectionMode
   {
      Perspective = 0,
      Orthographic = 1,
   }
}

/// <summary>视图模式切换。</summary>
public class SetViewMode : CommonSceneState
{
   private protected override string OpName => "viewMode";

   /// <summary>
   /// Enums are stored as their int values, which is what goes on the wire.
   /// </summary>
   public ViewMode Mode { set => Set("mode", (int)value); }
   public bool Locked { set => Set("locked", value); }
   public int TransitionMs { set => Set("transitionMs", value); }
}

/// <summary>相机跟随指定对象。</summary>
public class SetCameraFollow : CommonSceneState
{
   /// <summary>
   /// The constructor always sets "object", so every op of this kind names a target, even if it is
   /// the empty string.
   /// </summary>
   public SetCameraFollow(string objectName) => ObjectName = objectName;

   private protected override string OpName => "cameraFollow";

   /// <summary>
   /// A null name is stored as "", which keeps the key present.
   /// </summary>
   public string ObjectName { set => Set("object", value ?? ""); }
   public int SmoothMs { set => Set("smoothMs", value); }
   public int YieldMs { set => Set("yieldMs", value); }
}

/// <summary>viewport 上的 HUD 元素显隐。</summary>
public class SetViewportHud : CommonSceneState
{
   private protected override string OpName => "viewportHud";

   public bool Show { get => Get("show", true); set => Set("show", value); }
   public bool ShowProjection { get => Get("showProjection", true); set => Set("showProjection", value); }
   public bool ShowLock { get => Get("showLock", true); set => Set("showLock", value); }
   public bool ShowCube { get => Get("showCube", true); set => Set("showCube", value); }
}

/// <summary>viewport 状态栏：未设 Text 时下发空文本。</summary>
public class SetViewportStatusBar : CommonSceneState
{
   private protected override string OpName => "statusBar";

   public string Text { set => Set("text", value ?? ""); }
   public Color Color { set => Set("color", Wire.Rgba(value)); }
   public string Hint { set => Set("hint", value ?? ""); }

   /// <summary>
   /// Makes an unset Text clear the bar. For example, setting only Color gives { color, op =
   /// "statusBar", text = "" }.
   /// </summary>
   internal override Dictionary<string, object> ToOp()
   {
      var op = base.ToOp();
      if (!op.ContainsKey("text")) op["text"] = "";
      return op;
   }
}

/// <summary>按名称模式决定哪些对象显示。</summary>
public class SetPropDisplayMode : CommonSceneState
{
   /// <summary>
   /// Both keys are written here, so every display-mode op carries a mode and a pattern.
   /// </summary>
   public SetPropDisplayMode(PropDisplayMode mode, string namePattern)
   {
      Mode = mode;
      NamePattern = namePattern;
   }

   private protected override string OpName => "displayMode";

   /// <summary>
   /// Get infers T as int from the 0 default, which matches the int stored by the setter, and then
   /// casts the value back to the enum. An unset mode reads AllButSpecified.
   /// </summary>
   public PropDisplayMode Mode { get => (PropDisplayMode)Get("mode", 0); set => Set("mode", (int)value); }
   public string NamePattern { get => Get("pattern", ""); set => Set("pattern", value); }

   public enum PropDisplayMode
   {
      AllButSpecified = 0,
      NoneButSpecified = 1,
   }
}

/// <summary>按名称模式显示或隐藏对象。</summary>
public class SetPropShowHide : CommonSceneState
{
   public SetPropShowHide(string namePattern, bool show)
   {
      NamePattern = namePattern;
      Show = show;
   }

   private protected override string OpName => "showHide";

   public string NamePattern { get => Get("pattern", ""); set => Set("pattern", value); }
   public bool Show { get => Get("show", true); set => Set("show", value); }
}

/// <summary>按名称模式设置对象外观。</summary>
public class SetObjectAppearance : CommonSceneState
{
   /// <summary>
   /// NamePattern is write-only and set only here, so the pattern is fixed at construction unless
   /// it is reassigned.
   /// </summary>
   public SetObjectAppearance(string namePattern) => NamePattern = namePattern;

   private protected override string OpName => "objAppearance";

   public string NamePattern { set => Set("pattern", value); }
   public bool BringToFront { set => Set("bringToFront", value); }
   public Color ShineColor { set => Set("shine", Wire.Rgba(value)); }
   public bool UseBorder { set => Set("useBorder", value); }
   public float Transparency { set => Set("transparency", value); }
   public Color SelectedColor { set => Set("selectedColor", Wire.Rgba(value)); }
   public Color SelectedShineColor { set => Set("selectedShine", Wire.Rgba(value)); }
}

/// <summary>把相机调整到恰好框住指定对象。</summary>
public class FrameToFit : CommonSceneState
{
   public FrameToFit(string name) => Name = name;

   private protected override string OpName => "frameToFit";

   public string Name { set => Set("name", value); }
   public float Margin { set => Set("margin", value); }
}

/// <summary>主界面菜单栏：发往单个终端或全部终端（全部终端时记为全局，供新会话重放）。</summary>
public class SetMainMenuBar : SceneApi
{
   /// <summary>
   /// Nullable so that "show" is sent only when Show was assigned; otherwise the client keeps its
   /// current visibility.
   /// </summary>
   private bool? _show;
   private List<MenuItem> _menu;

   public bool Show { set => _show = value; }
   public List<MenuItem> Menu { set => _menu = value; }

   internal override Dictionary<string, object> ToOp()
   {
      // "menu" is always present, even when Menu was never set.
      var op = new Dictionary<string, object> { ["op"] = "mainMenuBar", ["menu"] = PanelBuilder.MenuTree(_menu) };
      if (_show.HasValue) op["show"] = _show.Value;
      return op;
   }

   private void IssueTo(Terminal target)
   {
      // IssueToDefault passes GUI.DefaultTerminal, so when that is null this op goes to all
      // terminals and is recorded as the global op.
      target ??= ServerTerminal.Instance;
      // Updates the registry before posting. Resolve will then return this menu for the target,
      // and a null Menu removes the target's entry.
      MainMenuRegistry.Set(target, _menu);
      var op = ToOp();
      // Only ops for all terminals are kept for replay; a menu sent to a single terminal is not
      // shown to sessions that connect later.
      if (target is ServerTerminal) MainMenuRegistry.RecordGlobalOp(op);
      var msg = Wire.Msg("scene");
      msg["ops"] = new List<object> { op };
      target.PostText(Wire.Ser(msg));
   }

   public void IssueToDefault() => IssueTo(GUI.DefaultTerminal);
   public void IssueToTerminal(Terminal terminal) => IssueTo(terminal);
   public void IssueToAllTerminals() => IssueTo(ServerTerminal.Instance);
}

/// <summary>各终端当前的主菜单，以及全局菜单 op（新会话连上时重放）。</summary>
internal static class MainMenuRegistry
{
   /// <summary>
   /// Holds the last op issued to all terminals, which is replayed as is; null until the first
   /// global issue.
   /// </summary>
   private static Dictionary<string, object> globalOp;
   /// <summary>
   /// Holds the menu most recently set for each terminal, with ServerTerminal.Instance holding the
   /// global one.
   /// </summary>
   private static readonly ConcurrentDictionary<Terminal, List<MenuItem>> menus = new();

   public static void Set(Terminal target, List<MenuItem> menu)
   {
      // Storing null is not allowed here, so a null menu clears the terminal's entry; Resolve then
      // falls back to the global menu.
      if (menu == null) menus.TryRemove(target, out _);
      else menus[target] = menu;
   }

   public static void RecordGlobalOp(Dictionary<string, object> op) => globalOp = op;

   public static void ReplayTo(WebTerminal session)
   {
      var op = globalOp;
      // Nothing has been issued to all terminals yet, so there is nothing to replay.
      if (op == null) return;
      var msg = Wire.Msg("scene");
      msg["ops"] = new List<object> { op };
      session.PostText(Wire.Ser(msg));
   }

   /// <summary>会话自己的菜单优先，否则退回全局菜单。</summary>
   public static List<MenuItem> Resolve(WebTerminal session)
   {
      if (session != null && menus.TryGetValue(session, out var own)) return own;
      // With no own entry, the global menu is used. If there is none, the result is null, which
      // also happens when the global menu was set to null.
      return menus.TryGetValue(ServerTerminal.Instance, out var global) ? global : null;
   }

   /// <summary>
   /// Removes only the closed terminal's own entry; the global entry and globalOp stay.
   /// </summary>
   public static void OnTerminalClosed(Terminal t) => menus.TryRemove(t, out _);
}

/// <summary>页面状态栏：发往全部终端时记下，供新会话重放。</summary>
public class SetPageStatusBar : SceneApi
{
   private string _text = "";
   private Color? _color;
   private string _hint;
   /// <summary>
   /// Tells a Hint that was assigned null (sent as "" to clear the hint) apart from a Hint never
   /// assigned (left out, so the client keeps its hint).
   /// </summary>
   private bool _hintSet;

   public string Text { set => _text = value ?? ""; }
   public Color Color { set => _color = value; }

   public string Hint
   {
      set
      {
         _hint = value ?? "";
         _hintSet = true;
      }
   }

   internal override Dictionary<string, object> ToOp()
   {
      // text is always included, with "" as the default, so issuing this op always overwrites the
      // bar's text.
      var op = new Dictionary<string, object> { ["op"] = "statusBar", ["text"] = _text ?? "" };
      if (_color.HasValue) op["color"] = Wire.Rgba(_color.Value);
      if (_hintSet) op["hint"] = _hint ?? "";
      return op;
   }

   private void IssueTo(Terminal target)
   {
      target ??= ServerTerminal.Instance;
      var op = ToOp();
      // Kept only for all-terminal issues, which is the same rule SetMainMenuBar follows.
      if (target is ServerTerminal) PageStatusBarRegistry.Record(op);
      var msg = Wire.Msg("scene");
      msg["ops"] = new List<object> { op };
      target.PostText(Wire.Ser(msg));
   }

   public void IssueToDefault() => IssueTo(GUI.DefaultTerminal);
   public void IssueToTerminal(Terminal terminal) => IssueTo(terminal);
   public void IssueToAllTerminals() => IssueTo(ServerTerminal.Instance);
}

/// <summary>最近一次全局页面状态栏 op。</summary>
internal static class PageStatusBarRegistry
{
   private static Dictionary<string, object> last;
   private static readonly object sync = new();

   public static void Record(Dictionary<string, object> op)
   {
      lock (sync) last = op;
   }

   public static void ReplayTo(WebTerminal session)
   {
      Dictionary<string, object> op;
      // Reads the reference under the lock and then serialises and posts outside it, so a slow
      // post does not block Record.
      lock (sync) op = last;
      if (op == null) return;
      var msg = Wire.Msg("scene");
      msg["ops"] = new List<object> { op };
      session.PostText(Wire.Ser(msg));
   }

   public static object Snapshot()
   {
      // Gives a new dictionary and never the recorded op itself.
      lock (sync) return SlotView(last);
   }

   /// <summary>只取 text/color/hint；都没有则为 null。</summary>
   private static object SlotView(Dictionary<string, object> op)
   {
      // Copies only the slot keys and drops "op". An op built by SetPageStatusBar.ToOp always has
      // "text", so for such ops the view is never null.
      if (op == null) return null;
      var view = new Dictionary<string, object>();
      if (op.TryGetValue("text", out var text)) view["text"] = text;
      if (op.TryGetValue("color", out var color)) view["color"] = color;
      if (op.TryGetValue("hint", out var hint)) view["hint"] = hint;
      return view.Count == 0 ? null : view;
   }
}

/// <summary>视图模式：三维自由视角或俯视。</summary>
public enum ViewMode
{
   ThreeD = 0,
   TopDown = 1,
}
