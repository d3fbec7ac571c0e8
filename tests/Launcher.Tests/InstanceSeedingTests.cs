/*
 * Checks that the default-instance seeder adds its modpack instance on a first run and does not
 * add it again, even after the instance is gone. Each test uses a fresh temporary folder that
 * holds both the instance store and settings.json, so the seeder and the assertions read the same
 * files.
 */
using Launcher.Core.Config;
using Launcher.Core.Instances;

namespace Launcher.Tests;

public sealed class InstanceSeedingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A new store is built on each access, so every listing reads what is on disk at that moment.
    /// </summary>
    private JsonInstanceStore Store => new(Path.Combine(_dir, "instances"));

    private Task SeedAsync() =>
        new DefaultInstanceSeeder(Store, LauncherSettings.Load(Path.Combine(_dir, "settings.json"))).SeedAsync();

    [Fact]
    public async Task FirstRunSeedsCobbleverseOnceAndNeverAgain()
    {
        await SeedAsync();

        var seeded = Assert.Single(await Store.ListAsync());
        Assert.Equal(DefaultInstanceSeeder.CobbleverseName, seeded.Name);
        Assert.Equal("modrinth-pack", seeded.PendingInstall.Source);
        Assert.True(DefaultInstanceSeeder.IsUnplayedDefault(seeded));
        Assert.True(Directory.Exists(seeded.GameDir));
        // The seeded project id is written to settings, which is reloaded from disk here to prove
        // it was saved.
        Assert.Contains(DefaultInstanceSeeder.CobbleverseProjectId, LauncherSettings.Load(Path.Combine(_dir, "settings.json")).SeededInstances);

        await SeedAsync();
        Assert.Single(await Store.ListAsync());

        // Removing the instance's folder empties the store, yet the project id stays recorded in
        // settings, so the next seed adds nothing back.
        Directory.Delete(Path.GetDirectoryName(seeded.GameDir)!, recursive: true);
        await SeedAsync();
        Assert.Empty(await Store.ListAsync());
    }

    [Fact]
    public async Task UserInstanceNamedCobbleverseBlocksTheSeed()
    {
        // A user instance with this lowercase name is enough to stop the seed, so only the user's
        // own instance is listed.
        var own = await Store.CreateAsync(new CreateInstanceRequest { Name = "cobbleverse", Version = "1.20.4" });

        await SeedAsync();

        Assert.Equal(own.Id, Assert.Single(await Store.ListAsync()).Id);
    }
}
