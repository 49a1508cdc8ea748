/*
 * Tracks interactive scene operations that run in a browser viewport and routes client replies
 * back to them. Each operation gets an OpID when it is created. StartOn binds it to a root
 * WebTerminal and to that root's active session for the viewport, registers it, and posts a
 * "start" message carrying any states buffered before start. OpRegistry keeps two maps: Ops, by
 * OpID, is used to deliver client messages, and ActiveByTarget, by (root ID, viewport name), keeps
 * one operation per layer by preempting the older one. Session and viewport lifecycle events
 * migrate operations to another session, re-key them or drop them. End, finish and cancel remove
 * operations from the registry.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using FairyView.Protocol;

namespace FairyView;

/// <summary>所有可发往客户端的场景交互操作（跨泛型类型的统一句柄）。</summary>
public abstract class CSceneUIOperation : SceneApi
{
   /// <summary>
   /// Taken from Ids.NextOp when the operation is created; it keys Ops and tags every wsop message
   /// sent to the client.
   /// </summary>
   public readonly int OpID = Ids.NextOp();
   /// <summary>发起方所在的根会话；注册表以它的 ID 与 ViewportName 为键。</summary>
   public WebTerminal Session { get; internal set; }
   /// <summary>交互目标会话：操作消息发往此会话，Dispatch 只接受它发回的回执。</summary>
   public WebTerminal Target { get; internal set; }
   /// <summary>操作作用的 viewport 名，start 时随 spec 下发，客户端按名解析目标层。</summary>
   public string ViewportName { get; internal set; }
   /// <summary>
   /// Receives client replies that Dispatch has already matched to this OpID and filtered by
   /// Target.
   /// </summary>
   internal abstract void OnClientMessage(string kind, JsonElement data, WebTerminal from);
   /// <summary>被抢占或被丢弃时由 OpRegistry 调用：触发 Terminated（不再通知客户端）。</summary>
   internal abstract void FireTerminated();

   internal abstract void MigrateTo(WebTerminal newTarget);
}

/// <summary>在跑场景操作的注册表：按 OpID 路由客户端回执，并按 (根会话 ID, viewport 名) 保证同层只有一个活动操作。</summary>
internal static class OpRegistry
{
   /// <summary>
   /// Maps OpID to a registered operation; an operation that is absent here can no longer receive
   /// client messages.
   /// </summary>
   public static readonly ConcurrentDictionary<int, CSceneUIOperation> Ops = new();
   /// <summary>key=(根会话 ID, viewport 名)，值=该层活动操作。</summary>
   private static readonly ConcurrentDictionary<(int rootId, string name), CSceneUIOperation> ActiveByTarget = new();

   /// <summary>分发：按 id 找操作并投递；操作已有 Target 时只接受来自该会话的消息。</summary>
   public static void Dispatch(int opId, string kind, JsonElement data, WebTerminal from)
   {
      CSceneUIOperation op;
      if (!Ops.TryGetValue(opId, out op)) return;   // 未知操作：丢弃
      // Before a target is set any session's reply is accepted. After a migration, late replies
      // from the old target are ignored.
      if (op.Target != null && op.Target != from) return;
      op.OnClientMessage(kind, data, from);
   }

   /// <summary>注册操作；同一 (会话, 层) 上已有别的操作则先把它移除并触发其 Terminated（抢占）。</summary>
   public static void Register(CSceneUIOperation op)
   {
      // Session must already be set, which StartOn does before it calls Register.
      var key = (op.Session.ID, op.ViewportName);
      // Registering the same operation again preempts nothing. A preempted operation leaves Ops
      // before its Terminated runs, so replies from its client are dropped; no end message is
      // posted to that client here.
      if (ActiveByTarget.TryRemove(key, out var prev) && prev != op)
      {
         Ops.TryRemove(prev.OpID, out _);
         prev.FireTerminated();
      }

      Ops[op.OpID] = op;
      ActiveByTarget[key] = op;
   }

   /// <summary>从注册表移除操作；层槽只在仍指向它时才清掉。</summary>
   public static void Unregister(CSceneUIOperation op)
   {
      Ops.TryRemove(op.OpID, out _);
      // An operation that never started has no Session and holds no layer slot, so removing it
      // from Ops is enough.
      if (op.Session == null) return;
      var k = (op.Session.ID, op.ViewportName);
      // Clears the slot only if it still points to this operation, so ending an operation that was
      // preempted does not evict the one that replaced it.
      ActiveByTarget.TryRemove(new KeyValuePair<(int, string), CSceneUIOperation>(k, op));
   }

   /// <summary>把操作踢出注册表并触发 Terminated。</summary>
   private static void Drop((int rootId, string name) key)
   {
      // If the slot is already empty, such as after Register or Unregister, nothing fires, so this
      // path does not terminate an operation twice.
      if (!ActiveByTarget.TryRemove(key, out var op)) return;
      Ops.TryRemove(op.OpID, out _);
      op.FireTerminated();   // 先摘 Ops 再回调:回调里再 End() 查不到、不重复回收
   }

   /// <summary>某会话接管了根下的 viewport：把挂在该层的在跑操作迁到新目标会话。</summary>
   public static void OnViewportTaken(WebTerminal root, string viewportName, WebTerminal newTarget)
   {
      if (root == null || string.IsNullOrEmpty(viewportName) || newTarget == null) return;
      // Uses root.Root.ID, so a non-root session passed as root still maps to its root's slot.
      // Nothing happens if the operation already targets newTarget.
      if (ActiveByTarget.TryGetValue((root.Root.ID, viewportName), out var op) && op.Target != newTarget) op.MigrateTo(newTarget);
   }

   /// <summary>浏览器会话关闭：以它为根的操作直接丢弃；以它为目标的操作迁到发起方当前的活动会话，发起方已失效则丢弃。</summary>
   public static void OnSessionClosed(WebTerminal session)
   {
      // Iterates over a snapshot, so Drop and MigrateTo can change the map during the loop.
      foreach (var e in ActiveByTarget.ToArray())
      {
         var op = e.Value;
         if (e.Key.rootId == session.ID)
            Drop(e.Key);
         else if (op.Target == session)
         {
            var newTarget = op.Session;
            // For example, an operation rooted at A with target B: closing A drops it, and closing
            // B moves it to A.ActiveSessionFor(name). If that lookup gives null, MigrateTo returns
            // early and Target stays B.
            if (newTarget == null || !newTarget.Alive) Drop(e.Key);
            else op.MigrateTo(newTarget.ActiveSessionFor(op.ViewportName));
         }
      }
   }

   /// <summary>根会话被替换：挂在旧根、目标仍存活且不是旧根本身的操作改挂到新根（同一 OpID）。</summary>
   public static void OnRootReplaced(WebTerminal oldRoot, WebTerminal newRoot)
   {
      foreach (var e in ActiveByTarget.ToArray())
      {
         if (e.Key.rootId != oldRoot.ID) continue;
         var op = e.Value;
         // Operations whose target is the old root itself, or a dead session, keep the old key.
         if (op.Target == null || op.Target == oldRoot || !op.Target.Alive) continue;
         if (!ActiveByTarget.TryRemove(e.Key, out _)) continue;   // 已被别处移除则跳过
         // OpID and the Ops entry do not change; only the layer key and Session move to the new
         // root.
         op.Session = newRoot;
         ActiveByTarget[(newRoot.ID, e.Key.name)] = op;
      }
   }

   /// <summary>某层 viewport 被关闭：终止挂在该层的在跑操作；owner 为浏览器会话时只处理它所在根下的操作。</summary>
   public static void OnViewportClosed(string viewportName, Terminal owner)
   {
      foreach (var e in ActiveByTarget.ToArray())
      {
         if (e.Key.name != viewportName) continue;
         // An owner that is not a WebTerminal, such as the server terminal, closes that viewport
         // name under every root.
         var ws = owner as WebTerminal;
      if (ws != null && e.Key.rootId != ws.Root.ID) continue;   // 非本会话层不动
         Drop(e.Key);
      }
   }
}

/// <summary>带结果类型的场景交互操作：start/state/end 发往目标会话，客户端回执经 OpRegistry 分发到 OnClientMessage。</summary>
public abstract class SceneUIOperation<T> : CSceneUIOperation
{
   /// <summary>客户端送回反馈时调用，参数为按操作种类解析出的结果。</summary>
   public Action<T, SceneUIOperation<T>> Feedback;

   /// <summary>操作被取消、抢占或丢弃时调用。</summary>
   public Action Terminated;

   /// <summary>客户端回 finish 时调用（在最终 Feedback 与注销之后）。</summary>
   public Action Finished;

   /// <summary>
   /// False until StartOn has registered the operation; while false, states are only buffered and
   /// End sends no "end".
   /// </summary>
   private bool started;
   /// <summary>
   /// Every state passed to SendOpState is appended here, in order, for the start spec and for
   /// migration replay.
   /// </summary>
   private protected readonly List<Dictionary<string, object>> pendingStates = new();
   private readonly object statesLock = new();

   /// <summary>把客户端送回的 data 载荷解析为结果。</summary>
   internal abstract T ParseFeedback(JsonElement data);

   public virtual string Name { get; set; }

   public Terminal Terminal { get; internal set; }

   /// <summary>在浏览器会话 <paramref name="t"/> 的 <paramref name="viewportName"/> 层启动操作；已积累的状态随 start 一并下发。</summary>
   internal void StartOn(string viewportName, Terminal t)
   {
      // Also throws for a null t, since the pattern match fails.
      if (t is not WebTerminal ws) throw new InvalidOperationException(
         "交互操作不可广播，必须绑定单个浏览器会话（WebTerminal）：面板 handler 内 vp.Start(op) 自动绑定当前事件会话；handler 之外请显式传入目标会话（如先前记下的 pb.Session）。");
      this.Terminal = ws.Root;
      Session = ws.Root;
      // Terminal and Session hold the root, while Target is whichever session under that root
      // currently shows the viewport; messages go to Target.
      Target = ws.Root.ActiveSessionFor(viewportName);
      ViewportName = viewportName;   // 随 spec.viewport 下发，客户端按名解析目标层
      // The spec is built before Register, and started is set only after registration, which may
      // fire the replaced operation's Terminated.
      var spec = ToOp();
      OpRegistry.Register(this);   // 含抢占旧操作
      started = true;
      spec["viewport"] = viewportName;
      List<Dictionary<string, object>> states;
      // Copies under the lock and sends every buffered state uncompacted, unlike MigrateTo.
      lock (statesLock) states = pendingStates.ToList();
      if (states.Count > 0) spec["states"] = states;
      Target.PostText(Wire.Ser(StartMsg(spec)));
   }

   private Dictionary<string, object> StartMsg(Dictionary<string, object> spec)
   {
      var m = Wire.Msg("wsop");
      m["kind"] = "start";
      m["op"] = OpID;
      m["name"] = Name;
      m["spec"] = spec;
      return m;
   }

   /// <summary>把操作迁到 newTarget：已启动时先向仍存活的旧目标发 end，再向新目标发 start（带压缩后的状态）。</summary>
   internal override void MigrateTo(WebTerminal newTarget)
   {
      // Target is updated even before start. If the operation has not started, or the target is
      // unchanged, no message is sent.
      if (newTarget == null) return;
      var old = Target;
      Target = newTarget;
      if (!started || old == newTarget) return;
      // A dead old target gets no "end"; the new one gets a full "start" with the same OpID.
      if (old != null && old.Alive)
      {
         var endMsg = Wire.Msg("wsop");
         endMsg["kind"] = "end";
         endMsg["op"] = OpID;
         old.PostText(Wire.Ser(endMsg));
      }
      var spec = ToOp();
      spec["viewport"] = ViewportName;   // 迁走的操作换边后同样按名解析目标层
      List<Dictionary<string, object>> states;
      // Compacts a copy, so pendingStates keeps full history for later migrations.
      lock (statesLock) states = CompactStates(pendingStates);
      AugmentMigration(spec, states);
      if (states.Count > 0) spec["states"] = states;
      newTarget.PostText(Wire.Ser(StartMsg(spec)));
   }

   private static List<Dictionary<string, object>> CompactStates(List<Dictionary<string, object>> all)
   {
      var keep = new List<Dictionary<string, object>>();   // 同键状态只留最后一条
      var taken = new HashSet<string>();
      for (var i = all.Count - 1; i >= 0; i--)
      {
         var op = all[i];
         // Only selmode and setsel (one slot each) and selectable or subselectable (one slot per
         // "name") are deduplicated; any other op gets a null key and is always kept.
         var key = ((op.TryGetValue("op", out var n) ? n as string : null) switch
         {
            "selmode" => "selmode", "setsel" => "setsel",
            "selectable" => "selectable:" + (op.TryGetValue("name", out var nm) ? nm : ""),
            "subselectable" => "subselectable:" + (op.TryGetValue("name", out var sn) ? sn : ""),
            _ => null,
         });
         if (key != null && !taken.Add(key)) continue;   // 较早的同键状态丢弃
         keep.Add(op);
      }
      // The list was built newest first, so reversing it restores the original order of the
      // survivors. For example, [selmode A, selectable x, selmode B, selectable y, selectable x']
      // becomes [selmode B, selectable y, selectable x'].
      keep.Reverse();
      return keep;
   }

   /// <summary>迁移时补充 spec 与待重放状态的钩子。</summary>
   private protected virtual void AugmentMigration(Dictionary<string, object> spec, List<Dictionary<string, object>> states) { }

   /// <summary>终止操作：移出注册表，已启动时向目标会话发 end。</summary>
   public void End()
   {
      // Unregisters whether or not the operation started; "end" is posted only after a start and
      // only when Target is set.
      OpRegistry.Unregister(this);
      if (started)
      {
         var endMsg = Wire.Msg("wsop");
         endMsg["kind"] = "end";
         endMsg["op"] = OpID;
         Target?.PostText(Wire.Ser(endMsg));
      }
   }

   /// <summary>向客户端变更操作状态。</summary>
   public void ChangeState(SceneUIState state) => SendOpState(state.ToOp());

   /// <summary>记下状态（供迁移重放），已启动时立即发给目标会话。</summary>
   private protected void SendOpState(Dictionary<string, object> op)
   {
      // Buffered even before start, so states set before StartOn reach the client inside the start
      // spec.
      lock (statesLock) pendingStates.Add(op);
      if (!started) return;
      var s = Wire.Msg("wsop");
      s["kind"] = "state";
      s["op"] = OpID;
      s["spec"] = op;
      Target?.PostText(Wire.Ser(s));
   }

   /// <summary>最后一条 op 名为 <paramref name="opName"/> 的状态下标，没有则 -1。</summary>
   private protected int LastStateIndex(string opName)
   {
      // Scans newest first, so the index points to the latest state with that op name, or -1.
      lock (statesLock) for (var i = pendingStates.Count - 1; i >= 0; i--) if (pendingStates[i].TryGetValue("op", out var n) && n as string == opName) return i;
      return -1;
   }

   /// <summary>
   /// Read under the same lock as writers, so the count matches the list at that moment.
   /// </summary>
   private protected int StateCount { get { lock (statesLock) return pendingStates.Count; } }

   /// <summary>处理客户端回执。kind: "feedback" 结果回调 | "finish" 带对象/数组载荷时先回调结果，再注销并触发 Finished | "cancel" 注销并触发 Terminated。</summary>
   internal override void OnClientMessage(string kind, JsonElement data, WebTerminal from)
   {
      // An exception from ParseFeedback or from a callback is only logged, so it never reaches
      // Dispatch's caller.
      try
      {
         switch (kind)
         {
            case "feedback":
               Feedback?.Invoke(ParseFeedback(data), this);
               break;
            case "finish":
               // Feedback is skipped for a finish whose data is not an object or an array. No
               // "end" is posted on finish or cancel because the client began them, and kinds
               // other than these three are ignored.
               if (data.ValueKind is JsonValueKind.Object or JsonValueKind.Array) Feedback?.Invoke(ParseFeedback(data), this);
               OpRegistry.Unregister(this);
               Finished?.Invoke();
               break;
            case "cancel":
               OpRegistry.Unregister(this);
               Terminated?.Invoke();
               break;
         }
      }
      catch (Exception ex)
      {
         Console.WriteLine($"[FairyView] wsop {OpID} callback: {ex}");
      }
   }

   /// <summary>触发 Terminated，回调异常只记录。</summary>
   internal override void FireTerminated()
   {
      // Preemption and Drop call this after removing the operation, so a throwing handler cannot
      // disturb the registry loops.
      try { Terminated?.Invoke(); } catch (Exception ex) { Console.WriteLine($"[FairyView] wsop {OpID} Terminated: {ex}"); }
   }
}
