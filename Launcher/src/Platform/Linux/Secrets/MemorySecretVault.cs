namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// Process-lifetime vault for "the system keyring did not answer". Keeps the sign-in in
/// memory for the running session instead of picking the file store for good: the probe
/// abandoned it, it may still complete and migrate into the keyring mid-session, and the
/// next start probes the keyring again.
/// </summary>
public sealed class MemorySecretVault : ISecretVault
{
	private readonly object _gate = new();
	private byte[]? _data;

	public SecretVaultKind Kind => SecretVaultKind.Memory;

	public byte[]? Read()
	{
		// A clone is returned so callers cannot mutate the stored bytes.
		lock (_gate) return _data is null ? null : (byte[])_data.Clone();
	}

	public void Write(byte[] data)
	{
		ArgumentNullException.ThrowIfNull(data);
		lock (_gate)
			_data = data.Length == 0 ? null : (byte[])data.Clone(); // own the copy, like the others
	}

	public void Clear()
	{
		lock (_gate) _data = null;
	}
}
