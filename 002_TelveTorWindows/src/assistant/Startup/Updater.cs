using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using TelveTor.Core;
using TelveTor.Core.Updates;

namespace TelveTor.Windows.Network;

/// <summary>Outcome of an update check.</summary>
public sealed record UpdateResult(
    UpdateState State,
    string Message,
    ReleaseInfo? Latest,
    double? LatencyMs,
    DateTime CheckedAt);
