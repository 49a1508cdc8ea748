/*
 * Holds a thread-safe map from URL prefix to local directory for the file server. Trailing slashes
 * are trimmed, so img/ and img share one key, and a later call replaces the earlier directory.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;


namespace FairyView;

public static class LeastServer
{
    // prefix → host directory.
    internal static readonly ConcurrentDictionary<string, string> ExtraDirs = new();
    public static void AddServingFiles(string prefix, string localDir)
        => ExtraDirs[prefix.TrimEnd('/')] = localDir;
}
