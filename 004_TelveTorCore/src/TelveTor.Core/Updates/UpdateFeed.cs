using System.Text.Json;

namespace TelveTor.Core.Updates;

/// <summary>What a feed says a release is.</summary>
public sealed record ReleaseInfo(Version Version, string? Notes, string? FileName);

/// <summary>
/// Reading what a feed says, independent of which produced it.
/// </summary>
/// <remarks>
/// Two shapes are accepted because two things can serve one: Velopack's
/// <c>releases.win.json</c> (the client's native feed) and a simple
/// <c>latest.json</c> used to stand up a feed without building a Velopack release.
///
/// Parsing is kept apart from checking the signature and from downloading, so each
/// can be exercised without the rest of the chain.
/// </remarks>
public static class UpdateFeed
{
    /// <summary>Velopack's release feed.</summary>
    public const string VelopackFile = "releases.win.json";

    /// <summary>The dependency-free feed.</summary>
    public const string SimpleFile = "latest.json";

    /// <summary>
    /// What this feed says, whichever of the two shapes it is in — or none, when it
    /// is neither.
    /// </summary>
    public static ReleaseInfo? Parse(string json)
    {
        try
        {
            // Comments and trailing commas are tolerated, so a hand-written latest.json that has
            // either still parses.
            using var doc = JsonDocument.Parse(json,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Velopack: releases.win.json lists its assets, each with a version. Deltas
            // are skipped — only a full package is a release this client can act on.
            if (TryGet(root, "Assets", out var assets) && assets.ValueKind == JsonValueKind.Array)
            {
                // Once Assets is present, the simple shape is never consulted. A feed with no
                // usable full asset yields null even if it also has a top-level version.
                ReleaseInfo? newest = null;
                foreach (var a in assets.EnumerateArray())
                {
                    // An asset with no Type, or with a non-string Type, counts as full. Only a
                    // string other than Full is skipped.
                    if (TryGet(a, "Type", out var type)
                        && type.ValueKind == JsonValueKind.String
                        && !type.GetString()!.Equals("Full", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var candidate = ParseVersion(Str(a, "Version"));
                    if (candidate is null) continue;
                    // The newest wins whatever the list order. On equal versions the first one
                    // listed is kept.
                    if (newest is null || candidate > newest.Version)
                        newest = new ReleaseInfo(candidate,
                            Str(a, "NotesMarkdown"), Str(a, "FileName"));
                }
                return newest;
            }

            // Simple shape: { "version": "…", "notes": "…", "file": "…" }.
            var v = ParseVersion(Str(root, "version"));
            if (v is not null)
                return new ReleaseInfo(v, Str(root, "notes"), Str(root, "file"));
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A version, however it is written: this accepts <c>1.2.3.4</c>, <c>1.2.3</c>,
    /// <c>1.2</c>, <c>1</c> and <c>v1.2.3</c>, drops any suffix after the numbers,
    /// and reads anything else as "no version" rather than guessing. A version that
    /// cannot be ordered must not claim to be newer.
    /// </summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Release tags carry a leading 'v' and sometimes a pre-release marker; keep only
        // the numeric head.
        var s = text.Trim().TrimStart('v', 'V');
        // For example, v1.2.3-beta+7 becomes 1.2.3, and a space also cuts, so 1.2 test becomes
        // 1.2.
        var cut = s.IndexOfAny(['-', '+', ' ']);
        if (cut >= 0) s = s[..cut];

        // Version.TryParse needs at least two parts, so a bare 1 is read as 1.0.
        if (!Version.TryParse(s.Contains('.') ? s : s + ".0", out var v))
            return null;
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }

    /// <summary>True when [offered] is a strictly later version than [current].</summary>
    public static bool IsNewer(Version offered, Version current)
        => Normalise(offered) > Normalise(current);

    // Missing components compare as zero, so a version-only and a full version
    // compare predictably.
    static Version Normalise(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Where a named file lives under a feed's base URL — a Velopack feed is a
    /// directory of files, so the feed is published at a base and everything hangs
    /// off it.
    /// </summary>
    public static Uri? FileUri(string? feed, string? file)
    {
        if (string.IsNullOrWhiteSpace(feed))
            return null;
        var baseText = feed.Trim();
        // A bare host/feed is taken to be https.
        if (!baseText.Contains("://"))
            baseText = "https://" + baseText;
        if (!Uri.TryCreate(baseText.EndsWith('/') ? baseText : baseText + "/",
                UriKind.Absolute, out var baseUri))
            return null;
        // Only http and https are accepted, so a feed setting cannot point at a local path or
        // another protocol.
        if (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp)
            return null;
        return new Uri(baseUri, file!);
    }

    static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        // Names match case-insensitively and the first match wins, so Assets and assets both work.
        foreach (var p in e.EnumerateObject())
        {
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    static string? Str(JsonElement e, string name)
        => TryGet(e, name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
