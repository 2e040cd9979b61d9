/*
 * Saves a mail attachment into a user-chosen folder under a cleaned, unused name. SaveAsync cleans
 * the name with SafeFileName and lets the caller's download delegate write into a temporary file
 * through a stream that caps the byte count. It flushes that file to disk and, on Windows, tries
 * to tag it as downloaded. It then moves the file to the first free name. If the temporary file
 * still exists on exit, it is deleted.
 */
using System.Globalization;
using System.Text;
using FlowDesk.Core.Mail;

namespace FlowDesk.Infrastructure.Mail;

public static class MailAttachmentSaver
{
    /// <summary>
    /// The upper bound is 100 MiB, and SaveAsync also rejects any per-call limit above it.
    /// </summary>
    public const long MaximumBytes = 100L * 1024 * 1024;

    public static string SafeFileName(string original)
    {
        // Keeps only the part after the last slash or backslash, so a supplied path cannot pick
        // the folder. Control characters, Unicode format characters and Windows-forbidden
        // characters become '_', and trailing dots and spaces are dropped.
        var name = new string(original.Replace('\\', '/').Split('/')[^1]
            .Select(character => char.IsControl(character)
                || char.GetUnicodeCategory(character) == UnicodeCategory.Format
                || "<>:\"/\\|?*".Contains(character) ? '_' : character).ToArray()).Trim().TrimEnd('.', ' ');
        // Caps the name at 180 characters while keeping an extension of up to 20 characters. For
        // example, a 200-character name ending in ".pdf" becomes its first 176 characters plus
        // ".pdf". A longer extension is cut along with the rest.
        if (name.Length > 180)
        {
            var extension = Path.GetExtension(name);
            if (extension.Length > 20) extension = string.Empty;
            name = name[..(180 - extension.Length)] + extension;
        }
        if (name.Length == 0) name = "attachment.bin";
        // The stem is everything before the first dot, so "con.tar.gz" gives CON. Windows device
        // names like this, including COM or LPT followed by a digit or superscript digit, get a
        // leading underscore, giving "_con.tar.gz".
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CLOCK$" or "CONIN$" or "CONOUT$"
            || ((stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal))
                && stem.Length == 4 && "123456789¹²³".Contains(stem[3])))
        {
            name = "_" + name;
        }
        return name;
    }

    public static async Task<MailAttachmentSaved> SaveAsync(
        string directory,
        string fileName,
        Func<Stream, CancellationToken, Task> download,
        CancellationToken cancellationToken = default,
        long maximumBytes = MaximumBytes)
    {
        // Only an existing absolute folder is accepted, and GetFullPath normalizes it before any
        // name is combined with it.
        if (!Path.IsPathFullyQualified(directory) || !Directory.Exists(directory))
        {
            throw new MailOperationException("저장할 폴더가 없습니다. 폴더를 다시 선택하세요.");
        }
        if (maximumBytes <= 0 || maximumBytes > MaximumBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }

        directory = Path.GetFullPath(directory);
        var name = SafeFileName(fileName);
        // The download goes to a uniquely named temporary file in the target folder, so a
        // half-written file never carries the final name.
        var temporary = Path.Combine(directory, $".flowdesk-mail-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            using (var limited = new LimitedWriteStream(stream, maximumBytes))
            {
                // The delegate writes through the limiter, which throws once the total would pass
                // maximumBytes. The exception leaves both using blocks, and the finally removes
                // the partial file.
                await download(limited, cancellationToken).ConfigureAwait(false);
                // Buffered data is pushed to the file and then forced to disk before the file is
                // renamed.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Whether the mark succeeded is returned to the caller in the result rather than
            // failing the save.
            var internetFile = MarkInternetFile(temporary);
            // Tries the clean name first, then "name (1).ext" up to "name (9999).ext". For
            // example, if "report.pdf" is taken, the next try is "report (1).pdf".
            for (var index = 0; index < 10_000; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidateName = index == 0
                    ? name
                    : $"{Path.GetFileNameWithoutExtension(name)} ({index}){Path.GetExtension(name)}";
                var candidate = Path.Combine(directory, candidateName);
                try
                {
                    // The move refuses to overwrite. A collision with an existing file or folder
                    // is swallowed and the next suffix is tried, while any other IO failure
                    // propagates.
                    File.Move(temporary, candidate, overwrite: false);
                    return new MailAttachmentSaved(candidate, internetFile);
                }
                catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
                {
                }
            }
            throw new MailOperationException("같은 이름의 파일이 너무 많습니다. 다른 폴더를 선택하세요.");
        }
        finally
        {
            // After a successful move the temporary path no longer exists, so this removes only
            // what is left by a failure or cancellation.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// On Windows, writes a Zone.Identifier alternate data stream onto the file. It returns false
    /// off Windows or when the file system rejects the stream.
    /// </summary>
    private static bool MarkInternetFile(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n", Encoding.ASCII);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A write-only pass-through stream that counts bytes and rejects any write that would take the
    /// total past the limit.
    /// </summary>
    private sealed class LimitedWriteStream(Stream inner, long limit) : Stream
    {
        private long _written;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _written;
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Reserve(buffer.Length);
            inner.Write(buffer);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            Reserve(buffer.Length);
            return inner.WriteAsync(buffer, cancellationToken);
        }
        private void Reserve(int count)
        {
            // Uses a subtraction so that _written + count cannot overflow. With limit 100 and 90
            // bytes written, a 20-byte write fails because 90 > 80, while a 10-byte write passes.
            if (_written > limit - count)
            {
                throw new MailOperationException("첨부파일이 저장 용량 제한을 초과했습니다. 웹메일에서 내려받으세요.");
            }
            _written += count;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
