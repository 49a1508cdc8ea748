using System.Runtime.CompilerServices;

namespace FairyView;

/// <summary>横栏专用 builder：只暴露横栏风格的控件（Label/Separator/Button/PopMenuButton/MenuBar），全部转交内部的 PanelBuilder。</summary>
public class ToolbarPanelBuilder(PanelBuilder pb)
{
   /// <summary>横栏上的一行文字（同 PanelBuilder.Label）。</summary>
   public void Label(string text, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => pb.Label(text, file, line);

   /// <summary>横栏分隔线（同 PanelBuilder.Separator）。</summary>
   public void Separator([CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => pb.Separator(file, line);

   /// <summary>横栏按钮；shortcut/hint/disabled 同 PanelBuilder.Button。</summary>
   public bool Button(string text, string shortcut = "", string hint = "", bool disabled = false,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => pb.Button(text, shortcut, hint, disabled, Role.Operator, Role.Operator, file, line);

   /// <summary>横栏菜单按钮：点开 <paramref name="menu"/> 下拉菜单；clickBtn 为按钮本身的点击回调（可空）。</summary>
   public void PopMenuButton(string text, MenuItem[] menu, Action clickBtn = null,
      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => pb.PopMenuButton(text, menu, clickBtn, file, line);

   /// <summary>横栏里的菜单栏（同 PanelBuilder.MenuBar）。</summary>
   public void MenuBar(List<MenuItem> menu, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
      => pb.MenuBar(menu, file, line);
}
