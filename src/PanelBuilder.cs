/*
 * Adds a result type to the panel builder: a handler can close its panel and hand a T back through
 * the underlying Panel<T>.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using FairyView.Controls;
using FairyView.Panels;
using FairyView.Protocol;

namespace FairyView;

/// <summary>带返回值类型 <typeparamref name="T"/> 的面板 builder：handler 里调用 <see cref="Exit"/> 关闭面板并交回结果。</summary>
public class PanelBuilder<T> : PanelBuilder
{
   internal PanelBuilder(Panel<T> panel, UserInfo user, List<object> sharedRoot = null, WebTerminal session = null) : base(panel, user, sharedRoot, session) { }

   /// <summary>
   /// Takes any Panel, but Exit casts it to Panel&lt;T&gt;, so calling Exit on a builder made over
   /// some other panel throws InvalidCastException.
   /// </summary>
   public PanelBuilder(Panel panel) : base(panel)
   {
   }

   /// <summary>关闭面板并把 <paramref name="val"/> 返回给调用方。</summary>
   public void Exit(T val) => ((Panel<T>)Panel).Exit(val);

   public new delegate void PanelHandler(PanelBuilder<T> pb);
}

/// <summary>
/// 面板 builder（即时模式）：handler 每个渲染 pass 拿到一个新的 builder，按调用顺序往 RootWidgets 里加组件。
/// 组件 id 取自调用处的文件名和行号，所以同一行代码在各 pass 之间得到同一 id；客户端按 id 回传事件。
/// </summary>
public class PanelBuilder
{
   public delegate void PanelHandler(PanelBuilder pb);

   public Panel Panel { get; }
   public UserInfo User { get; }
   /// <summary>本会话（pass 无会话时为 null）。</summary>
   public WebTerminal Session { get; }
   /// <summary>本 pass 的顶层组件，每个组件是带 "k"（种类）与 "id" 键的字典。</summary>
   public List<object> RootWidgets { get; }
   readonly Dictionary<string, int> idUses = new();

   internal PanelBuilder(Panel panel, UserInfo user, List<object> sharedRoot = null, WebTerminal session = null)
   {
      Panel = panel;
      User = user ?? new UserInfo();
      RootWidgets = sharedRoot ?? new List<object>();
      Session = session;
   }

   public PanelBuilder(Panel panel) : this(panel, new UserInfo()) { }

   /// <summary>Cache keys that end with this are dropped once the session stops receiving the panel.</summary>
   public static string SessionSuffix(int sessionId) => "@s" + sessionId;

   /// <summary>
   /// "bt:Program:12"; a second widget from the same line in one pass gets "#2", "#3", ...
   /// </summary>
   string NextId(string kind, string file, int line)
   {
      var id = $"{kind}:{Path.GetFileNameWithoutExtension(file)}:{line}";
      int n = idUses.TryGetValue(id, out var c) ? c + 1 : 1;
      idUses[id] = n;
      return n == 1 ? id : id + "#" + n;
   }

   Dictionary<string, object> Add(string kind, string file, int line)
   {
      var w = new Dictionary<string, object> { ["k"] = kind, ["id"] = NextId(kind, file, line) };
      RootWidgets.Add(w);
      return w;
   }

   /// <summary>Takes the oldest event of this pass for the widget, so each event acts once.</summary>
   bool TakeEvent(string wid, out Panel.PanelEvent evt)
   {
      evt = default;
      var events = Panel.passEvents;
      if (events == null || !events.TryGetValue(wid, out var list) || list.Count == 0) return false;
      evt = list[0];
      list.RemoveAt(0);
      if (list.Count == 0) events.Remove(wid);
      return true;
   }

   public void Label(string text, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => Add("lb", file, line)["text"] = text;

   public void Separator([CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => Add("sep", file, line);

   /// <summary>
   /// 按钮，本 pass 收到它的点击时返回 true。用户权限低于 <paramref name="displayRole"/> 时不显示；
   /// 低于 <paramref name="enableRole"/> 时显示为禁用，且其事件被丢弃。
   /// </summary>
   public bool Button(string text, string shortcut = "", string hint = "", bool disabled = false,
      Role displayRole = Role.Viewer, Role enableRole = Role.Operator,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
   {
      if (User.Role < displayRole) return false;
      var w = Add("bt", file, line);
      var id = (string)w["id"];
      bool off = disabled || User.Role < enableRole;
      w["text"] = text; w["shortcut"] = shortcut; w["hint"] = hint; w["disabled"] = off;
      Panel.widgetEnableRole[id] = enableRole;
      return TakeEvent(id, out _) && !off;
   }

   /// <summary>带下拉菜单的按钮：事件 kind "menu" 的 val 为菜单项 id，其余事件为按钮本身的点击。</summary>
   public void PopMenuButton(string text, MenuItem[] menu, Action clickBtn = null,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
   {
      var w = Add("popmenu", file, line);
      w["text"] = text; w["menu"] = MenuTree(menu);
      while (TakeEvent((string)w["id"], out var e))
         if (e.Kind == "menu") FindMenu(menu, e.Val.ToString())?.OnClick?.Invoke();
         else clickBtn?.Invoke();
   }

   /// <summary>菜单栏：事件的 val 为被点菜单项的 id。</summary>
   public void MenuBar(List<MenuItem> menu, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
   {
      var w = Add("menubar", file, line);
      w["menu"] = MenuTree(menu);
      while (TakeEvent((string)w["id"], out var e)) FindMenu(menu, e.Val.ToString())?.OnClick?.Invoke();
   }

   /// <summary>客户端本 pass 请求关闭面板（"__panel" 上的 close 事件）。</summary>
   public bool Closing()
   {
      var events = Panel.passEvents;
      if (events == null || !events.TryGetValue("__panel", out var list)) return false;
      int i = list.FindIndex(e => e.Kind == "close");
      if (i < 0) return false;
      list.RemoveAt(i);
      return true;
   }

   /// <summary>
   /// After the event pass: records the pass's widget ids and reports events no widget took.
   /// </summary>
   internal void DiagnosePass()
   {
      Panel.lastPassWids = RootWidgets.OfType<Dictionary<string, object>>().Select(w => w["id"] as string).ToHashSet();
      foreach (var (wid, list) in Panel.passEvents ?? new())
         if (list.Count > 0)
            FvDebug.Note($"panel {Panel.ID}: {list.Count} event(s) for '{wid}' not taken by any widget");
   }

   /// <summary>菜单的线上形式：每项 {id, text[, items]}，id 为下标路径，如 "1.0"。</summary>
   internal static List<object> MenuTree(IEnumerable<MenuItem> menu, string prefix = "")
      => (menu ?? []).Select((m, i) =>
      {
         var d = new Dictionary<string, object> { ["id"] = prefix + i, ["text"] = m.Text };
         if (m.SubItems != null) d["items"] = MenuTree(m.SubItems, prefix + i + ".");
         return (object)d;
      }).ToList();

   /// <summary>按 MenuTree 的 id 找菜单项；找不到为 null。</summary>
   internal static MenuItem FindMenu(IEnumerable<MenuItem> menu, string id)
   {
      MenuItem found = null;
      foreach (var part in (id ?? "").Split('.'))
      {
         var list = (found == null ? menu : found.SubItems)?.ToList();
         if (list == null || !int.TryParse(part, out int i) || i < 0 || i >= list.Count) return null;
         found = list[i];
      }
      return found;
   }
}

/// <summary>菜单项：文字、点击动作与子菜单。</summary>
public class MenuItem
{
   public string Text { get; set; } = "";
   public Action OnClick { get; set; }
   public List<MenuItem> SubItems { get; set; }
}
