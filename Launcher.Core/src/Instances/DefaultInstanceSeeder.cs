using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Config;

namespace Launcher.Core.Instances;

/// <summary>
/// Seeds the default first-run instances: COBBLEVERSE.
/// Idempotent — each one only seeds on first launch after it was added, so deleting a
/// seeded instance doesn't recreate it later.
///
/// The seed is a *placeholder* shell: a placeholder version plus a pending modpack install
/// that references the pack's Modrinth project id.
/// </summary>
public sealed class DefaultInstanceSeeder
{
    public const string CobbleverseProjectId = "cobbleverse";
    public const string CobbleverseName = "COBBLEVERSE";

    /// <summary>
    /// True only while the instance has never been launched and still waits on this pack's install.
    /// </summary>
    public static bool IsUnplayedDefault(Instance instance)
        => instance.LastPlayed is null &&
           string.Equals(instance.PendingInstall?.PackProjectId, CobbleverseProjectId, System.StringComparison.OrdinalIgnoreCase);

    private const string CobbleversePlaceholderVersion = "1.21.1";
    private readonly IInstanceStore _instances;
    private readonly LauncherSettings _settings;

    public DefaultInstanceSeeder(IInstanceStore instances, LauncherSettings settings)
    {
        _instances = instances;
        _settings = settings;
    }

    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Checked before listing instances, so once the id is recorded the store is never read
        // again. Deleting the seeded instance therefore does not bring it back.
        if (_settings.SeededInstances.Contains(CobbleverseProjectId, System.StringComparer.OrdinalIgnoreCase))
            return;

        var existing = await _instances.ListAsync(ct);
        // Matches on the pack id or on the display name, both ignoring case, so a user-made
        // instance named COBBLEVERSE also blocks seeding.
        var alreadyExists = existing.Any(i =>
            string.Equals(i.PendingInstall?.PackProjectId, CobbleverseProjectId, System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(i.Name, CobbleverseName, System.StringComparison.OrdinalIgnoreCase));

        if (!alreadyExists)
        {
            await _instances.CreateAsync(new CreateInstanceRequest
            {
                Name = CobbleverseName,
                Version = CobbleversePlaceholderVersion,
                Loader = "fabric",
                PendingInstall = new PendingInstall
                {
                    Source = "modrinth-pack",
                    PackProjectId = CobbleverseProjectId,
                    CreatedAt = System.DateTimeOffset.UtcNow.ToString("O")
                }
            }, ct);
        }

        // Recorded even when a match already existed, so a later run does not seed after that
        // instance is removed.
        _settings.SeededInstances.Add(CobbleverseProjectId);
        _settings.Save();
    }
}
