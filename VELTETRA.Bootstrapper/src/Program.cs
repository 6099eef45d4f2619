/*
 * Entry point that builds the console and container, resolves the hotspot manager, and runs the
 * verb named by the first argument with the rest as its parameters, returning 0 on success.
 */
using Autofac;
using VELTETRA.Common;
using VELTETRA.HotspotManager;
using VELTETRA.Utils.Console;

namespace VELTETRA.Bootstrapper;

public class Program
{
	public static async Task<int> Main(string[] args)
	{
		var console = ConsolePreparator.Prepare("Bootstrapper", typeof(Program).Assembly, [typeof(HotspotModule).Assembly]);
		var hotspotManager = console.Container.Resolve<VELTETRA.HotspotManager.HotspotManager>();

		// Without arguments it lists the verbs and exits with 2.
		if (args.Length == 0)
		{
			console.SystemSays($"Usage: VELTETRA.Bootstrapper <{string.Join('|', hotspotManager.Verbs)}> [parameters...]");
			return 2;
		}

		// Only the four exception types below become a refusal with exit 1; any other exception
		// leaves Main.
		try
		{
			await hotspotManager.ProcessVerb(args[0], console.TaskCancellationTokenSource.Token, args[1..]);
			console.VELTETRASays($"{args[0]} succeeded.");
			return 0;
		}
		catch (Exception e) when (e is IncorrectUsageAttemptException or PlatformNotSupportedException or PrerequisitesNotSatisfiedException or ArgumentException)
		{
			console.SystemSays($"{args[0]} refused: {e.Message}");
			return 1;
		}
	}
}
