/*
 * Contract for reading and replacing the stored log rotation settings.
 */
namespace VELTETRA.Logging.Services;

public interface ILogRotationConfigStore
{
    LogRotationSettings Get();
    void Update(LogRotationSettings settings);
}
