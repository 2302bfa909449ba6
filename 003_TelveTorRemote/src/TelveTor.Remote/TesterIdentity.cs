namespace TelveTor.Remote;

/// <summary>Who is sharing: what the relay shows a helper in its list of testers (InstallId is the 32-hex install id).</summary>
public sealed record TesterIdentity(string InstallId, string Name, string Machine, string Version);
