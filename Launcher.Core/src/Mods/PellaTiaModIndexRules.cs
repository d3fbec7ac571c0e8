namespace Launcher.Core.Mods;

/// <summary>
/// Pure install policy for mod index entries. Needs no I/O.
/// </summary>
public static class PellaTiaModIndexRules
{
    /// <summary>
    /// True when the entry may be installed and reason is empty. Otherwise false and reason is
    /// a stable code ("bad_version", "no_sha1", "bad_sha512", "bad_file", "bad_url").
    /// </summary>
    public static bool IsInstallable(string project, PellaTiaModIndexEntry entry, out string reason)
    {
        // Checks run in this order and the first failure sets the reason, so an entry with several
        // faults reports only the earliest.
        if (!TryParseVersion(entry.Version, out _)) return Fail("bad_version", out reason);
        if (!IsHex(entry.Sha1, 40)) return Fail("no_sha1", out reason);
        if (entry.Sha512 is not null && !IsHex(entry.Sha512, 128)) return Fail("bad_sha512", out reason);
        if (!PathSafety.IsSafeSegment(entry.File) ||
            !entry.File.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
        {
            return Fail("bad_file", out reason);
        }

        if (!IsSafeUrl(project, entry)) return Fail("bad_url", out reason);

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Picks the entry a manager should install. Only installable entries for the target
    /// Minecraft version and loader are considered; among those, the highest version wins.
    /// A pinned version returns that entry or null.
    /// </summary>
    public static PellaTiaModIndexEntry? PickFor(string project, PellaTiaModIndex index, string minecraftVersion, string loader, string? pinnedVersion)
    {
        // Entries with a null Minecraft list never match. Loader comparison ignores case;
        // Minecraft versions must match exactly.
        var candidates = (index.Versions ?? [])
            .Where(entry => IsInstallable(project, entry, out _) &&
                entry.Minecraft?.Contains(minecraftVersion, StringComparer.Ordinal) == true &&
                string.Equals(entry.Loader, loader, StringComparison.OrdinalIgnoreCase));
        if (pinnedVersion is not null)
        {
            // A pinned version must match the full string, suffix included, so "1.2.0" does not
            // select "1.2.0-beta".
            return candidates.FirstOrDefault(entry => string.Equals(entry.Version, pinnedVersion, StringComparison.Ordinal));
        }

        // Suffixes are dropped before ordering, so "1.2.0-beta" and "1.2.0" tie and the sort keeps
        // index order for ties.
        return candidates
            .Select(entry => new { entry, version = ParseVersion(entry.Version) })
            .OrderByDescending(candidate => candidate.version)
            .Select(candidate => candidate.entry)
            .FirstOrDefault();
    }

    /// <summary>The newest entry above installedVersion (comparison ignores semver suffixes), or null.</summary>
    public static PellaTiaModIndexEntry? FindUpdate(string project, PellaTiaModIndex index, string minecraftVersion, string loader, string installedVersion)
    {
        // An unparsable installedVersion yields null, meaning no update is offered.
        var latest = PickFor(project, index, minecraftVersion, loader, pinnedVersion: null);
        return latest is not null &&
            TryParseVersion(installedVersion, out var installed) &&
            TryParseVersion(latest.Version, out var available) &&
            available > installed
                ? latest
                : null;
    }

    private static bool IsSafeUrl(string project, PellaTiaModIndexEntry entry)
    {
        // Only default-port HTTPS on CdnHost under this project's folder passes, with no user
        // info, query or fragment.
        if (!Uri.TryCreate(entry.Url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, PellaTiaMods.CdnHost, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) ||
            !uri.AbsolutePath.StartsWith($"/mods/{project}/", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            var path = uri.AbsolutePath;
            // The last path segment, unescaped, must equal File exactly, so "a%20b.jar" matches a
            // file named "a b.jar".
            return string.Equals(Uri.UnescapeDataString(path[(path.LastIndexOf('/') + 1)..]), entry.File, StringComparison.Ordinal);
        }
        catch (UriFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null value fails because a null Length does not equal length. Upper and lower case hex are
    /// both accepted.
    /// </summary>
    private static bool IsHex(string? value, int length) => value?.Length == length && value.All(Uri.IsHexDigit);

    private static bool TryParseVersion(string? value, out Version version)
    {
        // Strip a semver pre-release or build suffix, which Version.TryParse would reject.
        int cut = value?.IndexOfAny(['+', '-']) ?? -1;
        // "1.4.0-rc.1+b7" is cut at the first '-' or '+' to "1.4.0". A null value is passed on and
        // parses as false.
        return Version.TryParse(cut < 0 ? value : value![..cut], out version!);
    }

    private static Version ParseVersion(string? value)
    {
        TryParseVersion(value, out var version);
        return version;
    }

    private static bool Fail(string code, out string reason)
    {
        reason = code;
        return false;
    }
}
