using System.Text.Json.Serialization;

namespace Launcher.Core.Catalog;

/// <summary>Where a catalog snapshot came from.</summary>
public enum CatalogOrigin
{
    Remote, // freshly fetched from the catalog endpoint
    Cache, // the locally persisted last-good snapshot
    Bundled, // the offline baseline shipped with the app
}

/// <summary>Outcome of validating a candidate catalog body.</summary>
public enum CatalogValidationStatus
{
    /// <summary>
    /// Only this status means the body may be used; the other three reject it.
    /// </summary>
    Valid,
    Invalid, // structurally / semantically broken
    /// <summary>
    /// Distinct from Invalid, the body may be sound but unreadable by this launcher.
    /// </summary>
    SchemaTooNew, // schema version is newer than this launcher supports
    NeedsNewerLauncher, // catalog requires a newer launcher
}
