/*
 * Runs the selector with a file vault and an in-memory keyring in one temp folder to check how
 * saved tokens move from the file into the keyring at start-up. In each case the token file is
 * gone afterwards, whether it was moved, merged or set aside, and the keyring is the vault
 * returned.
 */
using System.Text;
using Launcher.Platform.Linux.Secrets;
using Microsoft.Extensions.Logging.Abstractions;

namespace Launcher.Tests;

/// <summary>The move of sign-in from the token file into the keyring at start.</summary>
public sealed class SecretVaultUpgradeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly MemorySecretVault _keyring = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string TokenFile => Path.Combine(_dir, FileSecretVault.FileName);

    private Task<ISecretVault> SelectAsync() =>
        SecretVaultSelector.SelectAsync(_dir, NullLogger.Instance, TimeSpan.FromSeconds(5), () => _keyring);

    [Fact]
    public async Task LegacyFileMovesIntoAnEmptyKeyring()
    {
        // The file document has no "v" field and is still moved across.
        new FileSecretVault(_dir).Write(Encoding.UTF8.GetBytes("""{"assistant":{"acc-1":"tok-1"}}"""));

        var vault = await SelectAsync();

        Assert.Same(_keyring, vault);
        Assert.Equal("tok-1", new VaultTokenStore(vault).GetAssistantToken("acc-1"));
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task BothDocumentsAreMergedWithTheFileWinning()
    {
        // Keys present in both documents take the file's value, and keys found in only one
        // survive.
        _keyring.Write(Encoding.UTF8.GetBytes("""{"v":1,"assistant":{"a":"keyring","b":"kept"}}"""));
        new FileSecretVault(_dir).Write(Encoding.UTF8.GetBytes("""{"v":1,"assistant":{"a":"file","c":"added"}}"""));

        var tokens = new VaultTokenStore(await SelectAsync());

        Assert.Equal("file", tokens.GetAssistantToken("a"));
        Assert.Equal("kept", tokens.GetAssistantToken("b"));
        Assert.Equal("added", tokens.GetAssistantToken("c"));
        Assert.False(File.Exists(TokenFile));
    }

    [Fact]
    public async Task CorruptFileIsSetAsideAndTheKeyringLeftAlone()
    {
        var keyringDoc = Encoding.UTF8.GetBytes("""{"v":1,"assistant":{"a":"keyring"}}""");
        _keyring.Write(keyringDoc);
        // A file that is not JSON leaves the keyring bytes unchanged and is kept as exactly one
        // premigrate side file.
        new FileSecretVault(_dir).Write(Encoding.UTF8.GetBytes("not json"));

        await SelectAsync();

        Assert.Equal(keyringDoc, _keyring.Read());
        Assert.False(File.Exists(TokenFile));
        Assert.Single(Directory.GetFiles(_dir, FileSecretVault.FileName + ".premigrate-*"));
    }
}
