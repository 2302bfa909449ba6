/*
 * Wraps a WebSocket so that every outgoing frame, close frames included, goes through one
 * semaphore, and so that each receive joins fragments into one whole message or returns null when
 * the connection ends. A message over its size cap closes the connection with MessageTooBig.
 * ViewerKey holds a P-256 ECDSA key pair that can be created, loaded from PEM (by default from a
 * file under the user profile), exported as PEM or base64 SPKI, and used to sign bytes. Its static
 * Verify checks a base64 signature against a list of base64 SPKI public keys. Msg gathers the
 * string names of message types.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace TelveTor.Remote;

/// <summary>WebSocket wrapper: serialized sends, whole-message receives with size caps.</summary>
public sealed class LiveSocket : IDisposable
{
    private readonly WebSocket _ws;
    private readonly SemaphoreSlim _send = new(1, 1); // WebSocket.SendAsync is not concurrency-safe

    public LiveSocket(WebSocket ws) { _ws = ws; }

    public WebSocketState State => _ws.State;
    public bool IsOpen => _ws.State == WebSocketState.Open;

    public Task SendAsync(LiveMessage m, CancellationToken ct = default)
        => SendRawAsync(System.Text.Encoding.UTF8.GetBytes(LiveProtocol.Serialize(m)), WebSocketMessageType.Text, ct);

    /// <summary>Send a binary frame.</summary>
    public Task SendBinaryAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
        => SendRawAsync(data, WebSocketMessageType.Binary, ct);

    public async Task SendRawAsync(ReadOnlyMemory<byte> data, WebSocketMessageType type, CancellationToken ct = default)
    {
        // The state is checked only after the lock is held, so a send queued behind a close is
        // skipped without an exception once the socket has left Open.
        await _send.WaitAsync(ct);
        try { if (_ws.State == WebSocketState.Open) await _ws.SendAsync(data, type, true, ct); }
        finally { _send.Release(); }
    }

    /// <summary>Accumulate one full message (text or binary). Null on close.</summary>
    public async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(int maxBinary, CancellationToken ct = default)
    {
        // One 64 KiB pooled buffer is used per call and returned in finally; each fragment is
        // copied into ms, so the returned array never shares memory with the pooled buffer.
        var buf = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            using var ms = new MemoryStream();
            while (true)
            {
                ValueWebSocketReceiveResult r;
                // Transport errors and disposal give null, the same result as a peer close, so
                // callers see a single end-of-stream signal.
                try { r = await _ws.ReceiveAsync(buf.AsMemory(), ct); }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException or IOException) { return null; }

                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // The peer started the close, so our close frame is sent to finish the
                    // handshake before returning null.
                    await CloseAsync(WebSocketCloseStatus.NormalClosure);
                    return null;
                }
                ms.Write(buf, 0, r.Count);
                // Text is always capped at 64 KiB, whatever maxBinary is, and the check uses the
                // total built up so far; e.g. with maxBinary 100000, two full 64 KiB binary
                // fragments reach 131072 > 100000 and close the socket.
                var cap = r.MessageType == WebSocketMessageType.Binary ? maxBinary : 64 * 1024;
                if (ms.Length > cap)
                {
                    await CloseAsync(WebSocketCloseStatus.MessageTooBig, "too big");
                    return null;
                }
                if (r.EndOfMessage)
                    return (r.MessageType, ms.ToArray());
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    public async Task CloseAsync(WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure, string reason = "bye")
    {
        try
        {
            // The 2-second limit covers both the wait for the send lock and the close output; a
            // timeout is swallowed by the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _send.WaitAsync(cts.Token);   // a close is output too, so it never runs beside a send
            try
            {
                // CloseReceived is included so a close can still be sent back after the peer has
                // started one.
                if (_ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await _ws.CloseOutputAsync(status, reason, cts.Token);
            }
            finally { _send.Release(); }
        }
        catch { /* already gone */ }
    }

    public void Abort() => _ws.Abort();
    public void Dispose() { _ws.Dispose(); _send.Dispose(); }
}

/// <summary>Authentication identity: a P-256 ECDSA key pair.</summary>
public sealed class ViewerKey : IDisposable
{
    private readonly ECDsa _key;
    private ViewerKey(ECDsa key) { _key = key; }

    public static string DefaultPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quadx", "live-viewer-key.pem");

    public static ViewerKey Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));
    /// <summary>
    /// The curve comes from the key in the PEM, not from the P-256 choice in Create.
    /// </summary>
    public static ViewerKey FromPem(string pem) { var k = ECDsa.Create(); k.ImportFromPem(pem); return new ViewerKey(k); }
    /// <summary>
    /// With no path the file at DefaultPath is read; file and PEM errors reach the caller.
    /// </summary>
    public static ViewerKey Load(string? path = null) => FromPem(File.ReadAllText(path ?? DefaultPath));

    /// <summary>PKCS#8 PEM private key for persistence ("PRIVATE KEY").</summary>
    public string PrivatePem => _key.ExportPkcs8PrivateKeyPem();

    /// <summary>SPKI, base64 — the shareable half.</summary>
    public string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    /// <summary>ECDSA/P-256/SHA-256 signature of <paramref name="payload"/>.</summary>
    public string Sign(byte[] payload) => Convert.ToBase64String(_key.SignData(payload, HashAlgorithmName.SHA256));

    /// <summary>True iff <paramref name="sig"/> is a valid signature by any key in the allowlist.</summary>
    public static bool Verify(IEnumerable<string> publicKeys, byte[] payload, string? sig)
    {
        // A null, empty or non-base64 signature gives false before any key is tried.
        if (string.IsNullOrEmpty(sig)) return false;
        byte[] raw;
        try { raw = Convert.FromBase64String(sig); } catch (FormatException) { return false; }
        foreach (var p in publicKeys)
            try
            {
                using var pub = ECDsa.Create();
                // An allowlist entry that is bad base64 or not an ECDSA SPKI is skipped rather
                // than failing the whole check; the first key that verifies gives true, and an
                // empty list gives false.
                pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(p), out _);
                if (pub.VerifyData(payload, raw, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception e) when (e is FormatException or CryptographicException) { }
        return false;
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// These strings are the message type names used in the live protocol messages.
/// </summary>
public static class Msg
{
    public const string Hello = "hello";
    public const string Challenge = "challenge";
    public const string Auth = "auth";
    public const string List = "list";
    public const string Watch = "watch";
    public const string Unwatch = "unwatch";
    public const string Authed = "authed";
    public const string Testers = "testers";
    public const string Watching = "watching";
    public const string Ended = "ended";
    public const string Error = "error";
    public const string Welcome = "welcome";
    public const string Join = "join";
    public const string Leave = "leave";
    public const string Locked = "locked";
    public const string State = "state";
    public const string Log = "log";
    public const string CmdResult = "cmd-result";
    public const string Rejected = "rejected";
    public const string Ack = "ack";
    public const string Mouse = "mouse";
    public const string Key = "key";
    public const string Text = "text";
    public const string Cmd = "cmd";
    public const string Release = "release";
}
