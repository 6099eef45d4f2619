/*
 * Drives a Linux hotspot through three verbs dispatched by ProcessVerb. Check validates the
 * operating system, init system, network stack and Wi-Fi hardware. Start runs the same checks,
 * installs packages, and writes firewall, DNS/DHCP and web-proxy configuration through
 * PlatformConfigurator. It can then wait on a caller-supplied task before it creates the
 * access-point interface. Stop removes that interface. The only mutable state is isInitialized,
 * exposed as IsReady, which Start and Stop set only when they finish without throwing.
 */
using Microsoft.Extensions.Logging;
using VELTETRA.Common;
using VELTETRA.Interactions;
using VELTETRA.Knowledge.Networking.Linux;
using VELTETRA.Knowledge.OperatingSystems.Linux;
using VELTETRA.Meta;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Utils.OperatingSystems.Common;
using VELTETRA.Utils.Platform.DataObjects;
using VELTETRA.Utils.SoftwarePackages.AnswerProviders;

namespace VELTETRA.HotspotManager;

public class HotspotManager : ISupportsInteractions
{
	public List<string> Verbs => new() { "Start", "Stop", "Check" };
	public bool IsReady => isInitialized;

	private readonly IArtifactResolver<PlatformInfo> _platformInfoResolver;
	private readonly IEnsurePackagesInstalledExecutor _ensurePackagesInstalledExecutor;
	private readonly IsPackageInstalledAnswerProvider _isPackageInstalledAnswerProvider;
	private readonly IRemovePackageExecutor _removePackageExecutor;
	private readonly IsSystemdUsedAnswerProvider _isSystemdUsedAnswerProvider;
	private readonly IsNetworkManagerUsedAnswerProvider _isNetworkManagerUsedAnswerProvider;
	private readonly IsAPandWirelessClientCapabilityPresentAnswerProvider
		_isAPandWirelessClientCapabilityPresentAnswerProvider;
	private readonly IsAPmodeCapableInterfacePresentAnswerProvider _isAPmodeCapableInterfacePresentAnswerProvider;
	private readonly DoesFileExistAnswerProvider _doesFileExistsAnswerProvider;
	private readonly DoesDirectoryExistAnswerProvider _doesDirectoryExistAnswerProvider;
	private readonly PlatformConfigurator _platformConfigurator;
	private readonly ILogger _logger;

	private PlatformInfo _platformInfo;
	private bool isInitialized = false;

	public HotspotManager(
		IArtifactResolver<PlatformInfo> platformInfoResolver,
		IEnsurePackagesInstalledExecutor ensurePackagesInstalledExecutor,
		IsPackageInstalledAnswerProvider isPackageInstalledAnswerProvider,
		IRemovePackageExecutor removePackageExecutor,
		IsSystemdUsedAnswerProvider isSystemdUsedAnswerProvider,
		IsNetworkManagerUsedAnswerProvider isNetworkManagerUsedAnswerProvider,
		IsAPandWirelessClientCapabilityPresentAnswerProvider isAPandWirelessClientCapabilityPresentAnswerProvider,
		IsAPmodeCapableInterfacePresentAnswerProvider isAPmodeCapableInterfacePresentAnswerProvider,
		DoesFileExistAnswerProvider doesFileExistAnswerProvider,
		DoesDirectoryExistAnswerProvider doesDirectoryExistAnswerProvider,
		PlatformConfigurator platformConfigurator,
		ILogger logger
	)
	{
		_platformInfoResolver = platformInfoResolver;
		_ensurePackagesInstalledExecutor = ensurePackagesInstalledExecutor;
		_isPackageInstalledAnswerProvider = isPackageInstalledAnswerProvider;
		_removePackageExecutor = removePackageExecutor;
		_isSystemdUsedAnswerProvider = isSystemdUsedAnswerProvider;
		_isNetworkManagerUsedAnswerProvider = isNetworkManagerUsedAnswerProvider;
		_isAPandWirelessClientCapabilityPresentAnswerProvider =
			isAPandWirelessClientCapabilityPresentAnswerProvider;
		_isAPmodeCapableInterfacePresentAnswerProvider = isAPmodeCapableInterfacePresentAnswerProvider;
		_doesFileExistsAnswerProvider = doesFileExistAnswerProvider;
		_doesDirectoryExistAnswerProvider = doesDirectoryExistAnswerProvider;
		_platformConfigurator = platformConfigurator;
		_logger = logger;
	}

	/// <summary>
	/// Installed as one batch during Start. Because "iw" is listed here, it stays installed after a
	/// Start, even though the hardware check alone removes the temporary copy it installed.
	/// </summary>
	private static readonly string[] dependencies = ["iw", "nftables", "nginx", "network-manager"];

	public async Task ProcessVerb(
		string verb,
		CancellationToken ct,
		string[] parameters = null,
		TaskCompletionSource<bool> dependencyTcs = null
	)
	{
		// The membership test is case-sensitive against Verbs, while the switch below compares
		// lowercased text. For example, "start" is rejected here, and only "Start" reaches the
		// "start" case.
		if (!Verbs.Contains(verb))
			throw new IncorrectUsageAttemptException(
				$"Hotspot manager was asked to {verb}, however it can only do: {string.Join(' ', Verbs)}."
			);

		switch (verb.ToLowerInvariant())
		{
			case "check":
				await Check(parameters, ct);
				break;
			case "start":
				await Initialize(parameters, ct, dependencyTcs);
				break;
			case "stop":
				// If removal throws, the assignment below is skipped and the flag keeps its
				// previous value.
				await _platformConfigurator.EnsureAPRemoved();
				isInitialized = false;
				break;
		}
	}

