/*
 * Declares two service contracts. One verifies an account's Java identity using a bearer string,
 * and the other prepares a launch selection and yields a nullable string.
 */
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Accounts;

namespace Launcher.Core.Worlds;

public interface IWorldsJavaIdentityProofService
{
    Task<WorldsIdentity> VerifyAsync(Account account, string pellaTiaBearer, CancellationToken ct = default);
}

public interface IWorldsLaunchPreparation
{
    Task<string?> PrepareAsync(WorldsLaunchSelection selection, WorldsLaunchSession? preliminaryAuthorization, CancellationToken ct);
}
