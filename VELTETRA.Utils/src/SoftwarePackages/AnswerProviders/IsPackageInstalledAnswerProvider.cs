/*
 * Answers whether a named software package is installed by asking the package manager provider
 * which manager this system uses, then running that manager's own query. Only apt, choco, brew and
 * the PowerShell Install-Package path are handled, and each runs one command through VirtualCli
 * and turns its standard output into yes or no. The package name must arrive as the first element
 * of the parameters array or as the single string parameter; the overloads without one throw.
 */
using VELTETRA.Meta;
using Newtonsoft.Json;
using VELTETRA.Utils.Cli;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using CliWrap;
using VELTETRA.Utils.Platform.DataObjects;

namespace VELTETRA.Utils.SoftwarePackages.AnswerProviders;

public class IsPackageInstalledAnswerProvider
    (PlatformPackageManagerNameAnswerProvider platformPackageManagerNameAnswerProvider,
    VirtualCli _virtualCli,
    ILogger<IsPackageInstalledAnswerProvider> logger)
    : IIsTrueAnswerProvider
{
    private readonly PlatformPackageManagerNameAnswerProvider _platformPackageManagerNameAnswerProvider = platformPackageManagerNameAnswerProvider;
    private readonly ILogger<IsPackageInstalledAnswerProvider> _logger = logger;

    /// <summary>
    /// With no package name there is nothing to query, so both parameterless overloads throw
    /// instead of answering.
    /// </summary>
    public Task<bool> IsTrueAsync()
    {
        throw new ArgumentOutOfRangeException("A package name to check should be provided but was not. Nothing to check.");
    }

    public Task<bool> IsTrueAsync(CancellationToken ct = default)
    {
        throw new ArgumentOutOfRangeException("A package name to check should be provided but was not. Nothing to check.");
    }

    public async Task<bool> IsTrueAsync(string[]? parameters = null, CancellationToken ct = default)
    {
        using (_logger.BeginScope(nameof(IsPackageInstalledAnswerProvider) + " => " + nameof(IsTrueAsync)))
        {
            if(parameters.Length < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(parameters), "A package name to check should be provided but was not. Nothing to check.");
            }
            // Only the first element is used, and any extra elements are ignored.
            var packageToCheck = parameters[0];
            bool result;

            var packageManager = await _platformPackageManagerNameAnswerProvider.AnswerAsync(ct);
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Package manager to be used is " + packageManager + ".");
            }
            // An empty name means the provider found no manager, for example a Windows machine
            // with neither choco nor Install-Package.
            if (string.IsNullOrEmpty(packageManager))
            {
                throw new Exception("Unable to determine a package manager for the current system. Can't proceed.");
            }
            switch (packageManager)
            {
                case "apt":
                    {
                        result = await IsAptPackageInstalled(packageToCheck);
                        break;
                    }
                case "Install-Package":
                    result = await IsPackageManagementPackageInstalled(packageToCheck);
                    break;
                case "choco":
                    result = await IsChocoPackageInstalled(packageToCheck);
                    break;
                case "brew":
                    result = await IsBrewPackageInstalled(packageToCheck);
                    break;
                // Manager names the provider can return but this switch lacks, such as apk, dnf or
                // port, end up here.
                default:
                    throw new Exception("Unable to determine if package is installed on a given system.");
            }
            return result;
        }
    }

    private async Task<bool> IsBrewPackageInstalled(string packageToCheck)
    {
        var managerCommand = "brew";
        var listArgs = @"list "+ packageToCheck;
        var listResult = await _virtualCli.ExecuteCommand(managerCommand, listArgs);
        // Empty output is read as not installed. Any output at all means installed, because Split
        // always returns at least one element, so the length test below always passes.
        if(String.IsNullOrEmpty(listResult.StandardOutput))
        {
            return false;
        }
        var list = listResult.StandardOutput.Split("\n");
        bool result = false;
        if (list.Length > 0)
        {
            result = true;
        }
        return result;
    }

    private async Task<bool> IsChocoPackageInstalled(string packageToCheck)
    {
        var args = "list "+packageToCheck+" --localonly --exact";
        var result = await _virtualCli.ExecuteCommand("choco", args);
        // Installed only when the output has more than two non-empty lines: three lines give true
        // and two give false.
        var processedResult = result.StandardOutput.Split("\n", StringSplitOptions.RemoveEmptyEntries).Length > 2;
        return processedResult;
    }

    /// <summary>
    /// A null name still becomes a one-element array, so the length check passes and the null
    /// reaches the manager-specific check.
    /// </summary>
    public Task<bool> IsTrueAsync(string? parameter = null, CancellationToken ct = default)
    {
        return IsTrueAsync(new[] { parameter }, ct);
    }

    private async Task<bool> IsAptPackageInstalled(string packageToCheck)
    {
        var managerCmd = "apt";
        // Wraps the name in single quotes for the shell and turns each embedded quote into '\'' so
        // the script sees one literal word; for example, a'b becomes 'a'\''b'.
        var quotedPackage = "'" + (packageToCheck ?? string.Empty).Replace("'", "'\\''") + "'";
        var aptArgs = $@"-qq list -a {quotedPackage}";
        var cmd = $@"{managerCmd} {aptArgs}";

        var programResult = await _virtualCli.ExecuteCommandScriptWrapped(cmd, false);
        var programLines = programResult.StandardOutput.Split("\n");
        bool result = false;
        foreach (var line in programLines)
        {
            // apt list shows package state in square brackets. A line counts as installed when its
            // last bracketed group contains "installed", as in [installed] or
            // [installed,automatic]; lines with no brackets are skipped.
            MatchCollection matches = Regex.Matches(line, @"\[.*?\]");
            if (matches.Count > 0 && matches.Last().Value.Contains("installed"))
            {
                result = true;
                break;
            }
        }
        return result;
    }
   
    private async Task<bool> IsPackageManagementPackageInstalled(string packageToCheck)
    {
        using (_logger.BeginScope("IsPackageManagementPackageInstalled"))
        {
            // Doubling single quotes keeps the name one literal inside PowerShell's '...' string;
            // for example, a'b becomes 'a''b'.
            var escapedPackage = (packageToCheck ?? string.Empty).Replace("'", "''");
            // Get-Package with the Programs provider and -IncludeWindowsInstaller searches
            // installed programs, including Windows Installer entries, and ConvertTo-Json turns
            // the result into text the JSON parser can read.
            var powershellScript = @"(Get-Package -Provider Programs -IncludeWindowsInstaller -Name '" + escapedPackage + "') | ConvertTo-Json";
            var requestOptions = "-Command \" & {" + powershellScript + "}\"";
            var packageSearchResult = await _virtualCli.ExecuteCommand("powershell", requestOptions);
            var resultString = packageSearchResult.StandardOutput;
            if (_logger.IsEnabled(LogLevel.Debug)) _logger.LogDebug("Get-Package response is: " + resultString);
            // No match produces no JSON, so blank output is the not-installed answer.
            if (string.IsNullOrWhiteSpace(resultString))
            {
                return false;
            }
            // Parse the JSON array or object
            dynamic? jsonObject = JsonConvert.DeserializeObject<dynamic>(resultString);
            dynamic? jsonElement = System.Text.Json.JsonSerializer.Deserialize<dynamic>(resultString);

            jsonObject.Equals(jsonElement);
            // Newtonsoft gives a JArray for several matches and a JObject for one; Count is the
            // element count for an array or the property count for an object.
            bool result = jsonObject.Count > 0;

            return result;
        }
    }
}
