namespace Launcher.Core.Worlds;

/// <summary>Builds canonical Worlds URIs and permits a private canary override.</summary>
public static class WorldsApiEndpoint
{
    /// <summary>Production Worlds v1 endpoint.</summary>
    public static readonly Uri Production = new("https://api.worlds.example/api/");

    /// <summary>Development canary endpoint approved for private testing.</summary>
    public static readonly Uri PrivateCanary = new("https://dev.worlds.example/api/");

    /// <summary>Resolves the request URI without changing host, scheme, or port.</summary>
    public static Uri Resolve(string? requestedOverride, bool privateCanaryEnabled)
    {
        // A null, empty or whitespace override always means production; no flag is consulted.
        if (string.IsNullOrWhiteSpace(requestedOverride))
        {
            return Production;
        }

        // Any non-blank override without the canary flag fails rather than silently falling back
        // to production.
        if (!privateCanaryEnabled)
        {
            throw new InvalidOperationException(
                "A Worlds API override requires the private canary flag.");
        }

        // Every part of the override must match the canary: https, default port, no user info,
        // query or fragment, same host and path. An override only selects the canary, never
        // supplies a new target.
        if (!Uri.TryCreate(requestedOverride, UriKind.Absolute, out Uri? endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps
            || !endpoint.IsDefaultPort
            || !string.IsNullOrEmpty(endpoint.UserInfo)
            || !string.IsNullOrEmpty(endpoint.Query)
            || !string.IsNullOrEmpty(endpoint.Fragment)
            || endpoint.Host != PrivateCanary.Host
            || endpoint.AbsolutePath != PrivateCanary.AbsolutePath)
        {
            throw new InvalidOperationException(
                "The Worlds API override is not the approved private canary endpoint.");
        }

        // The fixed canary URI is returned, not the parsed override, so casing or escaping
        // differences in the input never reach requests.
        return PrivateCanary;
    }
}
