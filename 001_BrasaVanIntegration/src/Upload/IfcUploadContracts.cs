/*
 * Declares the contracts for sending an IFC file to the platform: a token provider, an uploader
 * that returns a result for a file path, and enums that classify why an upload failed or was
 * retried. Response parsing reports each broken response check as InvalidResponse paired with one
 * IfcUploadResponseFailure.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Integration.Upload;

/// <summary>Supplies the bearer token for the platform's ingest endpoint.</summary>
public interface IIngestTokenProvider
{
    string GetToken();
}

public interface IIfcPlatformUploader
{
    Task<IfcUploadResult> UploadAsync(string filePath, CancellationToken cancellationToken);
}

public enum IfcUploadFailureKind
{
    Configuration,
    FileUnavailable,
    FileTooLarge,
    InvalidFile,
    Unauthorized,
    BadRequest,
    RateLimited,
    ServerUnavailable,
    UnexpectedStatus,
    InvalidResponse,
    Transport,
    Timeout
}

/// <summary>The response invariant that failed; <see cref="IfcUploadException.ResponseCode"/> names each.</summary>
public enum IfcUploadResponseFailure
{
    /// <summary>
    /// As the first member, Unspecified is the enum's default value.
    /// </summary>
    Unspecified,
    ContentType,
    EmptyBody,
    BodyTooLarge,
    /// <summary>
    /// Malformed JSON and nesting beyond the parser's depth limit share this one code.
    /// </summary>
    JsonSyntaxOrDepth,
    RootType,
    RequiredFieldMissing,
    DuplicateField,
    FieldType,
    EmptyField,
    UploadIdFormat,
    ExpiryRange,
    UrlLength,
    UrlFormat,
    UrlScheme,
    UrlUserInfo,
    UrlFragment,
    UrlOrigin,
    UrlPath,
    UrlQuery,
    UrlIdMismatch,
    UnexpectedValidationFailure
}

/// <summary>Why a send attempt is retried.</summary>
internal enum IfcUploadRetryDiagnostic { AttemptTimeout, Transport, Http408, Http429, Http500, Http503 }
