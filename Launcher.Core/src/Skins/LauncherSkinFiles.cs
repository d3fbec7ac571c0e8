using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Launcher.Core.Accounts;
using Microsoft.Extensions.Logging;

namespace Launcher.Core.Skins;

// The launcher -> game skin hand-off, launcher half. On account selection the launcher takes the account's
// cached, already-cleaned skin from its local skins dir and hands it off into the game dir:
//   <gameDir>/pellatia/launcher-skin.png  -- the cached skin PNG byte-for-byte,
//   <gameDir>/pellatia/launcher-skin.json -- sidecar { "v":1, "username", "variant", "sha256", "updatedAt" }.
// Every write is atomic (temp-write then File.Move overwrite).
//
// NOT-APPLICABLE SELECTIONS (this launch carries NO custom skin reference): the launcher DELETES both
// launcher-skin.* files. The display-mode (OAuth) case is this same deletion.

/// <summary>
/// Persists per-account skins in the launcher's client store and hands them off into a game directory.
/// </summary>
public static class LauncherSkinFiles
{
    // Cleaned ingest PNGs are at most 24 KiB.
    public const int MaxPngBytes = 24576;

    /// <summary>
    /// The account key (PellaTiaAccountId, else Uuid) when it is FORMAT-SAFE for a
    /// skins/&lt;account_key&gt;.png|.json filename, else null: 1-64 ASCII [A-Za-z0-9_-]. ONLY such an account gets
    /// the launcher-skin.* hand-off.
    /// </summary>
    public static string? AccountKey(Account account)
    {
        // The Uuid is consulted only when PellaTiaAccountId is null; an empty PellaTiaAccountId
        // still yields null below rather than falling back.
        var key = account.PellaTiaAccountId ?? account.Uuid;
        if (string.IsNullOrEmpty(key) || key.Length > 64) return null;
        foreach (var c in key)
        {
            // ASCII ranges only, not char.IsLetterOrDigit, so accented or full-width letters are
            // rejected and the key stays a plain filename with no path separators or dots.
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9') && c != '-' && c != '_')
                return null;
        }
        return key;
    }

    /// <summary>
    /// Persists the account's CLEANED skin in the launcher's client store (one png + json sidecar pair per
    /// account key under <paramref name="skinsDir"/>).
    /// </summary>
    public static void SaveForAccount(string skinsDir, Account account, byte[] png, string variant, DateTimeOffset now)
    {
        var key = AccountKey(account);
        if (key is null) return; // No valid key: nothing is persistable.
        Directory.CreateDirectory(skinsDir);
        // The PNG is written before its sidecar, so a sidecar never names a body that was not yet
        // written.
        AtomicWrite(Path.Combine(skinsDir, key + ".png"), png);
        // Sidecar AFTER the PNG so the meta describes a body already in place.
        AtomicWrite(Path.Combine(skinsDir, key + ".json"), JsonSerializer.SerializeToUtf8Bytes(
            new { v = 1, username = account.Username, variant, sha256 = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(), updatedAt = now.ToUnixTimeMilliseconds() }));
    }

    /// <summary>Default skins dir (&lt;user profile&gt;/.pellatia/skins).</summary>
    public static string DefaultSkinsDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pellatia", "skins");

