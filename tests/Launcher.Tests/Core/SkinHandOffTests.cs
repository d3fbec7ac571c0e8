/*
 * Tests how a saved skin is handed from the launcher's skin store into the game directory, as a
 * png plus a JSON sidecar under game/pellatia. Each test saves a skin for an offline account and
 * hands it off. It then changes the account or the stored files and checks that the hand-off files
 * are removed or replaced. All paths sit in a temporary directory deleted by Dispose.
 */
using System.Text.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Skins;

namespace Launcher.Tests.Core;

public sealed class SkinHandOffTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly byte[] _png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
    /// <summary>
    /// The fourth value is the account id that the store uses as a file name, as pt-1.png in the
    /// tampering test shows.
    /// </summary>
    private readonly Account _steve = new("id-1", "uuid-1", "Steve", "pt-1", AccountType.Offline);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Skins => Path.Combine(_dir, "skins");
    private string Target(string ext) => Path.Combine(_dir, "game", "pellatia", "launcher-skin." + ext);

    private void HandOff(Account account) => LauncherSkinFiles.HandOff(Skins, Path.Combine(_dir, "game"), account);

    [Fact]
    public void SavedSkinArrivesInTheGameFolderWithItsSidecar()
    {
        LauncherSkinFiles.SaveForAccount(Skins, _steve, _png, "slim", DateTimeOffset.UnixEpoch.AddSeconds(5));

        HandOff(_steve);

        Assert.Equal(_png, File.ReadAllBytes(Target("png")));
        var sidecar = JsonDocument.Parse(File.ReadAllBytes(Target("json"))).RootElement;
        Assert.Equal("Steve", sidecar.GetProperty("username").GetString());
        Assert.Equal("slim", sidecar.GetProperty("variant").GetString());
        // Five seconds after the Unix epoch is written as 5000, so updatedAt is in milliseconds.
        Assert.Equal(5000, sidecar.GetProperty("updatedAt").GetInt64());
    }

    [Fact]
    public void NotApplicableSelectionsRemoveTheHandOff()
    {
        LauncherSkinFiles.SaveForAccount(Skins, _steve, _png, "classic", DateTimeOffset.UnixEpoch);
        HandOff(_steve);
        // A Microsoft account and an id with a parent-path segment are both not applicable. Each
        // is expected to delete the files left by the valid hand-off run just before it.
        HandOff(_steve with { AccountType = AccountType.Microsoft });
        Assert.False(File.Exists(Target("png")) || File.Exists(Target("json")));

        HandOff(_steve);
        HandOff(_steve with { PellaTiaAccountId = "../pt-1" });
        Assert.False(File.Exists(Target("png")) || File.Exists(Target("json")));
    }

    [Fact]
    public void TamperedSkinIsRejected()
    {
        LauncherSkinFiles.SaveForAccount(Skins, _steve, _png, "classic", DateTimeOffset.UnixEpoch);
        HandOff(_steve);
        // Overwriting the stored png after saving is expected to fail a check against the saved
        // skin, so the next hand-off removes both files instead of copying them.
        File.WriteAllBytes(Path.Combine(Skins, "pt-1.png"), [9, 9, 9]);

        HandOff(_steve);

        Assert.False(File.Exists(Target("png")) || File.Exists(Target("json")));
    }

    [Fact]
    public void ClearedTombstoneLeavesOnlyTheClearedMarker()
    {
        LauncherSkinFiles.SaveForAccount(Skins, _steve, _png, "classic", DateTimeOffset.UnixEpoch);
        HandOff(_steve);
        // A stored sidecar marked cleared replaces the skin: the png is removed and the game gets
        // a JSON file that keeps the cleared flag.
        File.WriteAllText(Path.Combine(Skins, "pt-1.json"), """{"v":1,"username":"Steve","cleared":true}""");

        HandOff(_steve);

        Assert.False(File.Exists(Target("png")));
        Assert.True(JsonDocument.Parse(File.ReadAllBytes(Target("json"))).RootElement.GetProperty("cleared").GetBoolean());
    }
}
