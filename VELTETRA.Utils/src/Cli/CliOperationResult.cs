using VELTETRA.Common;

namespace VELTETRA.Utils.Cli;

public class CliOperationResult
{
    public CliOperationResult(OperationResultStatus status, string standardOutput, string errorOutput, int exitCode = 0)
    {
        Status = status;
        StandardOutput = standardOutput;
        ErrorOutput = errorOutput;
        // ExitCode is fixed here and defaults to 0 when omitted; unlike the other properties, it
        // cannot be reassigned later.
        ExitCode = exitCode;
    }
    
    public OperationResultStatus Status { get; set; }

    public string StandardOutput { get; set; }
    
    public string ErrorOutput { get; set; }
    
    /// <summary>
    /// Gets the exit code of the executed command or operation.
    /// </summary>
    public int ExitCode { get; }
}
