using Launcher.Core.Ai;
using Launcher.Core.Security;

namespace Launcher.App.Ai;

/// <summary>
/// Picks the right transport per conversation:
///   1. A PellaTia session is present  → <see cref="HttpAiProxyTransport"/> (the server has the key).
///   2. No session, but a local Anthropic key exists (<c>ANTHROPIC_API_KEY</c> / encrypted store)
///      → the direct <see cref="AnthropicSdkTransport"/> (dev escape hatch + CLI).
///   3. Neither → a clear "sign in" error.
///
/// The session check is per-call so signing in/out between turns Just Works without restarting.
/// </summary>
public sealed class RoutingAiTransport : IAiTransport
{
    private readonly HttpAiProxyTransport _proxy;
    private readonly AnthropicSdkTransport _direct;
    private readonly IAnthropicKeyStore _keys;

    public RoutingAiTransport(HttpAiProxyTransport proxy, AnthropicSdkTransport direct, IAnthropicKeyStore keys)
    {
        _proxy = proxy;
        _direct = direct;
        _keys = keys;
    }

    public IAsyncEnumerable<AiStreamEvent> StreamAsync(
        IReadOnlyList<AiTurn> history, IReadOnlyList<AiToolDef> tools, string systemPrompt,
        CancellationToken ct = default)
    {
        // The order matters: a session always takes the proxy, even when a local key also exists.
        // The check runs on every call, so signing in or out between turns changes the route.
        if (_proxy.HasSession())
        {
            return _proxy.StreamAsync(history, tools, systemPrompt, ct);
        }
        if (HasLocalKey())
        {
            return _direct.StreamAsync(history, tools, systemPrompt, ct);
        }
        // This throws at call time, before any enumeration, unlike the transports, whose iterator
        // bodies only run when enumerated.
        throw new AiTransportException(
            AiErrorReason.Unauthorized,
            "Sign in to your PellaTia account to use Quick Setup.");
    }

    /// <summary>
    /// This uses HasKey rather than reading the key, so a store entry that holds only whitespace
    /// still routes to the direct transport, which then reads the environment variable.
    /// </summary>
    private bool HasLocalKey()
    {
        if (_keys.HasKey)
        {
            return true;
        }
        var env = System.Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        return !string.IsNullOrWhiteSpace(env);
    }
}
