namespace PriveVel.Core;

/// <summary>
/// Unpadded base64url (RFC 4648 section 5), as used for relay rooms, keys and invitations.
/// </summary>
internal static class Base64Url
{
    /// <summary>
    /// Returns the decoded bytes, or an empty array when the text is not unpadded base64url or
    /// decodes to more than maximumBytes.
    /// </summary>
    public static byte[] Decode(string? text, int maximumBytes)
    {
        if (string.IsNullOrEmpty(text) || text!.Length % 4 == 1 || (long)text.Length * 3 / 4 > maximumBytes)
            return [];
        foreach (var character in text)
        {
            if (character is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_'))
                return [];
        }

        var padded = text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4);
        var bytes = Convert.FromBase64String(padded);
        // Unused low bits of the last character must be zero, so each byte string has one text.
        return Encode(bytes) == text ? bytes : [];
    }

    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
