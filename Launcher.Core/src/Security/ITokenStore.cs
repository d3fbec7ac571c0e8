namespace Launcher.Core.Security;

/// <summary>Keeps the assistant's session token per account.</summary>
public interface ITokenStore
{
    string? GetAssistantToken(string accountId);
    void StoreAssistantToken(string accountId, string token);
    void RemoveAssistantToken(string accountId);
}

/// <summary>A developer's own Anthropic key, kept in the encrypted store.</summary>
public interface IAnthropicKeyStore
{
    /// <summary>True when a key string is stored, even one that is only white space.</summary>
    bool HasKey { get; }

    string? GetKey();
}
