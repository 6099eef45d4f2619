namespace VELTETRA.HotspotManager;

using System;
using System.Threading.Tasks;
using VELTETRA.Utils.Cli;
using VELTETRA.Utils.FileSystem.AnswerProviders;
using VELTETRA.Common;

public class PlatformConfigurator
{
	private readonly VirtualCli _virtualCli;
	private readonly DoesDirectoryExistAnswerProvider _doesDirectoryExistAnswerProvider;
	private readonly DoesFileExistAnswerProvider _doesFileExistAnswerProvider;

	public PlatformConfigurator(
		VirtualCli virtualCli,
		DoesDirectoryExistAnswerProvider doesDirectoryExistAnswerProvider,
		DoesFileExistAnswerProvider doesFileExistAnswerProvider
	)
	{
		_virtualCli = virtualCli;
		_doesDirectoryExistAnswerProvider = doesDirectoryExistAnswerProvider;
		_doesFileExistAnswerProvider = doesFileExistAnswerProvider;
	}

	public async Task SetNftablesConfiguration()
	{
		string nftablesConfig = @"#!/usr/sbin/nft -f

#Config is automatically overwritten by VELTETRA.HotspotManager.PlatformConfigurator
flush ruleset

table inet captive_portal {
    chain prerouting {
        type nat hook prerouting priority -100; policy accept;
        iifname ""uap0"" ip saddr 10.42.0.0/24 tcp dport 80 dnat ip to 10.42.0.1:80
        iifname ""uap0"" ip saddr 10.42.0.0/24 udp dport 53 dnat ip to 10.42.0.1:53
        iifname ""uap0"" ip saddr 10.42.0.0/24 tcp dport 53 dnat ip to 10.42.0.1:53
    }
}

table inet filter {
    chain input {
        type filter hook input priority 0; policy drop;
        iifname ""uap0"" udp dport 67 accept  # DHCP
        iifname ""uap0"" udp dport 53 accept  # DNS
        iifname ""uap0"" tcp dport 53 accept  # DNS
        iifname ""uap0"" tcp dport 80 accept  # nginx for clients
        iifname ""usb0"" accept  # All usb0
        iifname ""lo"" accept # All local
        ct state established,related accept  # Replies to the device's own connections
        ip daddr 10.42.0.1 tcp dport 80 accept  # Local access to nginx
        ip daddr 10.42.0.1 tcp dport 5000 accept  # Local access to app
    }

    chain forward {
        type filter hook forward priority -10; policy drop;  # Block internet
    }

    chain output {
        type filter hook output priority 0; policy accept;
    }
}";

		try
		{
			string filePath = "/etc/nftables.conf";
			string backupPath = "/etc/nftables.conf.orig";

			// The comparison ignores CRLF versus LF and surrounding whitespace. An identical file
			// returns early, so no backup is made and nothing is written.
			if (await _doesFileExistAnswerProvider.IsTrueAsync(filePath))
			{
				string currentContent =
					(await File.ReadAllTextAsync(filePath)).Replace("\r\n", "\n").Trim();
				string newContent = nftablesConfig.Replace("\r\n", "\n").Trim();
				if (string.Equals(currentContent, newContent,
					    StringComparison.Ordinal))
				{
					Console.WriteLine(
						"The current nftables configuration already matches. No changes needed.");
					return;
				}

				// A backup is made only when none exists yet, so it keeps the first differing file
				// found and later runs never replace it. The file is moved, not copied, so the
				// write below creates it fresh.
				if (!await _doesFileExistAnswerProvider.IsTrueAsync(backupPath))
				{
					File.Move(filePath, backupPath);
					Console.WriteLine("Created backup of existing configuration at " + backupPath);
				}
				else
				{
					Console.WriteLine("Backup file " + backupPath +
					                  " already exists, not overwriting backup");
				}
			}

			await File.WriteAllTextAsync(filePath, nftablesConfig);

			Console.WriteLine("nftables configuration has been successfully written to " + filePath);
		}
		catch (Exception ex)
		{
			// Rethrowing makes Start stop before the reload.
			Console.WriteLine("Error setting nftables configuration: " + ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Loads the file just written. Non-success results and exceptions are both only logged, so
	/// Start continues even when the rules were not applied.
	/// </summary>
	public async Task ReloadNftables()
	{
		try
		{
			var reloadNftablesResult = await _virtualCli.ExecuteCommand("nft", "-f /etc/nftables.conf", false, true);

			if (reloadNftablesResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("nftables rules have been successfully reloaded");
			}
			else
			{
				Console.WriteLine("Failed to reload nftables rules: " + reloadNftablesResult.ErrorOutput);
				Console.WriteLine($"Exit code: {reloadNftablesResult.ExitCode}");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error reloading nftables: " + ex.Message);
		}
	}

	public async Task AddDnsmasqConfiguration()
	{
		string configContent =
			@"# Scope to uap0 only
interface=uap0
bind-interfaces

# Initially, all DNS resolves to 10.42.0.1 (captive portal)
address=/#/10.42.0.1

# Local hostname
host-record=configure.veltetra,10.42.0.1

dhcp-option=3,10.42.0.1  # Gateway is the VELTETRA itself
dhcp-option=6,10.42.0.1  # DNS is the VELTETRA itself
# Captive portal signal
dhcp-option=114,http://configure.veltetra
dhcp-option=160,http://configure.veltetra

address=/clients1.google.com/10.42.0.1
address=/clients3.google.com/10.42.0.1
address=/connectivitycheck.android.com/10.42.0.1
address=/connectivitycheck.gstatic.com/10.42.0.1";

		// The directory is never created here. If it is absent, the throw happens inside the try,
		// so the catch logs it and rethrows.
		string directoryPath = "/etc/NetworkManager/dnsmasq-shared.d";
		string filePath = directoryPath + "/captive.conf";

		try
		{
			// Check if directory exists
			if (!await _doesDirectoryExistAnswerProvider.IsTrueAsync(directoryPath))
			{
				throw new DirectoryNotFoundException(
					"The directory " + directoryPath +
					" does not exist. Cannot save dnsmasq configuration.");
			}

			// Uses the same normalized comparison as the nftables writer, but an existing file
			// with different content is overwritten without a backup.
			if (await _doesFileExistAnswerProvider.IsTrueAsync(filePath))
			{
				string currentContent =
					(await File.ReadAllTextAsync(filePath)).Replace("\r\n", "\n").Trim();
				string newContent = configContent.Replace("\r\n", "\n").Trim();
				if (string.Equals(currentContent, newContent,
					    StringComparison.Ordinal))
				{
					Console.WriteLine(
						"The current dnsmasq configuration already matches. No changes needed.");
					return;
				}
			}

			// Write configuration to file
			await File.WriteAllTextAsync(filePath, configContent);

			Console.WriteLine("dnsmasq configuration has been successfully written to " + filePath);
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error setting dnsmasq configuration: " + ex.Message);
			throw;
		}
	}

	public async Task RestartNetworkManager()
	{
		try
		{
			// A non-success status is only logged; only exceptions from the command call reach
			// Start.
			var restartResult = await _virtualCli.ExecuteCommand("systemctl", "restart NetworkManager", false, true);

			if (restartResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("NetworkManager has been successfully restarted");
			}
			else
			{
				Console.WriteLine("Failed to restart NetworkManager: " + restartResult.ErrorOutput);
				Console.WriteLine($"Exit code: {restartResult.ExitCode}");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error restarting NetworkManager: " + ex.Message);
			throw;
		}
	}

	public async Task EnsureNginxIsDisabled()
	{
		// First check if nginx is already disabled
		bool isNginxDisabled = false;
		try
		{
			// The disable step is skipped only when this command succeeds and prints exactly
			// "disabled" after trimming. Any other output, a failed status, or an exception from
			// the check leads to the disable attempt.
			var checkResult = await _virtualCli.ExecuteCommand("systemctl", "is-enabled nginx", false, false);

			if (checkResult.Status == OperationResultStatus.Success &&
			    checkResult.StandardOutput.Trim() == "disabled")
			{
				Console.WriteLine("Nginx is already disabled");
				isNginxDisabled = true;
			}
			else if (checkResult.Status != OperationResultStatus.Success)
			{
				Console.WriteLine("Failed to check if Nginx is enabled: " + checkResult.ErrorOutput);
				Console.WriteLine($"Exit code: {checkResult.ExitCode}");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error checking if Nginx is enabled: " + ex.Message);
		}

		// Only try to disable nginx if it's not already disabled
		if (!isNginxDisabled)
		{
			try
			{
				// Unlike the check, an exception here is rethrown; a non-success status is still
				// only logged.
				var disableResult = await _virtualCli.ExecuteCommand("systemctl", "disable nginx", false, true);

				if (disableResult.Status == OperationResultStatus.Success)
				{
					Console.WriteLine("Nginx has been successfully disabled");
				}
				else
				{
					Console.WriteLine("Failed to disable Nginx: " + disableResult.ErrorOutput);
					Console.WriteLine($"Exit code: {disableResult.ExitCode}");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error disabling Nginx: " + ex.Message);
				throw;
			}
		}
	}

	public async Task SetupNginxSites(int appPort)
	{
		string nginxConfig = @"server {
listen 10.42.0.1:80;
server_name configure.veltetra 10.42.0.1;

if ($request_method !~ ^(GET|HEAD|POST)$) { return 444; }

# Handle CPD probes with a 302 redirect to the portal root
location = /hotspot-detect.html {
    return 302 http://configure.veltetra;
}
location ~ ^/.*netcts\.cdn-apple\.com.*$ {
    return 302 http://configure.veltetra;
}
location = /generate_204 {
    return 302 http://configure.veltetra;
}
location = /ncsi.txt {
    return 302 http://configure.veltetra;
}

if ($http_user_agent ~* (CaptiveNetworkSupport) ) {
    return 302 http://configure.veltetra/;
}

# Proxy all other requests to your app on specified port
location / {
    proxy_pass http://10.42.0.1:" + appPort + @";
    proxy_set_header Host $host;  # Keeps configure.veltetra in the client's view
    proxy_set_header X-Real-IP $remote_addr;
    proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;
    proxy_connect_timeout 5s;
    proxy_read_timeout 5s;
}
}";

		try
		{
			// Define paths
			string sitesAvailablePath = "/etc/nginx/sites-available";
			string sitesEnabledPath = "/etc/nginx/sites-enabled";
			string configFilePath = sitesAvailablePath + "/captive";
			string symlinkPath = sitesEnabledPath + "/captive";

			// Check if directories exist
			if (!await _doesDirectoryExistAnswerProvider.IsTrueAsync(sitesAvailablePath))
			{
				throw new DirectoryNotFoundException(
					"The directory " + sitesAvailablePath + " does not exist. Cannot setup nginx sites.");
			}

			if (!await _doesDirectoryExistAnswerProvider.IsTrueAsync(sitesEnabledPath))
			{
				throw new DirectoryNotFoundException(
					"The directory " + sitesEnabledPath + " does not exist. Cannot setup nginx sites.");
			}

			// Check if the config file already exists with the same content
			if (await _doesFileExistAnswerProvider.IsTrueAsync(configFilePath))
			{
				string currentContent =
					(await File.ReadAllTextAsync(configFilePath)).Replace("\r\n", "\n").Trim();
				string newContent = nginxConfig.Replace("\r\n", "\n").Trim();
				if (string.Equals(currentContent, newContent,
					    StringComparison.Ordinal))
				{
					Console.WriteLine(
						"The current nginx configuration already matches. No changes needed.");
				}
				else
				{
					// Write nginx configuration to file
					await File.WriteAllTextAsync(configFilePath, nginxConfig);
					Console.WriteLine("Nginx configuration has been successfully written to " +
					                  configFilePath);
				}
			}
			else
			{
				// Write nginx configuration to file
				await File.WriteAllTextAsync(configFilePath, nginxConfig);
				Console.WriteLine("Nginx configuration has been successfully written to " +
				                  configFilePath);
			}

			// Create symbolic link
			var symlinkResult = await _virtualCli.ExecuteCommand("ln", "-sf " + configFilePath + " " + symlinkPath, false, false);

			if (symlinkResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Symbolic link created in " + symlinkPath);
			}
			else
			{
				Console.WriteLine("Failed to create symbolic link: " + symlinkResult.ErrorOutput);
				Console.WriteLine($"Exit code: {symlinkResult.ExitCode}");
			}

			Console.WriteLine($"Nginx configured to redirect requests to port {appPort}");
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error setting up nginx sites: " + ex.Message);
			throw;
		}
	}

	public async Task EnableRadioWifi()
	{
		try
		{
			// A non-success result throws inside the try. The catch then logs a second line and
			// rethrows the exception to Start.
			var enableWifiResult = await _virtualCli.ExecuteCommand("nmcli", "radio wifi on", false, false);

			if (enableWifiResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Wifi has been turned on.");
			}
			else
			{
				Console.WriteLine("Failed to turn on radio/wifi: " + enableWifiResult.ErrorOutput);
				Console.WriteLine($"Exit code: {enableWifiResult.ExitCode}");
				throw new Exception("Failed to turn on radio/wifi");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error turning on wifi: " + ex.Message);
			throw;
		}
	}

	public async Task EnsureAPAdded()
	{
		try
		{
			// First check if uap0 interface already exists
			var checkResult = await _virtualCli.ExecuteCommand("ip", "link show uap0", false, false);

			if (checkResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Access point interface uap0 already exists.");
				return; // Exit the method if interface already exists
			}

			// Create a new AP interface
			Console.WriteLine("Creating virtual AP interface uap0...");
			// The AP interface is created on top of wlan0, so this step depends on a wlan0
			// interface being present.
			var createApIfaceResult =
				await _virtualCli.ExecuteCommand("iw", "dev wlan0 interface add uap0 type __ap", false, true);

			if (createApIfaceResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Successfully created virtual AP interface uap0 on top of wlan0.");
			}
			else
			{
				Console.WriteLine("Failed to create virtual AP interface: " + createApIfaceResult.ErrorOutput);
				Console.WriteLine($"Exit code: {createApIfaceResult.ExitCode}");
				throw new Exception("Failed to create virtual AP interface uap0");
			}

			// Verify the interface was created
			checkResult = await _virtualCli.ExecuteCommand("ip", "link show uap0", false, false);
			if (checkResult.Status != OperationResultStatus.Success)
			{
				Console.WriteLine("Interface creation command appeared to succeed but interface is not present.");
				throw new Exception("Failed to verify virtual AP interface uap0 was created");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error ensuring AP interface exists: " + ex.Message);
			throw;
		}
	}

	public async Task EnsureAPRemoved()
	{
		try
		{
			// Mirrors EnsureAPAdded. A missing uap0 returns without error, so Stop succeeds even
			// if Start never ran, and an interface still present after deletion throws.
			var checkResult = await _virtualCli.ExecuteCommand("ip", "link show uap0", false, false);

			if (checkResult.Status != OperationResultStatus.Success)
			{
				Console.WriteLine("Access point interface uap0 doesn't exist.");
				return;
			}

			Console.WriteLine("Removing virtual AP interface uap0...");
			var deleteApIfaceResult = await _virtualCli.ExecuteCommand("iw", "dev uap0 del", false, true);

			if (deleteApIfaceResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Successfully removed virtual AP interface uap0.");
			}
			else
			{
				Console.WriteLine("Failed to remove virtual AP interface: " + deleteApIfaceResult.ErrorOutput);
				Console.WriteLine($"Exit code: {deleteApIfaceResult.ExitCode}");
				throw new Exception("Failed to remove virtual AP interface uap0");
			}

			// Verify the interface is gone
			checkResult = await _virtualCli.ExecuteCommand("ip", "link show uap0", false, false);
			if (checkResult.Status == OperationResultStatus.Success)
			{
				Console.WriteLine("Interface removal command appeared to succeed but interface is still present.");
				throw new Exception("Failed to verify virtual AP interface uap0 was removed");
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("Error ensuring AP interface is removed: " + ex.Message);
			throw;
		}
	}
}
