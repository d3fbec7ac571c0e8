using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Catalog;

/// <summary>
/// Supplies the freshest available Quick Setup catalog.
/// </summary>
public interface IQuickSetupCatalogSource
{
    /// <summary>Resolve a catalog.</summary>
    Task<QuickSetupCatalogResult> GetAsync(CancellationToken ct = default);
}

/// <summary>A resolved catalog and where it came from.</summary>
public sealed record QuickSetupCatalogResult(QuickSetupCatalog Catalog, CatalogOrigin Origin);
