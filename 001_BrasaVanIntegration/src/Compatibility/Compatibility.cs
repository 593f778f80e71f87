/*
 * Framework-neutral helpers for the library and the plug-in: a finite-number test, lower-case hex
 * SHA-256 over a byte array or over a stream read in chunks, stream reads that honour
 * cancellation, and elapsed time from a Stopwatch timestamp. Each class is static and keeps no
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Integration.Compatibility;

/// <summary>
/// Framework-neutral forms of the .NET 5+ members the library and the plug-in call.
/// </summary>
public static class NumericCompatibility
{
    /// <summary>
    /// True only when the value is neither NaN nor an infinity; for example, 1e308 passes and
    /// double.PositiveInfinity fails.
    /// </summary>
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

public static class CryptographyCompatibility
{
    /// <summary>Lower-case hex SHA-256, the form the protocol patterns accept.</summary>
    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(data));
    }

    /// <summary>
    /// Hashes from the stream's current position to its end; an empty stream gives the digest of
    /// empty input.
    /// </summary>
    public static async Task<string> Sha256HexAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var sha = SHA256.Create();
        // Reads in 81920-byte chunks, so memory use does not depend on the stream's length.
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            sha.TransformBlock(buffer, 0, read, null, 0);
        // The zero-length final block completes the hash, so sha.Hash is set on the next line.
        sha.TransformFinalBlock(buffer, 0, 0);
        return Hex(sha.Hash);
    }

    /// <summary>
    /// BitConverter gives "AB-CD-..."; removing the dashes and lower-casing turns a 32-byte digest
    /// into 64 hex characters.
    /// </summary>
    private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
}

public static class StreamCompatibility
{
    public static Task<Stream> OpenResponseStreamAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the call, because ReadAsStreamAsync receives no
        // token here.
        cancellationToken.ThrowIfCancellationRequested();
        return content.ReadAsStreamAsync();
    }

    public static Task<int> ReadAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        stream.ReadAsync(buffer, offset, count, cancellationToken);

    /// <summary>
    /// Fills buffer[0..count) exactly and throws EndOfStreamException if the stream ends first; a
    /// count of 0 reads nothing.
    /// </summary>
    public static async Task ReadExactlyAsync(Stream stream, byte[] buffer, int count, CancellationToken cancellationToken)
    {
        for (var offset = 0; offset < count;)
        {
            var read = await stream.ReadAsync(buffer, offset, count - offset, cancellationToken).ConfigureAwait(false);
            if (read == 0)
                throw new EndOfStreamException();
            offset += read;
        }
    }
}

public static class MonotonicClock
{
    /// <summary>
    /// Scales Stopwatch ticks to TimeSpan ticks: with a Frequency of 1,000,000, a difference of
    /// 2,500,000 becomes 25,000,000 ticks, which is 2.5 s.
    /// </summary>
    public static TimeSpan GetElapsedTime(long startTimestamp) =>
        TimeSpan.FromTicks((long)((Stopwatch.GetTimestamp() - startTimestamp) * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
}
