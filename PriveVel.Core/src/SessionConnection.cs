/*
 * Sets up both ends of one sharing session. The host calls SharingListener.StartAsync, which makes
 * a fresh self-signed certificate and an invitation holding a random secret, a random room for
 * relays and the certificate's SHA-256 pin. It then either listens directly, registers with a TCP
 * relay, or opens a hosted relay stream. AcceptAsync is called after that: it waits for the
 * viewer, runs TLS as server and checks the secret in the viewer's Hello. The viewer's
 * SessionConnector.ConnectAsync reaches the same meeting point, accepts only the pinned
 * certificate, sends Hello and reads Approved or Denied. Each side hands the TLS stream, and the
 * object that owns the transport, to a SecurePeer.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PriveVel.Core;

/// <summary>
/// The host's side of one sharing: the invitation, the way the viewer reaches this machine and
/// the TLS certificate made for this sharing. One viewer is accepted.
/// </summary>
public sealed class SharingListener : IDisposable
{
    /// <summary>
    /// Created for this sharing only. Its SHA-256 hash is the pin written into the invitation.
    /// </summary>
    private readonly X509Certificate2 _certificate;
    /// <summary>
    /// Only Direct mode sets _listener. Relay sets _relayClient and _transport, and HostedRelay
    /// sets only _transport.
    /// </summary>
    private TcpListener? _listener;
    private TcpClient? _relayClient;
    private Stream? _transport;

    private SharingListener(X509Certificate2 certificate, ConnectionInvitation invitation)
    {
        _certificate = certificate;
        Invitation = invitation;
    }

    /// <summary>
    /// Private set because Direct mode rewrites Port once the listener knows the port it actually
    /// bound.
    /// </summary>
    public ConnectionInvitation Invitation { get; private set; }

    /// <summary>
    /// Direct: listens on port (0 for any free port) and host is the address viewers reach this
    /// machine by. Relays: host and port are the relay's; the host registers in a fresh room.
    /// </summary>
    public static async Task<SharingListener> StartAsync(MeetingMode mode, string host, int port, CancellationToken token)
    {
        ConnectionInvitation.ValidateHost(host);
        var certificate = CreateCertificate();
        // Direct invitations carry an empty Room, which Parse requires. Relays get 16 random
        // bytes, the size Parse and HttpRelayStream.OpenAsync check for.
        var room = mode == MeetingMode.Direct ? "" : Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        // Secret and pin are 32 bytes each, matching Parse's checks on Secret and CertificateHash.
        var sharing = new SharingListener(certificate, new ConnectionInvitation(
            mode,
            host,
            port,
            room,
            Base64Url.Encode(RandomNumberGenerator.GetBytes(32)),
            Base64Url.Encode(SHA256.HashData(certificate.RawData))));
        try
        {
            switch (mode)
            {
                case MeetingMode.Direct:
                    sharing._listener = new TcpListener(IPAddress.Any, port);
                    // A backlog of one, since only one viewer is accepted.
                    sharing._listener.Start(1);
                    // Example: with port 0 the system picks a free port, say 50123, and the
                    // invitation is rebuilt with Port 50123.
                    sharing.Invitation = sharing.Invitation with { Port = ((IPEndPoint)sharing._listener.LocalEndpoint).Port };
                    break;
                case MeetingMode.Relay:
                    sharing._relayClient = await SessionConnector.ConnectTcpAsync(host, port, token).ConfigureAwait(false);
                    sharing._transport = sharing._relayClient.GetStream();
                    // The host waits for Registered before returning, so the invitation is only
                    // handed out once the relay holds the room.
                    await sharing._transport.WriteAsync(RelayProtocol.CreatePreamble(RelayProtocol.HostRole, room), token).ConfigureAwait(false);
                    await RelayProtocol.ExpectAsync(sharing._transport, RelayProtocol.Registered, token).ConfigureAwait(false);
                    break;
                default:
                    // HostedRelay falls through to this default branch.
                    sharing._transport = await HttpRelayStream.OpenAsync(host, port, room, "host", token).ConfigureAwait(false);
                    break;
            }

            return sharing;
        }
        catch
        {
            // Closes whatever listener or relay connection was opened before the failure.
            sharing.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Waits for the viewer, runs TLS as server and reads its Hello. A wrong secret gets Denied
    /// and throws; otherwise the peer comes back with its name and tile support, to be approved.
    /// </summary>
    public async Task<SecurePeer> AcceptAsync(CancellationToken token)
    {
        // Reads and handshakes that ignore the token end when their transport closes.
        using var cancellation = token.Register(Dispose);
        IDisposable owner;
        Stream stream;
        if (_listener is not null)
        {
            // Cancelling the wait also disposes this object through the registration above, which
            // stops the listener.
            var client = await _listener.AcceptTcpClientAsync().WaitAsync(token).ConfigureAwait(false);
            // Stopping after the first client means no other viewer can connect.
            _listener.Stop();
            owner = client;
            stream = client.GetStream();
        }
        else
        {
            // A TCP relay sends Paired once the viewer has joined the room. The hosted relay path
            // goes straight to TLS.
            if (_relayClient is not null)
                await RelayProtocol.ExpectAsync(_transport!, RelayProtocol.Paired, token).ConfigureAwait(false);
            // The peer must close the socket or relay stream when it is disposed, so that object
            // becomes the owner.
            owner = (IDisposable?)_relayClient ?? _transport!;
            stream = _transport!;
        }

        var tls = new SslStream(stream, false);
        // The remote name stays empty until the viewer's Hello is read.
        var peer = new SecurePeer(tls, owner, "");
        try
        {
            // TLS 1.2 only, with no client certificate and no revocation check.
            await tls.AuthenticateAsServerAsync(_certificate, false, SslProtocols.Tls12, false).WaitAsync(token).ConfigureAwait(false);
            var packet = await peer.ReceiveAsync(token).ConfigureAwait(false);
            // Any first packet other than Hello yields null and is treated like a wrong secret.
            var hello = packet.Type == PacketType.Hello ? JsonSerializer.Deserialize<HelloMessage>(packet.Payload) : null;
            // A secret that is not valid base64url decodes to an empty array. Its length then
            // differs from the 32-byte invitation secret, so FixedTimeEquals returns false.
            if (hello is null || !CryptographicOperations.FixedTimeEquals(
                    Base64Url.Decode(hello.Secret, 32), Base64Url.Decode(Invitation.Secret, 32)))
            {
                // Denied is sent before throwing, and ConnectAsync on the viewer raises an
                // UnauthorizedAccessException with this message.
                await peer.SendJsonAsync(PacketType.Denied, new ApprovalMessage(false, "The invitation is not valid for this sharing."), token).ConfigureAwait(false);
                throw new UnauthorizedAccessException("A viewer with a wrong invitation secret was denied.");
            }

            peer.RemoteName = hello.Name;
            peer.RemoteSupportsTiledFrames = hello.SupportsTiledFrames;
            return peer;
        }
        catch
        {
            // Disposing the peer closes both the TLS stream and its owner.
            await peer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// For relays, _relayClient and _transport are the objects the accepted peer uses, so calling
    /// this also ends that peer's connection.
    /// </summary>
    public void Dispose()
    {
        _listener?.Stop();
        _relayClient?.Dispose();
        _transport?.Dispose();
    }

    /// <summary>
    /// Builds a 2048-bit RSA key and a self-signed SHA-256 certificate with a random 128-bit
    /// serial, valid from one day back to 30 days ahead. It round-trips the certificate through
    /// PKCS#12 so the X509Certificate2 carries the private key that SslStream needs.
    /// </summary>
    private static X509Certificate2 CreateCertificate()
    {
        var random = new SecureRandom();
        var generator = new RsaKeyPairGenerator();
        generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
        var keys = generator.GenerateKeyPair();
        var name = new X509Name("CN=PriveVel sharing");
        var builder = new X509V3CertificateGenerator();
        builder.SetSerialNumber(new BigInteger(128, random));
        builder.SetIssuerDN(name);
        builder.SetSubjectDN(name);
        builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        builder.SetNotAfter(DateTime.UtcNow.AddDays(30));
        builder.SetPublicKey(keys.Public);
        var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("sharing", new AsymmetricKeyEntry(keys.Private), [new X509CertificateEntry(certificate)]);
        using var output = new MemoryStream();
        // The random password only protects the in-memory PKCS#12 bytes between Save and load.
        var password = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        store.Save(output, password.ToCharArray(), random);
        return new X509Certificate2(output.ToArray(), password);
    }
}

public static class SessionConnector
{
    /// <summary>
    /// Meets the host the invitation names, runs TLS accepting only the pinned certificate, sends
    /// Hello and waits for the host's answer. A denial throws with the host's message.
    /// </summary>
    public static async Task<(SecurePeer Peer, ApprovalMessage Approval)> ConnectAsync(
        ConnectionInvitation invitation,
        string name,
        CancellationToken token)
    {
        IDisposable owner;
        Stream stream;
        if (invitation.Mode == MeetingMode.HostedRelay)
        {
            var relay = await HttpRelayStream.OpenAsync(invitation.Host, invitation.Port, invitation.Room, "viewer", token).ConfigureAwait(false);
            // The hosted relay stream is both the transport and the object the peer disposes.
            owner = stream = relay;
        }
        else
        {
            var client = await ConnectTcpAsync(invitation.Host, invitation.Port, token).ConfigureAwait(false);
            owner = client;
            stream = client.GetStream();
            if (invitation.Mode == MeetingMode.Relay)
            {
                try
                {
                    // Sends the viewer preamble and waits for Paired. If either step fails, the
                    // client is disposed here, because no peer owns it yet.
                    await stream.WriteAsync(RelayProtocol.CreatePreamble(RelayProtocol.ViewerRole, invitation.Room), token).ConfigureAwait(false);
                    await RelayProtocol.ExpectAsync(stream, RelayProtocol.Paired, token).ConfigureAwait(false);
                }
                catch
                {
                    client.Dispose();
                    throw;
                }
            }
        }

        // Parse has already checked that this decodes to 32 bytes.
        var pin = Base64Url.Decode(invitation.CertificateHash, 32);
        // Chain and name errors are ignored. The certificate is accepted exactly when its SHA-256
        // hash equals the pin, which lets the host's self-signed certificate pass.
        var tls = new SslStream(stream, false, (_, certificate, _, _) =>
            certificate is not null && CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.GetRawCertData()), pin));
        var peer = new SecurePeer(tls, owner, invitation.Host);
        try
        {
            try
            {
                await tls.AuthenticateAsClientAsync(invitation.Host, null, SslProtocols.Tls12, false).WaitAsync(token).ConfigureAwait(false);
            }
            catch (AuthenticationException exception)
            {
                throw new AuthenticationException("The host's certificate does not match the invitation.", exception);
            }

            // The secret travels only inside the TLS channel, after the pin has been checked.
            await peer.SendJsonAsync(PacketType.Hello, new HelloMessage(invitation.Secret, name, SupportsTiledFrames: true), token).ConfigureAwait(false);
            var answer = await peer.ReceiveAsync(token).ConfigureAwait(false);
            // Any packet other than Approved or Denied, or a payload that deserialises to null,
            // becomes an InvalidDataException.
            var approval = answer.Type is PacketType.Approved or PacketType.Denied
                ? JsonSerializer.Deserialize<ApprovalMessage>(answer.Payload)
                : null;
            if (approval is null) throw new InvalidDataException("The host sent an invalid answer.");
            if (answer.Type == PacketType.Denied) throw new UnauthorizedAccessException(approval.Message);
            return (peer, approval);
        }
        catch
        {
            await peer.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// WaitAsync only abandons the wait on cancellation. Disposing the client then closes the
    /// socket. Socket errors are rethrown as IOException naming host:port.
    /// </summary>
    internal static async Task<TcpClient> ConnectTcpAsync(string host, int port, CancellationToken token)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port).WaitAsync(token).ConfigureAwait(false);
            return client;
        }
        catch (SocketException exception)
        {
            client.Dispose();
            throw new IOException($"{host}:{port} can't be reached: {exception.Message}", exception);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
