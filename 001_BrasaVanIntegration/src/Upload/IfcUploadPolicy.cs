/*
 * Holds the IFC upload limits and the checks that feed the upload and response parsing: origin
 * validation, file length and token checks. IfcUploadResult carries a parsed response, and its
 * ToString hides the id and URL.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace BrasaVan.Integration.Upload;

internal static partial class IfcUploadPolicy
{
    /// <summary>
    /// Decimal megabytes: 100,000,000 bytes, not 100 MiB.
    /// </summary>
    internal const long MaxFileBytes = 100L * 1000L * 1000L;
    internal const int MaxResponseBytes = 16 * 1024;
    private const int MaxTokenLength = 4096;
    private const int MaxUrlLength = 2048;
    private const int MinExpiresInSeconds = 1;
    private const int MaxExpiresInSeconds = 600;
    private const int MaxJsonDepth = 8;
    private const string ExpectedQueryKey = "ifcUploadId";

    internal static readonly TimeSpan DefaultUploadTimeout =
        TimeSpan.FromSeconds(2 * 60);

    /// <summary>
    /// Returns the same Uri instance after checking it; ParseResponse relies on it for the host and
    /// port comparison.
    /// </summary>
    internal static Uri ValidateOrigin(Uri platformOrigin)
    {
        if (platformOrigin == null)
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (!platformOrigin.IsAbsoluteUri)
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (!string.Equals(platformOrigin.Scheme, Uri.UriSchemeHttps,
            StringComparison.OrdinalIgnoreCase))
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (!string.IsNullOrEmpty(platformOrigin.UserInfo))
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (!string.IsNullOrEmpty(platformOrigin.Query))
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (!string.IsNullOrEmpty(platformOrigin.Fragment))
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (platformOrigin.AbsolutePath != "/")
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        if (string.IsNullOrWhiteSpace(platformOrigin.DnsSafeHost))
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        return platformOrigin;
    }

    /// <summary>
    /// A zero-length file is refused; 100,000,000 bytes is allowed and 100,000,001 is not.
    /// </summary>
    internal static bool IsAllowedLength(long length) =>
        length > 0 && length <= MaxFileBytes;

    /// <summary>
    /// Accepts 1 to 4096 characters with no whitespace or control characters, so a token with a
    /// trailing newline or inner space fails. The token is returned unchanged.
    /// </summary>
    internal static string RequireToken(string token)
    {
        if (token == null || token.Length == 0 || token.Length > MaxTokenLength)
            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        foreach (var c in token)
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
                throw new IfcUploadException(IfcUploadFailureKind.Configuration);
        }
        return token;
    }
}

/// <summary>
/// Immutable successful response from the BrasaVan IFC upload API.
/// </summary>
public sealed class IfcUploadResult
{
    private const string RedactedRepresentation = "IfcUploadResult [Redacted]";

    public IfcUploadResult(string uploadId, Uri openUrl, int expiresInSeconds)
    {
        UploadId = uploadId ?? throw new ArgumentNullException(nameof(uploadId));
        OpenUrl = openUrl ?? throw new ArgumentNullException(nameof(openUrl));
        ExpiresInSeconds = expiresInSeconds;
    }

    public string UploadId { get; }

    public Uri OpenUrl { get; }

    public int ExpiresInSeconds { get; }

    /// <summary>
    /// String conversion and logging of this object never show the upload id or the URL.
    /// </summary>
    public override string ToString() => RedactedRepresentation;
}
