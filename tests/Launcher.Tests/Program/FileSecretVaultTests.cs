/*
 * Exercises the Linux file-backed secret vault: reading back and clearing, the owner-only
 * permissions it sets, and the timestamped side files it keeps for corrupt and pre-migration
 * copies and later prunes. Noon is a fixed instant used both as the stamp passed in and, through
 * SetTime, as the vault's current time.
 */
using Launcher.Platform.Linux.Secrets;
using Microsoft.Extensions.Logging;

namespace Launcher.Tests.Program;

public sealed class FileSecretVaultTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private static readonly DateTimeOffset Noon = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Dir => Path.Combine(_root, "secret");

    [Fact]
    public void WriteReadsBackOwnerOnlyAndClearRemovesIt()
    {
        var vault = new FileSecretVault(Dir);
        vault.Write([1, 2, 3]);

        Assert.Equal([1, 2, 3], vault.Read());
        // The file must end up with mode 0600 and its directory with 0700.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(vault.FilePath));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(Dir));

        // An empty file reads as null, the same as no file.
        File.WriteAllBytes(vault.FilePath, []);
        Assert.Null(vault.Read());

        vault.Clear();
        Assert.False(File.Exists(vault.FilePath));
        Assert.Null(vault.Read());
    }

    [Fact]
    public void SideFilesAreStampedAndNeverOverwritten()
    {
        var vault = new FileSecretVault(Dir, time: new SetTime(Noon));
        var first = vault.PreserveCorrupt([1], Noon);
        var second = vault.PreserveCorrupt([2], Noon);
        vault.Write([3]);
        var aside = vault.SetAsidePremigrate(Noon);

        // The stamp is the UTC time in compact form down to milliseconds; a second copy with the
        // same stamp gets a "-1" suffix instead of replacing the first.
        Assert.Equal(vault.FilePath + ".corrupt-20260601T120000000Z", first);
        Assert.Equal(first + "-1", second);
        Assert.Equal([1], File.ReadAllBytes(first));
        Assert.Equal([3], File.ReadAllBytes(aside!));
        // Setting aside moves the live file away, so a second call finds nothing and returns null.
        Assert.False(File.Exists(vault.FilePath));
        Assert.Null(vault.SetAsidePremigrate(Noon));
    }

    [Fact]
    public void PruneDropsOnlyOurSideFilesPastRetention()
    {
        var time = new SetTime(Noon);
        var vault = new FileSecretVault(Dir, time: time);
        // One second either side of the retention cut-off: the older copy is deleted, the newer
        // one stays, and a file whose suffix is not a stamp is never touched.
        var old = vault.PreserveCorrupt([1], Noon - FileSecretVault.SideFileRetention - TimeSpan.FromSeconds(1));
        var recent = vault.PreserveCorrupt([2], Noon - FileSecretVault.SideFileRetention + TimeSpan.FromSeconds(1));
        var handMade = vault.FilePath + ".corrupt-backup.json";
        File.WriteAllBytes(handMade, [3]);

        vault.PruneSideFiles();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(handMade));
    }

    [Fact]
    public void FailedDirectorySyncWarnsAndTheWriteLands()
    {
        var log = new ListLogger();
        // The override makes the directory sync report errno 5; the write still lands and only a
        // warning is logged.
        var vault = new FileSecretVault(Dir, log) { DirectorySyncOverride = _ => 5 };

        vault.Write([7]);

        Assert.Equal([7], vault.Read());
        Assert.Contains(log.Entries, e => e.Level == LogLevel.Warning && e.Message.Contains("errno 5"));
    }
}
