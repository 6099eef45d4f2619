/*
 * Contract for chat-style output attributed to VELTETRA, the system or a subsystem, each tagged
 * with a Mood. Because it extends ILogger, one instance also serves as a standard logger.
 */
namespace VELTETRA.Meta;

public interface IChatSimulator : Microsoft.Extensions.Logging.ILogger
{
    public bool OutputDebug { get; set; }

    public void VELTETRASays(string message, Mood mood = Mood.Normal, bool highlightSquared = false);
    public void SystemSays(string message, Mood mood = Mood.Normal);
    public void SystemSays(string[] messageParts, Mood mood = Mood.Normal);
    public void SubsystemSays(string message, Mood mood = Mood.Normal);
    public void ArtOutTheApp(string appName);
    
    public void WriteProgress(string message);
}
