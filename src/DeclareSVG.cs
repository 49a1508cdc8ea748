/*
 * Declares an SVG prop whose op carries the prop's Name and raw SVG text, and a three-way vertical
 * text alignment.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace FairyView;

public class DeclareSVG : SceneProp
{
    public string? SvgContent;

    internal override Dictionary<string, object> ToOp() =>
        new() { ["op"] = "svg", ["name"] = Name, ["content"] = SvgContent! };
}

public enum TextVerticalAlignment
{
    Up = 0,
    Middle = 1,
    Down = 2,
}