	/// <summary>
	/// Platform checks run before the hardware check, so an unsupported OS, init system or network
	/// manager is reported before any package is touched. The flag is set only when the exact
	/// string "apAndClientMode" is among the parameters.
	/// </summary>
	private async Task Check(string[] parameters, CancellationToken ct)
	{
		bool apAndClientMode = false;
		if (parameters.Contains("apAndClientMode")) apAndClientMode = true;

		await CheckIfPlatformSupported(ct);
		await CheckIfHardwareSupported(apAndClientMode, ct);
	}

	private async Task Initialize(
		string[] parameters,
		CancellationToken ct,
		TaskCompletionSource<bool> dependencyTcs = null
	)
	{
		// Takes the element right after the "webInterfacePort" key. For ["apAndClientMode",
		// "webInterfacePort", "8080"] this yields "8080", which is parsed to 8080. If the key is
		// missing or is the last element, FirstOrDefault gives null, TryParse fails, and Start
		// throws before changing the system.
		string webInterfacePort = parameters
			.SkipWhile(p => p != "webInterfacePort")
			.Skip(1)
			.FirstOrDefault();
		if (!int.TryParse(webInterfacePort, out int webInterfacePortNumber))
		{
			throw new ArgumentException(
				"Web interface port must be specified when starting the hotspot."
			);
		}

		// Checks run first, then packages are installed, then configuration is written and
		// services restarted. The AP interface is created last. A throw at any step leaves
		// isInitialized unchanged.
		await Check(parameters, ct);
		await EnsureDependenciesInstalled(ct);

		await EnsurePlatformConfigured(webInterfacePortNumber, ct);

		// When a task is supplied, all configuration is done first and only radio and AP bring-up
		// wait for it. Its bool result is ignored, but a faulted or cancelled task makes the await
		// throw.
		if (dependencyTcs is not null)
		{
			_logger.LogInformation(
				"Hotspot initialization paused, waiting for API to start..."
			);
			await dependencyTcs.Task;
			_logger.LogInformation(
				"Dependency task finished, continuing hotspot initialization."
			);
		}

		await DoActualAPStart(ct);

		isInitialized = true;
	}

	private async Task DoActualAPStart(CancellationToken ct)
	{
		await _platformConfigurator.EnableRadioWifi();
		await _platformConfigurator.EnsureAPAdded();
	}

	private async Task CheckIfHardwareSupported(bool apAndClientMode, CancellationToken ct)
	{
		// Records that iw was installed only for this probe, so it can be removed again
		// afterwards.
		bool shouldRemoveIw = false;
		if (!await _isPackageInstalledAnswerProvider.IsTrueAsync("iw"))
			if ((await _ensurePackagesInstalledExecutor.Execute("iw")).Status == OperationResultStatus.Success)
				shouldRemoveIw = true;
			else
				throw new PrerequisitesNotSatisfiedException(
					"Current system can't be modified to ensure correct Hotspot Manager initialization."
				);

		// The cast gives the conditional expression a common type, because the two provider
		// classes differ. Either provider is then called with an empty argument list.
		bool requiredModeSupported = await (apAndClientMode ? (IIsTrueAnswerProvider)_isAPandWirelessClientCapabilityPresentAnswerProvider : _isAPmodeCapableInterfacePresentAnswerProvider).IsTrueAsync([], ct);

		// Removal happens before the result is acted on, so a temporary install is undone even
		// when the hardware is unsupported.
		if (shouldRemoveIw) await _removePackageExecutor.Execute("iw");

		if (!requiredModeSupported)
			throw new PrerequisitesNotSatisfiedException(
				"Current hardware doesn't support simultaneous requested mode of Hotspot operation. Can't proceed initializing the Hotspot Manager."
			);
	}

	/// <summary>
	/// The nftables file is written before it is reloaded, and nginx is disabled before its site is
	/// set up. NetworkManager is restarted last, after the dnsmasq file is in place. The port is
	/// used only by the nginx step.
	/// </summary>
	private async Task EnsurePlatformConfigured(int webInterfacePort, CancellationToken ct)
	{
		await _platformConfigurator.SetNftablesConfiguration();
		await _platformConfigurator.ReloadNftables();
		await _platformConfigurator.AddDnsmasqConfiguration();
		await _platformConfigurator.EnsureNginxIsDisabled();
		await _platformConfigurator.SetupNginxSites(webInterfacePort);
		await _platformConfigurator.RestartNetworkManager();
	}

	private async Task EnsureDependenciesInstalled(CancellationToken ct)
	{
		// Any status other than Success aborts Start with a generic Exception before any
		// configuration is written.
		if ((await _ensurePackagesInstalledExecutor.Execute(dependencies, ct)).Status !=
		    OperationResultStatus.Success)
			throw new Exception(GetType() + " was unable to install it's dependencies on the host system. Unable to proceed initialization.");
	}


	private async Task CheckIfPlatformSupported(CancellationToken ct)
	{
		_platformInfo = await _platformInfoResolver.ResolveAsync(ct);

		if (_platformInfo.OperatingSystem != OS.Linux)
			throw new PlatformNotSupportedException("Hotspot management is not supported except for Linux OS.");

		if (!await _isSystemdUsedAnswerProvider.IsTrueAsync())
			throw new PlatformNotSupportedException(
				"Hotspot management can't proceed as the current system isn't using systemd, which is required for further configuration of the hotspot."
			);

		if (!await _isNetworkManagerUsedAnswerProvider.IsTrueAsync())
			throw new PlatformNotSupportedException(
				"Hotspot management can't proceed as the current system isn't using NetworkManager, which is required for further configuration of the hotspot."
			);
	}
}
