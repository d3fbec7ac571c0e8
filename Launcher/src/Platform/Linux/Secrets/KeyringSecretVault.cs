using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// The preferred <see cref="ISecretVault"/>: a Secret Service item (GNOME Keyring / KWallet)
/// holding the token document, plus a 0600 cache file in the secrets directory.
/// Blob-level — one attribute-addressed item carrying the same token document the file
/// vaults hold.
/// </summary>
public sealed class KeyringSecretVault : IVerifiableSecretVault
{
	public const string CacheFileName = "keyring.cache";

	/// <summary>Secret Service attribute <i>schema</i> name.</summary>
	public const string SchemaName = "net.craftclient.CraftClient";

	/// <summary>The Secret Service collection the item is stored in.</summary>
	public const string Collection = "default";

	public const string SecretLabel = "Craft Client sign-in";

	/// <summary>The <c>app</c> attribute — part of the item's identity, so this value must never change.</summary>
	public static readonly KeyValuePair<string, string> AppAttribute = new("app", SchemaName);

	/// <summary>The <c>store</c> attribute — stable identity, same rule as <see cref="AppAttribute"/>.</summary>
	public static readonly KeyValuePair<string, string> StoreAttribute = new("store", "tokens");

	private readonly Storage _storage;

	/// <param name="secretsDir">Directory (0700) that will hold <see cref="CacheFileName"/>; created if missing.</param>
	/// <param name="trace">The lib storage's trace source (verification writes flow into it).</param>
	public KeyringSecretVault(string secretsDir, TraceSource? trace = null)
	{
		// Validation happens before the platform check, so a bad argument reports the same error
		// on every host.
		ArgumentException.ThrowIfNullOrEmpty(secretsDir);
		// Secret Service / libsecret is a Linux mechanism; say so on other hosts instead of
		// failing somewhere inside the native interop.
		if (!OperatingSystem.IsLinux())
			throw new PlatformNotSupportedException(
				"The keyring vault uses libsecret and runs on Linux only.");
		// The directory is prepared before Storage.Create so the cache file lands in an owner-only
		// directory.
		SecretFiles.EnsureDirectory(secretsDir); // our directory invariant (0700)

		var properties = CreateProperties(secretsDir);
		_storage = Storage.Create(properties, trace);
	}

	public SecretVaultKind Kind => SecretVaultKind.Keyring;

	/// <summary>
	/// The storage-creation configuration: the cache file in the secrets directory plus the
	/// Linux keyring item.
	/// </summary>
	internal static StorageCreationProperties CreateProperties(string secretsDir)
	{
		return new StorageCreationPropertiesBuilder(
				CacheFileName,
				Path.GetFullPath(secretsDir))
			.WithLinuxKeyring(
				SchemaName,
				Collection,
				SecretLabel,
				AppAttribute,
				StoreAttribute)
			.Build();
	}

	/// <summary>
	/// The selector calls this during the probe. Any exception it throws makes the launcher fall
	/// back to the file store.
	/// </summary>
	public void VerifyPersistence() => _storage.VerifyPersistence();

	public byte[]? Read()
	{
		var bytes = _storage.ReadData();
		// An empty read maps to null, matching the other vaults' "no tokens" contract.
		return bytes is { Length: > 0 } ? bytes : null;
	}

	public void Write(byte[] data)
	{
		ArgumentNullException.ThrowIfNull(data);
		_storage.WriteData(data);
	}

	public void Clear() => _storage.Clear(false);
}
