/*
 * Declares one asynchronous, cancellable reset operation whose result is one of two enum outcomes
 * that callers must handle.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TalneVio.App.Core;

public enum MinecraftStoreResetResult
{
    NativeResetCompleted,
    LocalProfileResetRequired
}

public interface IMinecraftStoreResetter
{
    Task<MinecraftStoreResetResult> ResetExactPackageAsync(CancellationToken cancellationToken);
}
