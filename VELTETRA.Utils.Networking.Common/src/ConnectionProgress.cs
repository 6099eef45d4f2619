namespace VELTETRA.Utils.Networking.Common;

/// <summary>
/// The progress of a connection attempt (see <see cref="WifiOperationResult.ConnectionAttemptId"/>).
/// </summary>
public class ConnectionProgress
{
}
