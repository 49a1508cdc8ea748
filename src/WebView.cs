/*
 * Reads library and host version strings from assembly attributes, and switches the UI theme of
 * one browser session by posting a JSON "scene" message with one theme op to every connection in
 * that session's group. ThemeRegistry maps theme modes to and from their wire names.
 */
using System.Reflection;
using FairyView.Protocol;

namespace FairyView;

/// <summary>FairyView 库/包的版本与宿主程序版本</summary>
public static class BuildInfo
{
    private static string Read(System.Reflection.Assembly? asm)
    {
        // The informational version is preferred and trimmed. Otherwise the assembly version is
        // used, and with no assembly at all, such as a missing entry assembly, the result is
        // "0.0.0".
        var raw = asm?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(raw)) return raw.Trim();
        return asm?.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>库/包版本（InformationalVersion 即 NuGet 包版本）</summary>
    public static string FairyViewVersion { get; } = Read(typeof(BuildInfo).Assembly);
    /// <summary>宿主程序版本</summary>
    public static string HostVersion { get; } = Read(System.Reflection.Assembly.GetEntryAssembly());
}

/// <summary>网页端 UI 主题（明/暗两套）</summary>
public enum ThemeMode
{
    /// <summary>亮色（默认）</summary>
    Light = 0,
    /// <summary>暗色</summary>
    Dark = 1,
}

/// <summary>对一个网页会话切换 UI 主题。只作用于指定的网页会话及其同组连接。</summary>
public class SetTheme : SceneApi
{
    /// <summary>以指定主题模式构造</summary>
    public SetTheme(ThemeMode mode) => Mode = mode;

    /// <summary>主题模式</summary>
    public ThemeMode Mode { get; set; }

    /// <summary>
    /// Any mode other than Dark is sent as "light".
    /// </summary>
    internal override Dictionary<string, object?> ToOp() =>
        new() { ["op"] = "theme", ["mode"] = ThemeRegistry.Name(Mode) };

    /// <summary>把主题切换发给指定浏览器会话（WebTerminal）所在组的各连接。</summary>
    public void IssueToTerminal(Terminal terminal)
    {
        // Only a web session has a group to send to, so any other terminal throws.
        if (terminal is not WebTerminal t) throw new ArgumentException("SetTheme 必须指定浏览器会话（WebTerminal）。主题按会话独立，不能广播给其他用户。", nameof(terminal));
        var payload = Wire.Msg("scene");
        payload["ops"] = new List<object?> { ToOp() };
        // Serialized once, and the same text is posted to each connection in the group.
        var json = Wire.Ser(payload);
        foreach (var x in t.Group) x.PostText(json);
    }
}

/// <summary>主题模式与其字符串名的对应。</summary>
internal static class ThemeRegistry
{
    public static string Name(ThemeMode mode) => mode switch { ThemeMode.Dark => "dark", _ => "light" };
    public static bool TryParse(string? s, out ThemeMode mode)
    {
        // Matching is exact and case-sensitive; an unknown or null name sets Light and returns
        // false.
        switch (s) { case "dark": mode = ThemeMode.Dark; return true; case "light": mode = ThemeMode.Light; return true; default: mode = ThemeMode.Light; return false; }
    }
}
