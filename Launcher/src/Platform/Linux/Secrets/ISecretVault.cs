namespace Launcher.Platform.Linux.Secrets;

/// <summary>Where a vault keeps its document.</summary>
public enum SecretVaultKind
{
	Keyring,
	File,
	Memory,
}

/// <summary>
/// Holds one opaque token document (see <see cref="VaultTokenStore"/>). <see cref="Read"/> gives
/// <see langword="null"/> when nothing is stored.
/// </summary>
public interface ISecretVault
{
	SecretVaultKind Kind { get; }

	byte[]? Read();

	void Write(byte[] data);

	void Clear();
}

/// <summary>A vault whose storage can be checked before it is chosen.</summary>
public interface IVerifiableSecretVault : ISecretVault
{
	/// <summary>Throws when the storage cannot be written and read back.</summary>
	void VerifyPersistence();
}
