using System;
using System.Collections.Concurrent;
using System.Linq;
using FairyView.Protocol;

namespace FairyView.Auth;

/// <summary>Edit locks. A panel is locked either as a whole or per widget, so that
/// two sessions don't edit the same thing at once; the current holders are
/// broadcast to the panel. A lock expires after <see cref="IdleTimeout"/> of
/// inactivity or when its owner is no longer alive, so nobody gets permanently stuck.</summary>
public static class LockManager
{
    /// <summary>Raised by <see cref="LogAudit"/> for lock events; exceptions
    /// thrown by handlers are ignored.</summary>
    public static event Action<string, string, string> Audit;   // user, widget (""=panel), action

    internal static void LogAudit(string user, string widget, string action)
    {
        try { Audit?.Invoke(user, widget, action); } catch { }
    }

    class Entry
    {
        public WebTerminal Owner;
        public DateTime LastTouch;
        public Panel Panel;
    }

    /// <summary>Lock key is the panel ID alone when the panel uses panel-wide
    /// exclusivity ('exclusiveScope'), otherwise panel/widget.</summary>
    static string KeyOf(Panel panel, string wid) =>
        panel.exclusiveScope ? $"p{panel.ID}" : $"p{panel.ID}/{wid}";

    static readonly ConcurrentDictionary<string, Entry> locks = new ConcurrentDictionary<string, Entry>();

    public static TimeSpan IdleTimeout = TimeSpan.FromSeconds(5);

    static bool SameHolder(WebTerminal owner, WebTerminal session) =>
        ReferenceEquals(owner, session) || owner.SameGroup(session);

    /// <summary>Non-acquiring permission check.</summary>
    public static bool MayOperate(Panel panel, string wid, WebTerminal session)
    {
        string key = KeyOf(panel, wid);
        if (!locks.TryGetValue(key, out var e)) return true;        // free
        if (SameHolder(e.Owner, session) || !e.Owner.Alive || DateTime.UtcNow - e.LastTouch > IdleTimeout) return true;  // mine / stale / expired
        return false;
    }

    /// <summary>Refresh the idle timer if the session owns the lock.</summary>
    public static void Touch(Panel panel, string wid, WebTerminal session)
    {
        string key = KeyOf(panel, wid);
        if (locks.TryGetValue(key, out var e))
            if (ReferenceEquals(e.Owner, session)) e.LastTouch = DateTime.UtcNow;
    }
    public static bool Acquire(Panel panel, string wid, WebTerminal session)
    {
        string key = KeyOf(panel, wid);
        var e = locks.GetOrAdd(key, _ => new Entry { Owner = session, LastTouch = DateTime.UtcNow, Panel = panel });
        lock (e)
        {
            if (!SameHolder(e.Owner, session) && e.Owner.Alive && DateTime.UtcNow - e.LastTouch <= IdleTimeout)
                return false;
            e.Owner = session; e.LastTouch = DateTime.UtcNow;
        }
        BroadcastLocks(panel);
        return true;
    }

    public static void Release(Panel panel, string wid, WebTerminal session)
    {
        string key = KeyOf(panel, wid);
        if (locks.TryGetValue(key, out var e) && ReferenceEquals(e.Owner, session))
        {
            locks.TryRemove(key, out _);
            BroadcastLocks(panel);
        }
    }

    public static void ReleaseAll(WebTerminal session)
    {
        var panels = new HashSet<Panel>();
        foreach (var kv in locks.Where(kv => ReferenceEquals(kv.Value.Owner, session)).ToArray())
            if (locks.TryRemove(kv.Key, out _)) panels.Add(kv.Value.Panel);
        // Once per panel, however many of its widgets the session held.
        foreach (var p in panels) BroadcastLocks(p);
    }

    static void BroadcastLocks(Panel panel)
    {
        string prefix = "p" + panel.ID;
        var items = locks.Where(kv => kv.Key == prefix || kv.Key.StartsWith(prefix + "/"))
            .Where(kv => kv.Value.Owner.Alive && DateTime.UtcNow - kv.Value.LastTouch <= IdleTimeout)
            .Select(kv => new { key = kv.Key, user = kv.Value.Owner.User.Name, sid = kv.Value.Owner.ID }).ToList();
        var m = Wire.Msg("locks");
        m["panel"] = panel.ID; m["items"] = items;
        panel.Terminal.PostText(Wire.Ser(m), null);
    }
}