    /// <summary>
    /// Best-effort hand-off into <paramref name="gameDir"/>/pellatia/. NEVER throws — a failure logs and
    /// leaves the game to launch without a handed-off skin.
    /// </summary>
    /// <param name="skinsDir">The launcher's client skin store.</param>
    public static void HandOff(string skinsDir, string gameDir, Account account, ILogger? logger = null)
    {
        string? targetDir = null, targetPng = null, targetJson = null;
        try
        {
            targetDir = Path.Combine(gameDir, "pellatia");
            targetPng = Path.Combine(targetDir, "launcher-skin.png");
            targetJson = Path.Combine(targetDir, "launcher-skin.json");

            var key = AccountKey(account);
            // Microsoft accounts are checked before the key, so they never get a hand-off even
            // when their key is format-safe.
            if (account.AccountType == AccountType.Microsoft || key is null)
            {
                // Display mode (OAuth) and format-unsafe accounts are not-applicable selections: the
                // handed-off target is DELETED.
                DeleteTargets(targetDir, targetPng, targetJson);
                return;
            }

            var metaPath = Path.Combine(skinsDir, key + ".json");
            if (!File.Exists(metaPath))
            {
                DeleteTargets(targetDir, targetPng, targetJson);
                return;
            }

            // A malformed sidecar throws here and lands in the catch, which also deletes the
            // targets.
            using var meta = JsonDocument.Parse(File.ReadAllBytes(metaPath));
            var root = meta.RootElement;
            // The username must match ordinally, so a sidecar left under this key by another
            // username is rejected instead of handed off.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("v", out var v) || !v.TryGetInt32(out var sv) || sv != 1 ||
                !root.TryGetProperty("username", out var u) || u.ValueKind != JsonValueKind.String ||
                !string.Equals(u.GetString(), account.Username, StringComparison.Ordinal))
            {
                RejectSource(targetDir, targetPng, targetJson, logger);
                return;
            }

            // A cleared tombstone: the stale hand-off PNG is DELETED and a cleared marker written in its place.
            if (root.TryGetProperty("cleared", out var cl) && cl.ValueKind == JsonValueKind.True)
            {
                // The directory is created here even when it was absent, because the cleared
                // marker has to be written; DeleteTargets would skip a missing directory.
                Directory.CreateDirectory(targetDir);
                File.Delete(targetPng);
                AtomicWrite(targetJson, JsonSerializer.SerializeToUtf8Bytes(
                    new { v = 1, username = account.Username, cleared = true }));
                return;
            }

            var pngPath = Path.Combine(skinsDir, key + ".png");
            // The variant must say slim or classic — never a guess.
            if (!root.TryGetProperty("variant", out var vr) || vr.ValueKind != JsonValueKind.String ||
                (vr.GetString() is not ("classic" or "slim")) ||
                !root.TryGetProperty("sha256", out var sh) || sh.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("updatedAt", out var ua) || !ua.TryGetInt64(out var updatedAt) ||
                !File.Exists(pngPath) || new FileInfo(pngPath).Length > MaxPngBytes)
            {
                RejectSource(targetDir, targetPng, targetJson, logger);
                return;
            }

            var bytes = File.ReadAllBytes(pngPath);
            var sidecarSha = sh.GetString()!;
            // ToHexString yields uppercase while SaveForAccount stores lowercase, hence the
            // case-insensitive comparison below.
            var actualSha = Convert.ToHexString(SHA256.HashData(bytes));
            if (bytes.Length > MaxPngBytes ||
                !string.Equals(sidecarSha, actualSha, StringComparison.OrdinalIgnoreCase))
            {
                RejectSource(targetDir, targetPng, targetJson, logger);
                return;
            }

            var variant = vr.GetString()!;
            Directory.CreateDirectory(targetDir);
            // The PNG goes before the JSON so the game never sees a sidecar that points at an
            // older body.
            AtomicWrite(targetPng, bytes);
            AtomicWrite(targetJson, JsonSerializer.SerializeToUtf8Bytes(
                new { v = 1, username = account.Username, variant, sha256 = sidecarSha, updatedAt }));
        }
        catch
        {
            // The target paths are null only if path building itself threw, and then there is
            // nothing to delete.
            try { if (targetDir != null && targetPng != null && targetJson != null) DeleteTargets(targetDir, targetPng, targetJson); }
            catch { /* best effort */ }
            try { logger?.LogWarning("Launcher skin hand-off failed; launching without a handed-off skin."); }
            catch { /* logging never breaks a launch */ }
        }
    }

    /// <summary>A present-but-unusable source is a not-applicable selection, not a hand-off.</summary>
    private static void RejectSource(string targetDir, string targetPng, string targetJson, ILogger? logger)
    {
        DeleteTargets(targetDir, targetPng, targetJson);
        logger?.LogWarning("Launcher skin hand-off source was invalid; stale hand-off files were removed.");
    }

    /// <summary>Deletes both hand-off files, touching NOTHING when the target dir does not exist.</summary>
    private static void DeleteTargets(string targetDir, string targetPng, string targetJson)
    {
        // A missing directory means there is nothing to remove, and returning early avoids a
        // DirectoryNotFoundException from File.Delete.
        if (!Directory.Exists(targetDir)) return;
        File.Delete(targetPng);
        File.Delete(targetJson);
    }

    /// <summary>Atomically writes — temp-write then File.Move overwrite.</summary>
    private static void AtomicWrite(string target, byte[] contents)
    {
        // A unique temp name per call keeps concurrent writers to the same target from clobbering
        // each other's temp file.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, contents);
            // With overwrite set, the move replaces an existing target in one step, so readers see
            // the old file or the new one, never a partial write.
            File.Move(temp, target, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch { /* best effort */ }
            // The temp file is cleaned up and the original exception rethrown, so callers still
            // see the failure.
            throw;
        }
    }
}
