using System.Text.Json;

namespace PriveVel.Core;

/// <summary>How the viewer meets the host.</summary>
public enum MeetingMode
{
    Direct,
    Relay,
    HostedRelay
}

/// <summary>
/// What the host hands the viewer, as one line of text: how to meet, where, the relay room (16
/// bytes, relays only), the session secret and the SHA-256 pin of the host's TLS certificate, all
/// base64url.
/// </summary>
public sealed record ConnectionInvitation(
    MeetingMode Mode,
    string Host,
    int Port,
    string Room,
    string Secret,
    string CertificateHash)
{
    private const string Prefix = "privevel1:";

    public override string ToString() => Prefix + Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(this));

    public static ConnectionInvitation Parse(string text)
    {
        text = text?.Trim() ?? "";
        var bytes = text.StartsWith(Prefix, StringComparison.Ordinal) ? Base64Url.Decode(text.Substring(Prefix.Length), 2048) : [];
        ConnectionInvitation? invitation = null;
        try
        {
            if (bytes.Length > 0) invitation = JsonSerializer.Deserialize<ConnectionInvitation>(bytes);
        }
        catch (JsonException)
        {
        }

        if (invitation is null
            || !Enum.IsDefined(typeof(MeetingMode), invitation.Mode)
            || invitation.Port is < 1 or > 65_535
            || Base64Url.Decode(invitation.Secret, 32).Length != 32
            || Base64Url.Decode(invitation.CertificateHash, 32).Length != 32
            || (invitation.Mode == MeetingMode.Direct ? invitation.Room != "" : Base64Url.Decode(invitation.Room, 16).Length != 16))
        {
            throw new FormatException("The invitation is malformed. Copy the whole invitation line from the host again.");
        }

        ValidateHost(invitation.Host);
        return invitation;
    }

    /// <summary>Accepts a DNS name or an IP literal, and nothing else.</summary>
    public static void ValidateHost(string host)
    {
        if (string.IsNullOrEmpty(host) || Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
            throw new FormatException("The host must be a DNS name or an IP address.");
    }
}
