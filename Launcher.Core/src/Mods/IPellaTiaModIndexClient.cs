using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Mods;

/// <summary>
/// Client for one distribution project's mod index.
/// </summary>
public interface IPellaTiaModIndexClient
{
    /// <summary>Fetch the index for <paramref name="project"/>.</summary>
    Task<PellaTiaModIndex> GetIndexAsync(string project, CancellationToken ct = default);
}
