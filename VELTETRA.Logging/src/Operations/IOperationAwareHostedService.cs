using Microsoft.Extensions.Hosting;

namespace VELTETRA.Logging.Operations;

/// <summary>
/// Interface for hosted services that want to be aware of operation context.
/// </summary>
public interface IOperationAwareHostedService : IHostedService
{
    /// <summary>
    /// Sets the operation context for this hosted service to use.
    /// </summary>
    /// <param name="parentContext">The parent operation context</param>
    void SetParentOperationContext(OperationContext.OperationContextHolder parentContext);
}
