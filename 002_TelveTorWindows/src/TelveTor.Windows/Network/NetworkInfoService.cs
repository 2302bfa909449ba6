using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TelveTor.Windows.Network;

public sealed record SpeedServer(string Name, string Provider, string PingUrl, string DownloadUrl, string UploadUrl)
{
	public double? QuickPingMs { get; init; }
	/// <summary>
	/// The ping is rounded to whole milliseconds, so 23.6 shows as 24 ms.
	/// </summary>
	public override string ToString() => QuickPingMs is { } ms ? $"{Name} ({Provider}, {ms:0} ms)" : $"{Name} ({Provider})";
}

/// <summary>The steps of a speed test, in the order the gauge shows them.</summary>
public enum SpeedPhase { Ping, Download, Upload, Done }

public sealed record SpeedProgress(SpeedServer Server, SpeedPhase Phase, double LiveMbps, double PhaseFraction);

public sealed record SpeedResult(string Server, string Provider, double? PingMs, double? JitterMs, double? DownMbps, double? UpMbps, string? Error, DateTime At);

/// <summary>The connection the PC is using, as the network page describes it.</summary>
public sealed record NetworkInfo(string Kind, string Adapter, long SpeedMbps, string? LocalIp, string? Gateway);

/// <summary>Reads which adapter carries the traffic: the one that is up and has a default gateway.</summary>
public static class NetworkInfoService
{
	/// <summary>The active connection; null when no adapter has a way out.</summary>
	public static NetworkInfo? Read()
	{
		try
		{
			// The first adapter that qualifies is returned; later ones are never checked.
			foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.OperationalStatus != OperationalStatus.Up
					|| nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
					continue;
				var ip = nic.GetIPProperties();
				// IPv4 first: it is what the router answers pings on.
				var gateway = ip.GatewayAddresses.Select(g => g.Address)
					.Where(a => !a.Equals(System.Net.IPAddress.Any) && !a.Equals(System.Net.IPAddress.IPv6Any))
					.OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).FirstOrDefault();
				// An adapter whose gateways are all unspecified addresses has no way out and is
				// skipped.
				if (gateway is null)
					continue;
				// Null when the adapter has only IPv6 addresses.
				var local = ip.UnicastAddresses.Select(u => u.Address)
					.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
				var kind = nic.NetworkInterfaceType switch
				{
					NetworkInterfaceType.Wireless80211 => "Wi-Fi",
					NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "Ethernet",
					var other => other.ToString(),
				};
				// Speed is in bits per second and is clamped to 0 when negative, so 1,000,000,000
				// gives 1000 Mbps.
				return new NetworkInfo(kind, nic.Description, Math.Max(0, nic.Speed) / 1_000_000,
					local?.ToString(), gateway.ToString());
			}
		}
		catch (NetworkInformationException) { }
		return null;
	}
}
