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

   public delegate void PanelHandler(PanelBuilder<T> pb);
}
