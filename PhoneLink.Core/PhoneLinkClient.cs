/*
 * Connects from the phone to a PC through Tls.ConnectAsync, then either runs a hello exchange or
 * opens a named channel on a fresh connection. ConnectAsync sends its own hello with a random
 * nonce, reads the PC's hello and wraps the connection with both nonces into a session.
 * WaitForAsync then reads control frames from a connection until one has a wanted type.
 */
using System.Text.Json;

namespace PhoneLink.Core;

/// <summary>Phone-side client.</summary>
public static class PhoneLinkClient
{
    public static async Task<PhoneLinkClientSession> ConnectAsync(string host, int port, DeviceIdentity phone,
        string deviceName, string model, string transport = "wifi", string app = "camdock",
        CancellationToken ct = default, bool? phonePaired = null, IReadOnlyDictionary<string, int>? caps = null)
    {
        var conn = await Tls.ConnectAsync(host, port, phone, ct).ConfigureAwait(false);
        try
        {
            // The nonce goes into the hello as Base64Url text and is also passed in raw form to
            // the session next to the PC's nonce.
            var nonce = PhoneLinkCrypto.NewNonce();
            var hello = new Dictionary<string, object?>
            {
                ["t"] = "hello", ["proto"] = 1, ["app"] = app,
                ["appVersion"] = "1.0.0",
                ["caps"] = caps ?? new Dictionary<string, int> { ["webcam"] = 1 },
                ["device"] = new { name = deviceName, model },
                ["transport"] = transport,
                ["nonce"] = Base64Url.Encode(nonce)
            };
            // A null phonePaired leaves the "paired" key out entirely rather than sending false.
            if (phonePaired is { } p) hello["paired"] = p;
            await conn.SendJsonAsync(hello, ct: ct).ConfigureAwait(false);

            // The linked source keeps the caller's cancellation but adds a 10-second limit for the
            // PC's hello; it is disposed when the method ends.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            var frame = await conn.ReadAsync(cts.Token).ConfigureAwait(false);
            if (frame is null) throw new IOException("PC closed before hello");
            var pcHello = LinkConnection.ParseJson(frame.Value.Payload);
            if (LinkConnection.TypeOf(pcHello) != "hello") throw new IOException("Expected hello");
            // A hello without "nonce" makes GetProperty throw, which the catch turns into
            // disposing the connection and rethrowing.
            var pcNonce = Base64Url.Decode(pcHello.GetProperty("nonce").GetString()!);

            return new PhoneLinkClientSession(conn, pcHello, nonce, pcNonce);
        }
        catch
        {
            // On any failure the connection is disposed before the exception goes on, so the
            // caller never gets a half-set-up link.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Opens a channel and sends <c>open</c>, including <paramref name="id"/> when given.</summary>
    public static async Task<LinkConnection> OpenChannelAsync(string host, int port, DeviceIdentity phone,
        string ch, string session, CancellationToken ct = default, int? id = null)
    {
        var conn = await Tls.ConnectAsync(host, port, phone, ct).ConfigureAwait(false);
        try
        {
            // When id is null the "id" field is left out of the open message.
            if (id is { } cid)
                await conn.SendJsonAsync(new { t = "open", ch, session, id = cid }, ct: ct).ConfigureAwait(false);
            else
                await conn.SendJsonAsync(new { t = "open", ch, session }, ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // As in ConnectAsync, a failed open leaves no half-open link behind.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The caller owns the returned connection and must dispose it.
        return conn;
    }

    /// <summary>Reads control frames until one matches <paramref name="match"/>.</summary>
    public static async Task<JsonElement> WaitForAsync(LinkConnection conn, Func<string, bool> match, CancellationToken ct)
    {
        while (true)
        {
            // A null read means the peer closed the link, which ends the loop with an IOException.
            var frame = await conn.ReadAsync(ct).ConfigureAwait(false) ?? throw new IOException("Link closed");
            // Non-control frames are skipped and not kept for later reads.
            if (frame.Type != FrameType.Control) continue;
            var o = LinkConnection.ParseJson(frame.Payload);
            var t = LinkConnection.TypeOf(o);
            // Frames with no type are skipped; the loop ends only on a match, an exception or
            // cancellation.
            if (t is not null && match(t)) return o;
        }
    }
}
