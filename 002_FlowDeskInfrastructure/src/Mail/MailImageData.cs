namespace FlowDesk.Infrastructure.Mail;

/// <summary>An image payload with its detected content type.</summary>
public sealed record MailImageData(string ContentType, byte[] Bytes)
{
    /// <summary>Maximum image byte count accepted.</summary>
    public const int MaximumBytes = 4 * 1024 * 1024;

    /// <summary>Wraps the bytes when they start with a known image signature.</summary>
    /// <remarks>Unrecognized payloads, and payloads outside the size bounds, return null.</remarks>
    public static MailImageData FromBytes(byte[] bytes)
    {
        // The 12-byte floor covers the WebP check, which reads "WEBP" at offsets 8 to 11, so that
        // slice always stays in range.
        if (bytes.Length is < 12 or > MaximumBytes)
        {
            return null;
        }

        var span = bytes.AsSpan();
        var contentType = span.StartsWith(stackalloc byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
            ? "image/png"
            : span.StartsWith(stackalloc byte[] { 0xFF, 0xD8, 0xFF })
                ? "image/jpeg"
                : span.StartsWith("GIF87a"u8) || span.StartsWith("GIF89a"u8)
                    ? "image/gif"
                    : span.StartsWith("RIFF"u8) && span[8..].StartsWith("WEBP"u8)
                        ? "image/webp"
                        : span.StartsWith("BM"u8) ? "image/bmp" : null;
        // The caller's array is stored as-is, not copied; unmatched signatures return null.
        return contentType is not null ? new MailImageData(contentType, bytes) : null;
    }
}
