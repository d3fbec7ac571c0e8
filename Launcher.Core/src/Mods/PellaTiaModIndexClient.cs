using System.IO;
using System.Net.Http.Json;

namespace Launcher.Core.Mods;

/// <summary>
/// Fetches PellaTia-owned mod index documents from Azure Blob. The path comes from an
/// allowlisted project ID, never from a URL, and cached entries are immutable records replaced
/// under a lock. A short TTL balances a customer waiting for a hotfix with doing a network call
/// every time the mods screen opens.
/// </summary>
public sealed class PellaTiaModIndexClient : IPellaTiaModIndexClient
{
    public static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);

    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.Ordinal);

    public PellaTiaModIndexClient(HttpClient http, Func<DateTimeOffset>? now = null)
    {
        _http = http;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<PellaTiaModIndex> GetIndexAsync(string project, CancellationToken ct = default)
    {
        if (!PellaTiaMods.Allowlist.Contains(project))
        {
            throw new ArgumentException($"PellaTia mod project is not allowed: '{project}'.", nameof(project));
        }

        // Time is read once before the lock, so a fetch in progress never counts against the
        // cached entry's age.
        var now = _now();
        lock (_cacheLock)
        {
            // Entries at or past CacheTtl are ignored and refetched; two callers may both miss and
            // fetch at once, and the last write wins.
            if (_cache.TryGetValue(project, out var cached) && now - cached.FetchedAt < CacheTtl)
            {
                return cached.Index;
            }
        }

        // The network call stays outside the lock so a slow host does not block cache hits for
        // other projects.
        var index = await _http
            .GetFromJsonAsync<PellaTiaModIndex>(PellaTiaMods.IndexUrl(project), Json.LauncherJson.Wire, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidDataException("Empty PellaTia mod index.");

        // The envelope must name the same project that was asked for, so one project's index is
        // never cached under another's key.
        if (index.Schema != 1 ||
            !string.Equals(index.Project, project, StringComparison.Ordinal) ||
            !string.Equals(index.ModId, "pellatia", StringComparison.Ordinal) ||
            index.Versions is null)
        {
            throw new InvalidDataException("Invalid PellaTia mod index envelope.");
        }

        // The stamp is taken after the fetch completes, so the TTL runs from when the data
        // arrived.
        lock (_cacheLock) _cache[project] = new CacheEntry(index, _now());
        return index;
    }

    private sealed record CacheEntry(PellaTiaModIndex Index, DateTimeOffset FetchedAt);
}
