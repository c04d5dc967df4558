/*
 * Tests the connection layer over loopback. The relay preamble and invitation text must round-trip
 * and must refuse damaged input. A host listener and a viewer connector meet directly, through a
 * small TCP relay written in the test, and through a plain-HTTP hosted relay written in the test.
 * Every meeting goes through MeetAsync: start a SharingListener, parse its invitation back from
 * text, connect, approve, and exchange a Stop packet. The relay helpers are started before
 * MeetAsync, so the listener finds them when it registers. A wrong secret, a wrong certificate
 * hash and an unreachable port must each fail with their own exception type and message.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using PriveVel.Core;

namespace PriveVel.Tests;

public class ConnectionTests
{
    /// <summary>
    /// A fixed 16-byte room id (bytes 1 through 16) in Base64Url form. Removing one character, as
    /// the preamble test does, must make it unusable as a room.
    /// </summary>
    private static readonly string Room = Base64Url.Encode(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray());

    [Fact]
    public void RelayPreambleIsMadeAndParsed()
    {
        var preamble = RelayProtocol.CreatePreamble(RelayProtocol.ViewerRole, Room);

        Assert.Equal((RelayProtocol.ViewerRole, Room), RelayProtocol.ParsePreamble(preamble));
        // Flipping one bit of the first byte must make parsing fail with InvalidDataException
        // rather than return some other role or room.
        preamble[0] ^= 1;
        Assert.Throws<InvalidDataException>(() => RelayProtocol.ParsePreamble(preamble));
        Assert.Throws<FormatException>(() => RelayProtocol.CreatePreamble(RelayProtocol.HostRole, Room.Substring(1)));
    }

    [Fact]
    public void InvitationIsWrittenAndReadBackAndBadOnesAreRefused()
    {
        // The same encoded 32-byte value serves as both secret and certificate hash, because this
        // test only checks the text form.
        var secret = Base64Url.Encode(new byte[32]);
        var invitation = new ConnectionInvitation(MeetingMode.Relay, "relay.example", 7000, Room, secret, secret);

        // Parsing must ignore surrounding whitespace and a trailing newline and give back an
        // invitation equal to the original.
        Assert.Equal(invitation, ConnectionInvitation.Parse(" " + invitation + "\n"));
        var text = invitation.ToString();
        // Dropping the last three characters cuts into the final encoded value, so the text must
        // be refused.
        Assert.Throws<FormatException>(() => ConnectionInvitation.Parse(text.Substring(0, text.Length - 3)));
        // Relay-style fields combined with Direct mode must be refused by the parser.
        Assert.Throws<FormatException>(() => ConnectionInvitation.Parse(
            new ConnectionInvitation(MeetingMode.Direct, "relay.example", 7000, Room, secret, secret).ToString()));
        // The relay host must be a bare name; a full URL with a scheme and path is refused.
        Assert.Throws<FormatException>(() => ConnectionInvitation.Parse(
            new ConnectionInvitation(MeetingMode.Relay, "https://relay.example/", 7000, Room, secret, secret).ToString()));
        // Decode returns an empty array rather than throwing, both for empty input and for a
        // string too short to hold 16 bytes.
        Assert.Empty(Base64Url.Decode("", 16));
        Assert.Empty(Base64Url.Decode("AAB", 16));
    }

    [Fact]
    public async Task ViewerMeetsHostDirectly()
    {
        // Port 0 lets the listener bind any free port.
        await MeetAsync(MeetingMode.Direct, 0);
    }

    [Fact]
    public async Task ViewerMeetsHostThroughTcpRelay()
    {
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        // Not awaited yet: the relay has to accept the host and the viewer while MeetAsync runs
        // both of them.
        var pairing = PairAsync(relay);
        await MeetAsync(MeetingMode.Relay, ((IPEndPoint)relay.LocalEndpoint).Port);
        // Awaiting here surfaces any assertion that failed inside the relay. The copy loop ends
        // once either side closes its connection.
        await pairing;
        relay.Stop();
    }

    [Fact]
    public async Task ViewerMeetsHostThroughHostedRelay()
    {
        // HttpListener needs an explicit port in its prefix, so a free port is found by briefly
        // binding a TcpListener and releasing it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/");
        relay.Start();
        // Runs for as long as the listener is listening; the listener is disposed when the test
        // ends.
        _ = ServeHostedRelayAsync(relay);
        // For the duration of this block, HttpRelayStream is pointed at this plain-HTTP relay on
        // loopback.
        using (HttpRelayStream.UseLoopbackEndpointForTests(new Uri($"http://127.0.0.1:{port}/")))
        {
            await MeetAsync(MeetingMode.HostedRelay, port);
        }
    }

    [Fact]
    public async Task WrongSecretIsDeniedAndWrongPinRefused()
    {
        using (var listener = await SharingListener.StartAsync(MeetingMode.Direct, "127.0.0.1", 0, default))
        {
            var accept = listener.AcceptAsync(default);
            var invitation = listener.Invitation;
            // Only the secret is replaced. The certificate hash still matches, so the failure
            // comes from the secret check: the viewer gets UnauthorizedAccessException, and so
            // does the host's pending accept.
            var wrong = new ConnectionInvitation(invitation.Mode, invitation.Host, invitation.Port, invitation.Room, Base64Url.Encode(new byte[32]), invitation.CertificateHash);
            var denied = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => SessionConnector.ConnectAsync(wrong, "Eve", default));
            Assert.Contains("not valid", denied.Message);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => accept);
        }

        using (var listener = await SharingListener.StartAsync(MeetingMode.Direct, "127.0.0.1", 0, default))
        {
            var accept = listener.AcceptAsync(default);
            var invitation = listener.Invitation;
            // Only the certificate hash is replaced. The viewer refuses the host's certificate
            // with AuthenticationException. The host's accept only has to fail somehow, so any
            // exception type is accepted there.
            var wrong = new ConnectionInvitation(invitation.Mode, invitation.Host, invitation.Port, invitation.Room, invitation.Secret, Base64Url.Encode(new byte[32]));
            var refused = await Assert.ThrowsAsync<AuthenticationException>(() => SessionConnector.ConnectAsync(wrong, "Eve", default));
            Assert.Contains("does not match", refused.Message);
            await Assert.ThrowsAnyAsync<Exception>(() => accept);
        }

        // Nothing is expected to listen on loopback port 1, so the failed connect must surface as
        // IOException with a readable message.
        var unreachable = await Assert.ThrowsAsync<IOException>(() => SessionConnector.ConnectAsync(
            new ConnectionInvitation(MeetingMode.Direct, "127.0.0.1", 1, "", Room + Room, Room + Room), "Eve", default));
        Assert.Contains("can't be reached", unreachable.Message);
    }

    [Fact]
    public async Task PacketOverItsKindsLimitIsRefused()
    {
        var (host, viewer) = await Sessions.ConnectAsync(canControl: true);

        // Packet size limits depend on the packet type: 5000 bytes is refused on send as Input,
        // while the same size goes through as Frame.
        await Assert.ThrowsAsync<InvalidDataException>(() => viewer.SendAsync(PacketType.Input, new byte[5000]));
        await host.SendAsync(PacketType.Frame, new byte[5000]);
        Assert.Equal(5000, (await viewer.ReceiveAsync()).Payload.Length);
        await host.DisposeAsync();
    }

    private static async Task MeetAsync(MeetingMode mode, int port)
    {
        using var listener = await SharingListener.StartAsync(mode, "127.0.0.1", port, default);
        // The accept is started before connecting so that both sides of the handshake can run at
        // once.
        var accept = listener.AcceptAsync(default);
        // Round-trips the invitation through its text form, as when a user pastes it.
        var invitation = ConnectionInvitation.Parse(listener.Invitation.ToString());
        var connect = SessionConnector.ConnectAsync(invitation, "Ann", default);

        // The host's accept finishes first, because the viewer's connect only completes after the
        // Approved packet sent below.
        var host = await accept;
        Assert.Equal("Ann", host.RemoteName);
        // The viewer announces tiled-frame support during the handshake.
        Assert.True(host.RemoteSupportsTiledFrames);
        await host.SendJsonAsync(PacketType.Approved, new ApprovalMessage(true, "Welcome"));
        var (viewer, approval) = await connect;
        Assert.Equal(new ApprovalMessage(true, "Welcome"), approval);
        await viewer.SendAsync(PacketType.Stop, []);
        Assert.Equal(PacketType.Stop, (await host.ReceiveAsync()).Type);
        await viewer.DisposeAsync();
        await host.DisposeAsync();
    }

    /// <summary>A TCP relay for one room: registers the host, pairs the viewer, copies both ways.</summary>
    private static async Task PairAsync(TcpListener relay)
    {
        // The host has to register first: its preamble is read and checked, and Registered is sent
        // back before the relay even accepts the viewer.
        using var host = await relay.AcceptTcpClientAsync();
        var hostStream = host.GetStream();
        Assert.Equal(RelayProtocol.HostRole, RelayProtocol.ParsePreamble(await ReadAsync(hostStream, RelayProtocol.PreambleLength)).Role);
        hostStream.WriteByte(RelayProtocol.Registered);
        using var viewer = await relay.AcceptTcpClientAsync();
        var viewerStream = viewer.GetStream();
        Assert.Equal(RelayProtocol.ViewerRole, RelayProtocol.ParsePreamble(await ReadAsync(viewerStream, RelayProtocol.PreambleLength)).Role);
        // Both sides learn they are paired before any raw bytes are copied between them.
        hostStream.WriteByte(RelayProtocol.Paired);
        viewerStream.WriteByte(RelayProtocol.Paired);
        // WhenAny ends the relay as soon as one direction finishes; disposing both clients then
        // closes the other direction.
        await Task.WhenAny(hostStream.CopyToAsync(viewerStream), viewerStream.CopyToAsync(hostStream));
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            // One read may return fewer bytes than asked, so the loop keeps going. For example, a
            // count of 10 may arrive as 4 bytes and then 6.
            var got = await stream.ReadAsync(buffer, read, count - read);
            // Zero bytes means the peer closed before sending the full count.
            if (got == 0) throw new EndOfStreamException();
            read += got;
        }

        return buffer;
    }

    /// <summary>A hosted relay for one room, as HttpRelayStream calls it, over plain HTTP.</summary>
    private static async Task ServeHostedRelayAsync(HttpListener relay)
    {
        // Each role has its own inbox. A write from one role is queued for the other, and a poll
        // takes from the caller's own inbox.
        var inboxes = new Dictionary<string, BlockingCollection<byte[]>> { ["host"] = new(), ["viewer"] = new() };
        while (relay.IsListening)
        {
            var context = await relay.GetContextAsync();
            // Each request is handled on its own task, so a poll that blocks for up to two seconds
            // doesn't stop writes from being accepted.
            _ = Task.Run(() =>
            {
                var request = context.Request;
                var response = context.Response;
                var role = request.QueryString["role"] ?? "";
                var body = new MemoryStream();
                // The whole body is read before dispatching, whatever the path.
                request.InputStream.CopyTo(body);
                switch (request.Url!.AbsolutePath)
                {
                    case "/privevel/open":
                        // The open call answers with a JSON object that carries a key.
                        var bytes = Encoding.UTF8.GetBytes("{\"key\":\"" + Base64Url.Encode(new byte[32]) + "\"}");
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                        break;
                    case "/privevel/write":
                        inboxes[role == "host" ? "viewer" : "host"].Add(body.ToArray());
                        response.StatusCode = 204;
                        break;
                    case "/privevel/poll":
                        // If nothing arrives within two seconds, the relay answers 204 with no
                        // body, and the client polls again.
                        if (!inboxes[role].TryTake(out var data, TimeSpan.FromSeconds(2))) response.StatusCode = 204;
                        else response.OutputStream.Write(data, 0, data.Length);
                        break;
                    default:
                        response.StatusCode = 204;
                        break;
                }

                // Closing sends the status code and any body that was written.
                response.Close();
            });
        }
    }

}
