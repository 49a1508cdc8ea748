using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace FairyView.Protocol;

/// <summary>Content-addressed, reference-counted blob cache, server-owned.
/// Identical payloads are stored once. Owners pin blobs via <see cref="AddRef"/>
/// and unpin them via <see cref="Release"/>. An unreferenced blob is NOT deleted
/// at once: it gets a grace period (<see cref="GraceMs"/>) so a client that is
/// reconnecting can still fetch it; a byte budget evicts the oldest
/// unreferenced entries early under memory pressure and a background sweep
/// reclaims everything past its grace period.</summary>
public static class BlobStore
{
    /// <summary>How long an unreferenced blob survives (30s default).</summary>
    public static int GraceMs = 30000;

    /// <summary>Upper bound on unreferenced bytes retained even before grace
    /// expiry (default 64 MiB); beyond this, the oldest unreferenced blobs are
    /// dropped regardless of grace.</summary>
    public static long GraceBudgetBytes = 64L << 20;

    sealed class Entry { public byte[] Data; public int Refs; public long UnrefSinceMs; }

    static readonly Dictionary<string, Entry> blobs = new Dictionary<string, Entry>();
    static readonly object sync = new object();
    static long totalBytes;
    static long unrefBytes;
    static long lastSweepMs;

    // Minimum time a blob must have been unreferenced before the byte budget
    // may evict it, so a just-released blob is not dropped while still in use.
    const int MinAgeForBudgetEvictMs = 2000;
    const int SweepIntervalMs = 1000;
    static readonly Timer sweepTimer = new Timer(_ => { lock (sync) SweepLocked(Environment.TickCount64); }, null,
        10000, 10000);

    /// <summary>Count currently retained, including pinned blobs.</summary>
    public static int Count { get { lock (sync) return blobs.Count; } }

    /// <summary>Compressed bytes retained.</summary>
    public static long TotalBytes { get { lock (sync) return totalBytes; } }

    /// <summary>Unreferenced bytes awaiting grace expiry or budget eviction.</summary>
    public static long UnrefBytes { get { lock (sync) return unrefBytes; } }

    /// <summary>Store raw bytes, deduplicated by their SHA-1 hash. Returns the hash.
    /// Starts unreferenced — callers must AddRef to pin the blob.</summary>
    public static string Put(byte[] raw)
    {
        string hash;
        using (var sha = SHA1.Create()) hash = Convert.ToHexString(sha.ComputeHash(raw));
        long now = Environment.TickCount64;
        lock (sync)
        {
            SweepLocked(now);
            if (!blobs.TryGetValue(hash, out var e))
            {
                byte[] comp;
                using (var ms = new MemoryStream())
                {
                    using (var zs = new DeflateStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                        zs.Write(raw, 0, raw.Length);
                    comp = ms.ToArray();
                }
                blobs[hash] = new Entry { Data = comp, Refs = 0, UnrefSinceMs = now };
                totalBytes += comp.Length;
                unrefBytes += comp.Length;
            }
            else if (e.Refs == 0) { e.UnrefSinceMs = now; }
        }
        return hash;
    }

    /// <summary>Take a reference (pinning).</summary>
    public static void AddRef(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return;
        lock (sync)
        {
            if (!blobs.TryGetValue(hash, out var e)) return;
            if (e.Refs++ == 0) unrefBytes -= e.Data.Length;
        }
    }

    /// <summary>Drop a reference; at zero the blob becomes eligible for
    /// grace-period retention and background eviction, but stays in the cache
    /// so a reconnecting client can still fetch it.</summary>
    public static void Release(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return;
        long now = Environment.TickCount64;
        lock (sync)
        {
            if (blobs.TryGetValue(hash, out var e) && e.Refs > 0 && --e.Refs == 0)
            {
                e.UnrefSinceMs = now;
                unrefBytes += e.Data.Length;
            }
            SweepLocked(now);
        }
    }

    /// <summary>Fetch deflated bytes for a hash. False if already evicted or
    /// never seen.</summary>
    public static bool TryGet(string hash, out byte[] deflated)
    {
        lock (sync)
        {
            if (blobs.TryGetValue(hash, out var e)) { deflated = e.Data; return true; }
            deflated = null; return false;
        }
    }

    /// <summary>Explicitly evict a blob regardless of grace.</summary>
    public static void Remove(string hash)
    {
        if (string.IsNullOrEmpty(hash)) return;
        lock (sync) RemoveLocked(hash);
    }

    static void RemoveLocked(string hash)
    {
        if (!blobs.Remove(hash, out var e)) return;
        totalBytes -= e.Data.Length;
        if (e.Refs == 0) unrefBytes -= e.Data.Length;
    }

    /// Grace expiry first, then byte budget. Throttled; also run opportunistically
    /// from Put/Release so caches stay bounded even without the background tick.
    static void SweepLocked(long now)
    {
        if (now - lastSweepMs < SweepIntervalMs) return;
        lastSweepMs = now;
        if (unrefBytes <= 0) return;
        List<string> expired = null;
        foreach (var kv in blobs)
        {
            var e = kv.Value;
            if (e.Refs == 0 && now - e.UnrefSinceMs > GraceMs)
                (expired ?? (expired = new List<string>())).Add(kv.Key);
        }
        if (expired != null) foreach (var h in expired) RemoveLocked(h);
        if (unrefBytes <= GraceBudgetBytes) return;
        var byAge = blobs
            .Where(kv => kv.Value.Refs == 0 &&
                now - kv.Value.UnrefSinceMs >= MinAgeForBudgetEvictMs)
            .OrderBy(kv => kv.Value.UnrefSinceMs).Select(kv => kv.Key).ToList();
        foreach (var h in byAge)
        {
            if (unrefBytes <= GraceBudgetBytes) break;
            RemoveLocked(h);
        }
    }
}
