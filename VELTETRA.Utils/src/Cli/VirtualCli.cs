/*
 * Runs external programs through CliWrap and returns their standard output, standard error and
 * exit code as a CliOperationResult. Each call is logged under an eight-character command id, plus
 * the current operation id when one is set. The constructor picks the shell that every
 * shell-wrapped command runs under. ExecuteCommand runs one program, optionally inside "shell -c"
 * and optionally through sudo. ProcessCommandWithAPipe joins two programs with CliWrap's pipe
 * operator, or passes the whole pipeline to sh when sudo is needed. ExecuteCommandScriptWrapped
 * runs a command under the script utility, with arguments that depend on the platform.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.Buffered;
using CliWrap.Exceptions;
using Microsoft.Extensions.Logging;
using VELTETRA.Logging.Operations;
using VELTETRA.Common;
using VELTETRA.Extensions;
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.AnswerProviders;

namespace VELTETRA.Utils.Cli
{
    [LogAlias("VirtualCli")]
    public class VirtualCli
    {
        /// <summary>
        /// Set from the SHELL environment variable, or else from the first of /bin/sh and /bin/bash
        /// that exists; otherwise it stays null. Shell-wrapped calls pass it on as it is, through
        /// the null-forgiving operator.
        /// </summary>
        private readonly string? _shellExecutable;
        private readonly ILogger<VirtualCli> _logger;
        
        /// <summary>
        /// Blocks on the async file checks because a constructor cannot await. The checks run only
        /// when SHELL is unset, and a set SHELL is used without being checked. /bin/sh is tried
        /// before /bin/bash, and each early return skips the warning.
        /// </summary>
        public VirtualCli(DoesFileExistAnswerProvider doesFileExistAnswerProvider, ILogger<VirtualCli> logger)
        {
            _logger = logger;
            _shellExecutable = Environment.GetEnvironmentVariable("SHELL");
            // The scope is disposed when the constructor ends, so of this constructor's log
            // entries only the warning is written inside it.
            using var logScope = logger.BeginScope("VirtualCli");
            if (_shellExecutable == null)
            {
                if (doesFileExistAnswerProvider.IsTrueAsync("/bin/sh").GetAwaiter().GetResult())
                {
                    _shellExecutable = "/bin/sh";
                    return;
                }

                if (doesFileExistAnswerProvider.IsTrueAsync("/bin/bash").GetAwaiter().GetResult())
                {
                    _shellExecutable = "/bin/bash";
                    return;
                }

                _logger.LogWarning("Unable to determine the shell. Shell wrapping will be unavailable which limits this class's ability to deliver value.");
            }
        }

        /// <summary>
        /// The command must contain at least one '|'. With sudo, any number of stages is passed to
        /// sh as one string. Without sudo, the command is split into exactly two programs, each
        /// optionally wrapped in the configured shell, and joined with CliWrap's pipe operator.
        /// </summary>
        public async Task<CliOperationResult> ProcessCommandWithAPipe(string command, bool wrapShell = true,
            bool requiresSudo = false)
        {
            // The first eight hex characters of a new GUID, used only to tie together the log
            // lines of this call.
            var commandId = Guid.NewGuid().ToString("N")[..8];
            BufferedCommandResult? bufferedResult = null;
            if (!command.Contains("|"))
            {
                throw new ArgumentOutOfRangeException(nameof(command),
                    "Command does not contain a pipe operand but is called as piped. Something is wrong.");
            }

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                var opId = OperationContext.CurrentOperationId;
                if (!string.IsNullOrEmpty(opId))
                {
                    _logger.LogTrace($"[Op:{opId}] [Cmd:{commandId}] Executing piped: {command}");
                }
                else
                {
                    _logger.LogTrace($"[Cmd:{commandId}] Executing piped: {command}");
                }
            }
            if (requiresSudo)
            {
                // For sudo commands with pipes, wrap the entire pipeline in a shell
                var escapedCommand = command.Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");

                // As root, sh runs directly; otherwise sudo runs sh. The escaping keeps embedded
                // double quotes from ending the -c argument early: grep "a b" | wc -l becomes -c
                // "grep \"a b\" | wc -l". Dollar signs and backticks are escaped the same way.
                var sudoResult = IsRunningAsRoot()
                    ? await ExecuteCommand("sh", $"-c \"{escapedCommand}\"", useShell: false, requiresSudo: false)
                    : await ExecuteCommand("sudo", $"sh -c \"{escapedCommand}\"", useShell: false, requiresSudo: false);
                // A success is logged only when Trace is enabled. A failure enters this block at
                // any level and is logged at Debug.
                if (_logger.IsEnabled(LogLevel.Trace) || sudoResult.Status != OperationResultStatus.Success)
                {
                    var opId = OperationContext.CurrentOperationId;
                    var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                    
                    if (sudoResult.Status == OperationResultStatus.Success)
                    {
                        var stdout = sudoResult.StandardOutput ?? "";
                        // Long output is cut for the log only. For example, 1200 characters become
                        // the first 500 followed by "... (1200 chars total)"; the returned result
                        // keeps the full text.
                        if (stdout.Length > 500)
                            stdout = stdout[..500] + $"... ({sudoResult.StandardOutput.Length} chars total)";
                        stdout = stdout.Replace("\n", " ").Replace("\r", "").Trim();
                        _logger.LogTrace($"{opPrefix}[Cmd:{commandId}] Piped success (exit: 0)" + 
                                      (string.IsNullOrWhiteSpace(stdout) ? "" : $" Output: {stdout}"));
                    }
                    else
                    {
                        var stderr = sudoResult.ErrorOutput ?? "";
                        if (!string.IsNullOrWhiteSpace(stderr))
                        {
                            stderr = stderr.Replace("\n", " ").Replace("\r", "").Trim();
                        }
                        _logger.LogDebug($"{opPrefix}[Cmd:{commandId}] Piped failed (exit: {sudoResult.ExitCode})" + 
                                       (string.IsNullOrWhiteSpace(stderr) ? "" : $" Error: {stderr}"));
                    }
                }
                return sudoResult;
            }

            // Each part becomes "program arguments " so the program name ends at its first space, arguments or not.
            var commands = command.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(part => part.TrimStart(' ') + " ").ToArray();
            // More than two stages throw, because the code below reads only commands[0] and
            // commands[1].
            if (commands.Length > 2)
            {
                throw new NotImplementedException(
                    $"It was requested to pipe more then two commands but this version of {GetType()} does not support piping more then two commands.");
            }

            // Each stage becomes "<shell> -c "<stage>"". For example, with /bin/sh, "grep foo "
            // becomes /bin/sh -c "grep foo ", so the split below gives the program /bin/sh and the
            // arguments -c "grep foo ".
            if (wrapShell)
            {
                for (var i = 0; i < commands.Length; i++)
                {
                    var commandPart = commands[i];
                    commandPart = commandPart.TrimStart(' ');
                    var commandPartWithArguments = GetShellWrappedCommand(commandPart);
                    var commandPartWithoutArguments = commandPartWithArguments.Item1;
                    var arguments = commandPartWithArguments.Item2.Length == 1
                        ? commandPartWithArguments.Item2[0]
                        : string.Join(" ", commandPartWithArguments.Item2);
                    commands[i] = $"{commandPartWithoutArguments} {arguments}";
                }
            }
            
            // Each stage is split at its first space into a program name and its arguments. This
            // always finds a space, because each stage ends with an added space or has one after
            // the shell path. For example, "sort -r " gives "sort" and "-r ".
            var preCommand = commands[0][..commands[0].IndexOf(" ")];
            var preArgs = commands[0][(commands[0].IndexOf(" ") + 1)..];
            var postCommand = commands[1][..commands[1].IndexOf(" ")];
            var postArgs = commands[1][(commands[1].IndexOf(" ") + 1)..];
            // CliWrap's | operator feeds the first program's standard output into the second. No
            // WithValidation(None) is set here, so a non-zero exit code comes back as the
            // exception caught below rather than as a result.
            var cmd = CliWrap.Cli.Wrap(preCommand).WithArguments(preArgs) |
                      CliWrap.Cli.Wrap(postCommand).WithArguments(postArgs);

            string errMessage;
            try
            {
                bufferedResult = await cmd.ExecuteBufferedAsync();
                var stdOut = bufferedResult.StandardOutput.CleanupNextLine();
                var stdErr = bufferedResult.StandardError.CleanupNextLine();
                // The exit code is written as 0, because under the default validation a non-zero
                // exit would already have thrown.
                var operationResult = new CliOperationResult(OperationResultStatus.Success, stdOut, stdErr, 0);
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    var logOut = stdOut;
                    if (!string.IsNullOrWhiteSpace(logOut))
                    {
                        logOut = logOut.Replace("\n", " ").Replace("\r", "").Trim();
                    }
                    var opId = OperationContext.CurrentOperationId;
                    var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                    _logger.LogTrace($"{opPrefix}[Cmd:{commandId}] Piped success" + 
                                  (string.IsNullOrWhiteSpace(logOut) ? "" : $" Output: {logOut}"));
                }
                return operationResult;
            }
            catch (Exception exception)
            {
                // The failure is summarised from the exception text. A line such as "... returned
                // a non-zero exit code (2)." gives exit code "2" through the \((\d+)\) pattern,
                // and "unknown" when nothing matches. The command comes from a "Command:" line, or
                // from the line after a bare "Command:".
                errMessage = exception.Message;

                if (exception.InnerException != null)
                {
                    var innerExceptionMessage = exception.InnerException.Message;
                    if (innerExceptionMessage.Contains("returned a non-zero exit code"))
                    {
                        // This is a command exit code error, not an internal exception
                        var lines = innerExceptionMessage.Split('\n');
                        var exitCodeLine = lines.FirstOrDefault(l => l.Contains("exit code")) ?? "";
                        var commandLine = lines.FirstOrDefault(l => l.StartsWith("Command:")) ?? "";
                        var exitCodeMatch = System.Text.RegularExpressions.Regex.Match(exitCodeLine, @"\((\d+)\)");
                        
                        var exitCode = exitCodeMatch.Success ? exitCodeMatch.Groups[1].Value : "unknown";
                        var errorCommand = commandLine.Replace("Command:", "").Trim();
                        
                        if (string.IsNullOrEmpty(errorCommand) && lines.Length > 1)
                        {
                            var commandIndex = Array.FindIndex(lines, l => l == "Command:");
                            if (commandIndex >= 0 && commandIndex < lines.Length - 1)
                            {
                                errorCommand = lines[commandIndex + 1].Trim();
                            }
                        }
                        
                        errorCommand = errorCommand.Replace("\n", " ").Replace("\r", "").Trim();
                        _logger.LogError($"Command failed with exit code {exitCode}: {errorCommand}");
                    }
                    else
                    {
                        _logger.LogError($"Command failed: {innerExceptionMessage.Split('\n')[0]}");
                    }
                }
                else
                {
                    _logger.LogError($"Command failed: {exception.Message}");
                }
                
                // bufferedResult is non-null only when the exception came after the pipeline had
                // finished, in which case its captured standard error replaces the exception
                // message.
                if (bufferedResult != null)
                {
                    errMessage = bufferedResult.StandardError.CleanupNextLine();
                    if (!string.IsNullOrWhiteSpace(errMessage))
                    {
                        _logger.LogError("Standard error: " + errMessage);
                    }

                    _logger.LogDebug($@"Exit code: {bufferedResult.ExitCode}");
                }

                // The exit code is taken from a CommandExecutionException, and is 0 for any other
                // exception.
                var commandResult = new CliOperationResult(OperationResultStatus.FailedUnexpectedly, string.Empty, errMessage, (exception as CommandExecutionException)?.ExitCode ?? 0);
                return commandResult;
            }
        }

        /// <summary>
        /// Shell wrapping happens before sudo is added, because the shell case inserts sudo just
        /// after the -c " that wrapping produces. For example, ("ls", "-la") with both flags, when
        /// not root, runs the shell with -c "sudo ls -la"; without the shell it runs sudo with "ls
        /// -la". Any exit code is returned in the result rather than thrown.
        /// </summary>
        public async Task<CliOperationResult> ExecuteCommand(string command, string arguments, bool useShell = false,
            bool requiresSudo = false)
        {
            var commandId = Guid.NewGuid().ToString("N")[..8];
            // The unmodified command and arguments are kept for the trace line, so the log shows
            // what was asked for instead of the wrapper.
            var originalCommand = command;
            var originalArguments = arguments;
            
            if (useShell)
            {
                var commandWithArguments = GetShellWrappedCommand(command, arguments);
                command = commandWithArguments.Item1;
                arguments = string.Join(" ", commandWithArguments.Item2);
            }

            if (requiresSudo && !IsRunningAsRoot())
            {
                if (useShell)
                {
                    // For shell commands, we need to modify the command string inside the quotes
                    arguments = arguments.Replace("-c \"", "-c \"sudo ");
                }
                else
                {
                    // For direct commands, prepend sudo
                    arguments = $"{command} {arguments}".Trim();
                    command = "sudo";
                }
            }

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                // Log the actual command being executed, not the shell wrapper
                string actualCommand;
                // The log text is whatever lies between the first -c " and the last quote, so -c
                // "sudo ls -la" is logged as sudo ls -la. When IndexOf finds nothing, cIndex is -1
                // + 4 = 3, and the >= 4 test falls back to the original text.
                if (useShell && arguments.Contains("-c "))
                {
                    // Extract the actual command from shell wrapper
                    var cIndex = arguments.IndexOf("-c \"") + 4;
                    var lastQuoteIndex = arguments.LastIndexOf("\"");
                    if (cIndex >= 4 && lastQuoteIndex > cIndex)
                    {
                        actualCommand = arguments.Substring(cIndex, lastQuoteIndex - cIndex);
                    }
                    else
                    {
                        actualCommand = $"{originalCommand} {originalArguments}";
                    }
                }
                else if (requiresSudo && !useShell)
                {
                    actualCommand = $"sudo {originalCommand} {originalArguments}";
                }
                else
                {
                    actualCommand = $"{originalCommand} {originalArguments}";
                }
                var opId = OperationContext.CurrentOperationId;
                if (!string.IsNullOrEmpty(opId))
                {
                    _logger.LogTrace($"[Op:{opId}] [Cmd:{commandId}] Executing: {actualCommand.Trim()}");
                }
                else
                {
                    _logger.LogTrace($"[Cmd:{commandId}] Executing: {actualCommand.Trim()}");
                }
            }

            BufferedCommandResult? executionResult = null;
            // Validation is turned off, so a non-zero exit code is returned as a
            // FailedUnexpectedly result instead of throwing.
            var cliCommand = CliWrap.Cli.Wrap(command).WithArguments(arguments).WithValidation(CommandResultValidation.None);
            try
            {
                executionResult = await cliCommand.ExecuteBufferedAsync();
                var status = executionResult.ExitCode == 0
                    ? OperationResultStatus.Success
                    : OperationResultStatus.FailedUnexpectedly;
                var operationResult =
                    new CliOperationResult(status, executionResult.StandardOutput.CleanupNextLine(), executionResult.StandardError.CleanupNextLine(), executionResult.ExitCode);
                    
                // Log command completion with output
                if (_logger.IsEnabled(LogLevel.Trace) || status != OperationResultStatus.Success)
                {
                    var stdout = operationResult.StandardOutput;
                    if (!string.IsNullOrWhiteSpace(stdout))
                    {
                        // Include full stdout
                        stdout = stdout.Replace("\n", " ").Replace("\r", "").Trim();
                    }
                    var opId = OperationContext.CurrentOperationId;
                    var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                    var cmdPrefix = $"[Cmd:{commandId}] ";
                    if (status == OperationResultStatus.Success)
                    {
                        _logger.LogTrace($"{opPrefix}{cmdPrefix}Success (exit: {executionResult.ExitCode})" + 
                                      (string.IsNullOrWhiteSpace(stdout) ? "" : $" Output: {stdout}"));
                    }
                    else
                    {
                        var stderr = operationResult.ErrorOutput;
                        if (!string.IsNullOrWhiteSpace(stderr))
                        {
                            stderr = stderr.Replace("\n", " ").Replace("\r", "").Trim();
                        }
                        _logger.LogDebug($"{opPrefix}{cmdPrefix}Failed (exit: {executionResult.ExitCode})" + 
                                       (string.IsNullOrWhiteSpace(stderr) ? "" : $" Error: {stderr}"));
                    }
                }
                return operationResult;
            }
            catch (Exception exception)
            {
                // Reached when the program cannot be run or when a later step throws. The result's
                // exit code is always 0, so callers have to check Status.
                var stdErr = exception.Message;

                if (exception.InnerException != null)
                {
                    var innerExceptionMessage = exception.InnerException.Message;
                    if (innerExceptionMessage.Contains("returned a non-zero exit code"))
                    {
                        // This is a command exit code error, not an internal exception
                        var lines = innerExceptionMessage.Split('\n');
                        var exitCodeLine = lines.FirstOrDefault(l => l.Contains("exit code")) ?? "";
                        var commandLine = lines.FirstOrDefault(l => l.StartsWith("Command:")) ?? "";
                        var exitCodeMatch = System.Text.RegularExpressions.Regex.Match(exitCodeLine, @"\((\d+)\)");
                        
                        var exitCode = exitCodeMatch.Success ? exitCodeMatch.Groups[1].Value : "unknown";
                        var errorCommand = commandLine.Replace("Command:", "").Trim();
                        
                        // If command line is empty, the actual command might be on the next line
                        if (string.IsNullOrEmpty(errorCommand) && lines.Length > 1)
                        {
                            var commandIndex = Array.FindIndex(lines, l => l == "Command:");
                            if (commandIndex >= 0 && commandIndex < lines.Length - 1)
                            {
                                errorCommand = lines[commandIndex + 1].Trim();
                            }
                        }
                        
                        errorCommand = errorCommand.Replace("\n", " ").Replace("\r", "").Trim();
                        _logger.LogError($"Command failed with exit code {exitCode}: {errorCommand}");
                    }
                    else
                    {
                        _logger.LogError($"Command failed: {innerExceptionMessage.Split('\n')[0]}");
                    }
                }
                else
                {
                    _logger.LogError($"Command failed: {exception.Message}");
                }
                
                // executionResult is non-null only when the process finished before the exception.
                if (executionResult != null)
                {
                    stdErr = executionResult.StandardError.CleanupNextLine();
                    if (!string.IsNullOrWhiteSpace(stdErr))
                    {
                        _logger.LogError("Standard error: " + stdErr);
                    }

                    _logger.LogDebug($@"Exit code: {executionResult.ExitCode}");
                }

                var commandResult = new CliOperationResult(OperationResultStatus.FailedUnexpectedly, string.Empty, stdErr, 0);
                return commandResult;
            }
        }

        /// <summary>
        /// Finds the Unix flavour on every call by running uname -a through ExecuteCommand, then
        /// runs the command under script. The Windows exception is thrown outside the try, so it
        /// reaches the caller. Any other PlatformID leaves the platform empty, which gives script
        /// no arguments.
        /// </summary>
        public async Task<CliOperationResult> ExecuteCommandScriptWrapped(string fullCommand, bool requiresSudo = false)
        {
            var commandId = Guid.NewGuid().ToString("N")[..8];
            if (_logger.IsEnabled(LogLevel.Debug)) 
            {
                var opId = OperationContext.CurrentOperationId;
                var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                _logger.LogDebug($"{opPrefix}[Cmd:{commandId}] Script-wrapping: {fullCommand}");
            }
            var contextRelevantPlatform = string.Empty;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                    // Only the output's FreeBSD check is used, and only when the runtime does not
                    // report macOS.
                    var osType = await ExecuteCommand("uname", "-a");
                    // Modern .NET reports macOS as Unix too.
                    contextRelevantPlatform = RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macos"
                        : osType.StandardOutput.Contains("FreeBSD") ? "freebsd" : "linux";
                    break;
                case PlatformID.MacOSX:
                    contextRelevantPlatform = "macos";
                    break;
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    throw new Exception("Calling command wrapped in a script is irrelevant for Windows environment.");
            }

            // Add sudo to the command if needed
            if (requiresSudo && !IsRunningAsRoot())
            {
                // sudo is added before the script arguments are built, so it runs inside the
                // script session.
                fullCommand = $"sudo {fullCommand}";
            }
    
            var parameters = GetScriptWrappedParameters(fullCommand, contextRelevantPlatform);
            var executionOutput = string.Empty;
            // Standard output is collected line by line, with a newline after each line. Standard
            // error is not captured, and the default validation makes a non-zero exit throw into
            // the catch below.
            var command = CliWrap.Cli.Wrap("script").WithArguments(parameters).WithStandardOutputPipe(PipeTarget.ToDelegate(
                (string s) =>
                {
                    executionOutput = executionOutput + s + Environment.NewLine;
                }));
            try
            {
                await command.ExecuteAsync();
                // A success always reports exit code 0 and empty error output.
                var operationResult = new CliOperationResult(OperationResultStatus.Success, executionOutput.CleanupNextLine(), string.Empty, 0);
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    var logOut = operationResult.StandardOutput;
                    if (!string.IsNullOrWhiteSpace(logOut))
                    {
                        logOut = logOut.Replace("\n", " ").Replace("\r", "").Trim();
                    }
                    var opId = OperationContext.CurrentOperationId;
                    var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                    _logger.LogDebug($"{opPrefix}[Cmd:{commandId}] Script success" + 
                                  (string.IsNullOrWhiteSpace(logOut) ? "" : $" Output: {logOut}"));
                }
                return operationResult;
            }
            catch (Exception exception)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    var opId = OperationContext.CurrentOperationId;
                    var opPrefix = !string.IsNullOrEmpty(opId) ? $"[Op:{opId}] " : "";
                    _logger.LogDebug($"{opPrefix}[Cmd:{commandId}] Script failed: {exception.Message}");
                }
                // The exit code comes from a CommandExecutionException, and is 0 for any other
                // failure.
                return new CliOperationResult(OperationResultStatus.FailedUnexpectedly, string.Empty, exception.Message, (exception as CommandExecutionException)?.ExitCode ?? 0);
            }
        }

        /// <summary>
        /// The BSD and macOS form takes the file before the command, while the Linux form takes -c
        /// "command" before the file. /dev/null is the file in both. For example, on Linux "ls -l"
        /// becomes -q -c "ls -l" /dev/null. An unrecognised platform returns an empty string.
        /// </summary>
        private string GetScriptWrappedParameters(string originalCommand, string contextRelevantPlatform)
        {
            var scriptParameters = string.Empty;
            switch (contextRelevantPlatform)
            {
                case "freebsd":
                case "macos":
                    scriptParameters = $"-q /dev/null {originalCommand}";
                    break;
                case "linux":
                    scriptParameters = $"-q -c \"{originalCommand}\" /dev/null";
                    break;
            }

            return scriptParameters;
        }

        
        /// <summary>
        /// Returns the shell path and the two arguments "-c" and the quoted "command arguments".
        /// For example, ("ls", "-la") gives ["-c", "\"ls -la\""]. Quotes inside the command are not
        /// escaped.
        /// </summary>
        private Tuple<string, string[]> GetShellWrappedCommand(string command, string arguments)
        {
            var shellArguments = new[] { "-c", $"\"{command} {arguments}\"" };
            return new Tuple<string, string[]>(_shellExecutable!, shellArguments);
        }

        /// <summary>
        /// Same as the overload above, but for a command whose arguments are already in the string.
        /// </summary>
        private Tuple<string, string[]> GetShellWrappedCommand(string commandWithArguments)
        {
            var shellArguments = new[] { "-c", $"\"{commandWithArguments}\"" };
            return new Tuple<string, string[]>(_shellExecutable!, shellArguments);
        }
        
        /// <summary>
        /// Root means an effective user id of 0. On Windows, or when the native call fails, it
        /// returns false, so callers then add sudo.
        /// </summary>
        private static bool IsRunningAsRoot()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return false;
            
            try
            {
                // Use direct P/Invoke to geteuid() system call
                return Libc.geteuid() == 0;
            }
            catch
            {
                // Fallback: assume we need sudo if all else fails
                return false;
            }
        }
        
        // P/Invoke declarations for system calls
        private static class Libc
        {
            /// <summary>
            /// Binds to geteuid in the native library named libc. A load or lookup failure throws
            /// when the method is called, and IsRunningAsRoot catches it.
            /// </summary>
            [DllImport("libc", SetLastError = true)]
            public static extern int geteuid();
        }
    }
}
