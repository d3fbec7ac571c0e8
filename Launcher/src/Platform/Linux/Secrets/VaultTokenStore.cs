using System.Text.Json;
using System.Text.Json.Serialization;
using Launcher.Core.Security;

namespace Launcher.Platform.Linux.Secrets;

/// <summary>
/// The token store over one <see cref="ISecretVault"/>. The vault holds one JSON document,
/// <c>{"v":1,"assistant":{"&lt;accountId&gt;":"&lt;token&gt;"},"anthropicKey":"…"}</c>; a
/// document without <c>"v"</c> was written before the document had a version and reads the
/// same. Writes always write the current version.
/// </summary>
public sealed class VaultTokenStore : ITokenStore, IAnthropicKeyStore
{
	/// <summary>Ordered: readable states first, so <c>&lt;= Legacy</c> means readable.</summary>
	public enum DocStatus
	{
		Current,
		Legacy,
		Corrupt,
	}

	/// <summary>A classified document; <see cref="Doc"/> is empty when it is corrupt.</summary>
	internal sealed record Classification(DocStatus Status, TokenDocument Doc);

	internal sealed class TokenDocument
	{
		[JsonPropertyName("v")]
		public int? Version { get; set; }

		[JsonPropertyName("assistant")]
		public Dictionary<string, string> Assistant { get; set; } = new(StringComparer.Ordinal);

		[JsonPropertyName("anthropicKey")]
		public string? AnthropicKey { get; set; }
	}

	private const int CurrentVersion = 1;

	private readonly ISecretVault _vault;
	private readonly object _gate = new();

	public VaultTokenStore(ISecretVault vault) => _vault = vault;

	internal static Classification Classify(byte[] bytes)
	{
		try
		{
			using var json = JsonDocument.Parse(bytes);
			if (json.RootElement.ValueKind == JsonValueKind.Object
				&& json.RootElement.Deserialize<TokenDocument>() is { } doc)
			{
				doc.Assistant ??= new(StringComparer.Ordinal);
				if (doc.Version is null) return new(DocStatus.Legacy, doc);
				if (doc.Version == CurrentVersion) return new(DocStatus.Current, doc);
			}
		}
		catch (JsonException)
		{
		}
		return new(DocStatus.Corrupt, new TokenDocument());
	}

	/// <summary>
	/// The document to put into the keyring when both it and the file hold one: null when the
	/// file's is unreadable; the file's when the keyring's is unreadable; else the keyring's
	/// entries with the file's laid over them, since the file was written while the keyring was
	/// away and is newer.
	/// </summary>
	internal static byte[]? MergeForUpgrade(byte[] keyringBytes, byte[] fileBytes)
	{
		var file = Classify(fileBytes);
		if (file.Status == DocStatus.Corrupt) return null;
		var keyring = Classify(keyringBytes);
		if (keyring.Status == DocStatus.Corrupt) return fileBytes;

		var merged = keyring.Doc;
		foreach (var (accountId, token) in file.Doc.Assistant)
			merged.Assistant[accountId] = token;
		merged.AnthropicKey = file.Doc.AnthropicKey ?? merged.AnthropicKey;
		return Serialize(merged);
	}

	public bool HasKey => Load().AnthropicKey is not null;

	public string? GetKey() => Load().AnthropicKey;

	public string? GetAssistantToken(string accountId) =>
		Load().Assistant.TryGetValue(accountId, out var token) ? token : null;

	public void StoreAssistantToken(string accountId, string token) =>
		Update(doc => doc.Assistant[accountId] = token);

	public void RemoveAssistantToken(string accountId) =>
		Update(doc => doc.Assistant.Remove(accountId));

	private TokenDocument Load()
	{
		lock (_gate)
			return _vault.Read() is { } bytes ? Classify(bytes).Doc : new TokenDocument();
	}

	private void Update(Action<TokenDocument> change)
	{
		lock (_gate)
		{
			var bytes = _vault.Read();
			var doc = new TokenDocument();
			if (bytes is not null)
			{
				var classified = Classify(bytes);
				// An unreadable document is kept beside the store before it is replaced.
				if (classified.Status == DocStatus.Corrupt && _vault is FileSecretVault file)
					file.PreserveCorrupt(bytes, DateTimeOffset.UtcNow);
				doc = classified.Doc;
			}
			change(doc);
			_vault.Write(Serialize(doc));
		}
	}

	private static byte[] Serialize(TokenDocument doc)
	{
		doc.Version = CurrentVersion;
		return JsonSerializer.SerializeToUtf8Bytes(doc);
	}
}
