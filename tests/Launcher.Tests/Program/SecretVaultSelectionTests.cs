/*
 * Checks how the selector picks a secret vault from a keyring factory, a timeout and a folder for
 * the file vault, and that the memory vault never shares its buffers. Hang blocks the factory on
 * an event that only Dispose sets, modelling a keyring that never answers and letting the blocked
 * thread finish once the test ends.
 */
using System.Text;
using Launcher.Platform.Linux.Secrets;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests.Program;

public sealed class SecretVaultSelectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly ManualResetEventSlim _never = new();

    public void Dispose()
    {
        _never.Set();
        Directory.Delete(_dir, recursive: true);
    }

    private Task<ISecretVault> SelectAsync(Func<ISecretVault> keyring, double timeoutSeconds = 5, CancellationToken ct = default) =>
        SecretVaultSelector.SelectAsync(_dir, NullLogger.Instance, TimeSpan.FromSeconds(timeoutSeconds), keyring, ct);

    private ISecretVault Hang()
    {
        _never.Wait();
        return new MemorySecretVault();
    }

    [Fact]
    public async Task BrokenKeyringSelectsTheFile()
    {
        // A factory that throws, here as if the native library were missing, falls back to the
        // file vault.
        var vault = await SelectAsync(() => throw new DllNotFoundException("libsecret"));

        Assert.Equal(SecretVaultKind.File, vault.Kind);
    }

    [Fact]
    public async Task SilentKeyringGivesMemoryAndCancellationWins()
    {
        // When the factory outlasts the 0.1 second timeout the in-memory vault is chosen; an
        // already cancelled token makes the call throw instead.
        Assert.Equal(SecretVaultKind.Memory, (await SelectAsync(Hang, timeoutSeconds: 0.1)).Kind);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SelectAsync(Hang, ct: new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task CorruptFileAndKeyringKeepTheFileBesideTheReplacement()
    {
        var keyring = new MemorySecretVault();
        // With a keyring holding "[]" and a file holding bytes that are not JSON, the keyring is
        // returned and ends up with the file's bytes, while a premigrate copy stays in the folder.
        keyring.Write(Encoding.UTF8.GetBytes("[]"));
        new FileSecretVault(_dir).Write(Encoding.UTF8.GetBytes("junk"));

        Assert.Same(keyring, await SelectAsync(() => keyring));

        Assert.Equal("junk", Encoding.UTF8.GetString(keyring.Read()!));
        var aside = Assert.Single(Directory.GetFiles(_dir, FileSecretVault.FileName + ".premigrate-*"));
        Assert.Equal("junk", File.ReadAllText(aside));
    }

    [Fact]
    public void MemoryVaultHandsOutCopies()
    {
        var vault = new MemorySecretVault();
        byte[] written = [1, 2];
        vault.Write(written);
        // Changing the written array or a read result leaves the stored bytes as they were, so
        // Write and Read both copy.
        written[0] = 9;
        vault.Read()![1] = 9;

        Assert.Equal([1, 2], vault.Read());
    }
}
