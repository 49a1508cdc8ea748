using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FairyView.Auth;

/// <summary>User accounts. Stored in accounts.json: [{"name":"user1","pass":"x","role":"operator"}].
/// Passwords are taken as sha256 hex and kept salted and stretched (PBKDF2) over that hex.
/// Without any accounts, no login succeeds.</summary>
public static class Accounts
{
    public class Account
    {
        public string Name { get; set; }
        public string PassHash { get; set; }
        public Role Role { get; set; } = Role.Operator;
    }

    static readonly List<Account> accounts = new List<Account>();
    static readonly ConcurrentDictionary<string, UserInfo> tokens = new ConcurrentDictionary<string, UserInfo>();

    public static bool AnonymousMode { get { lock (accounts) return accounts.Count == 0; } }

    /// <summary>sha256 hex of a password string.</summary>
    public static string Hash(string password)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).ToLowerInvariant();
    }

    /// <summary>"salt hex:PBKDF2 hex" of a sha256 hex, as an account keeps it; a fresh random
    /// salt when none is given.</summary>
    static string Stretch(string sha256Hex, byte[] salt = null)
    {
        salt ??= RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":"
            + Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(sha256Hex ?? "", salt, 600_000, HashAlgorithmName.SHA256, 32));
    }

    /// <summary>Add or replace a user; the password is hashed here.</summary>
    public static void AddUser(string name, string password, Role role)
    {
        lock (accounts)
        {
            accounts.RemoveAll(a => a.Name == name);
            accounts.Add(new Account { Name = name, PassHash = Stretch(Hash(password)), Role = role });
        }
    }

    /// <summary>Load accounts from a JSON file. Each entry may give "pass" (hashed here) or
    /// "passHash" (already a sha256 hex). No-op if the file doesn't exist.</summary>
    public static void LoadFromFile(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            lock (accounts)
            {
                accounts.Clear();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var a = new Account
                    {
                        Name = el.GetProperty("name").GetString(),
                        PassHash = Stretch(el.TryGetProperty("passHash", out var ph)
                            ? ph.GetString()?.ToLowerInvariant()
                            : Hash(el.GetProperty("pass").GetString())),
                    };
                    if (el.TryGetProperty("role", out var r) && Enum.TryParse<Role>(r.GetString(), true, out var role))
                        a.Role = role;
                    accounts.Add(a);
                }
            }
            Console.WriteLine($"[FairyView] loaded {accounts.Count} account(s) from {path}");
        }
        catch (Exception e)
        {
            Console.WriteLine("[FairyView] load accounts failed: " + e.Message);
        }
    }

    /// <summary>Returns true + a fresh random token on success. If the server has no
    /// accounts, no login is accepted.</summary>
    public static bool TryLogin(string user, string pass, out UserInfo info, out string token)
    {
        info = null; token = null;
        Account a;
        lock (accounts) a = accounts.FirstOrDefault(x => x.Name == user);
        if (a == null || a.PassHash != Stretch(Hash(pass), Convert.FromHexString(a.PassHash.Split(':')[0]))) return false;
        info = new UserInfo { Name = a.Name, Role = a.Role, IsAnonymous = false };
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = info;
        return true;
    }

    public static bool TryToken(string token, out UserInfo info) => tokens.TryGetValue(token ?? "", out info);

    public static void Logout(string token) { tokens.TryRemove(token ?? "", out _); }
}
