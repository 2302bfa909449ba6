using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelveTor.Core.Support;

namespace TelveTor.Windows.Network;

public sealed record SpeedServer(string Name, string Provider, string PingUrl, string DownloadUrl, string UploadUrl)
{
	public double? QuickPingMs { get; init; }
	public override string ToString() => QuickPingMs is { } ms ? $"{Name} ({Provider}, {ms:0} ms)" : $"{Name} ({Provider})";
}

public sealed record SpeedProgress(SpeedServer Server, SpeedPhase Phase, double LiveMbps, double PhaseFraction);

public sealed record SpeedResult(string Server, string Provider, double? PingMs, double? JitterMs, double? DownMbps, double? UpMbps, string? Error, DateTime At);
