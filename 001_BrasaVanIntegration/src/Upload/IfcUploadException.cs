using System;

namespace BrasaVan.Integration.Upload
{
    /// <summary>
    /// Represents a sanitized failure raised by <see cref="IfcPlatformUploader"/>.
    /// </summary>
    /// <remarks>
    /// Exception messages are safe to surface to host users. Neither <see cref="Exception.Message"/>
    /// nor the structured members include inner exception details, response bytes, headers, URI
    /// authority components or query values, bearer tokens, local file paths, or filenames.
    /// </remarks>
    public sealed class IfcUploadException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IfcUploadException"/> class.
        /// </summary>
        /// <param name="kind">The classified upload failure.</param>
        /// <param name="httpStatusCode">
        /// The HTTP status code, or <c>null</c> when no HTTP status is associated with the failure.
        /// </param>
        public IfcUploadException(IfcUploadFailureKind kind, int? httpStatusCode = null)
            : this(kind, httpStatusCode, IfcUploadResponseFailure.Unspecified)
        {
        }

        /// <summary>
        /// Every constructor ends here. The message is built from the kind and status code only, so
        /// nothing else passed in can leak into it.
        /// </summary>
        public IfcUploadException(
            IfcUploadFailureKind kind,
            int? httpStatusCode,
            IfcUploadResponseFailure responseFailure)
            : base(ResolveSafeMessage(kind, httpStatusCode))
        {
            Kind = kind;
            // Stored as given. UploadAsync passes a status only for non-200 replies.
            HttpStatusCode = httpStatusCode;
            // Kept only for InvalidResponse with a defined value. Timeout with ContentType, or a
            // cast value such as 999, both become Unspecified, and ResponseCode then reads
            // RESPONSE_UNSPECIFIED.
            ResponseFailure = kind == IfcUploadFailureKind.InvalidResponse &&
                              Enum.IsDefined(typeof(IfcUploadResponseFailure), responseFailure)
                ? responseFailure
                : IfcUploadResponseFailure.Unspecified;
        }

        /// <summary>
        /// Gets the classified upload failure.
        /// </summary>
        public IfcUploadFailureKind Kind { get; }

        /// <summary>
        /// Gets the HTTP status code associated with the failure, when available.
        /// </summary>
        public int? HttpStatusCode { get; }

        /// <summary>
        /// Gets the post-bearer response invariant that failed, when applicable.
        /// </summary>
        public IfcUploadResponseFailure ResponseFailure { get; }

        /// <summary>
        /// Gets a stable, source-code localized code identifying the response failure class.
        /// </summary>
        public string ResponseCode => ResponseFailure switch
        {
            IfcUploadResponseFailure.ContentType => "RESPONSE_CONTENT_TYPE",
            IfcUploadResponseFailure.EmptyBody => "RESPONSE_EMPTY",
            IfcUploadResponseFailure.BodyTooLarge => "RESPONSE_TOO_LARGE",
            IfcUploadResponseFailure.JsonSyntaxOrDepth => "RESPONSE_JSON",
            IfcUploadResponseFailure.RootType => "RESPONSE_ROOT",
            IfcUploadResponseFailure.RequiredFieldMissing => "RESPONSE_FIELD_MISSING",
            IfcUploadResponseFailure.DuplicateField => "RESPONSE_FIELD_DUPLICATE",
            IfcUploadResponseFailure.FieldType => "RESPONSE_FIELD_TYPE",
            IfcUploadResponseFailure.EmptyField => "RESPONSE_FIELD_EMPTY",
            IfcUploadResponseFailure.UploadIdFormat => "RESPONSE_UPLOAD_ID",
            IfcUploadResponseFailure.ExpiryRange => "RESPONSE_EXPIRY",
            IfcUploadResponseFailure.UrlLength => "RESPONSE_URL_LENGTH",
            IfcUploadResponseFailure.UrlFormat => "RESPONSE_URL_FORMAT",
            IfcUploadResponseFailure.UrlScheme => "RESPONSE_URL_SCHEME",
            IfcUploadResponseFailure.UrlUserInfo => "RESPONSE_URL_USERINFO",
            IfcUploadResponseFailure.UrlFragment => "RESPONSE_URL_FRAGMENT",
            IfcUploadResponseFailure.UrlOrigin => "RESPONSE_URL_ORIGIN",
            IfcUploadResponseFailure.UrlPath => "RESPONSE_URL_PATH",
            IfcUploadResponseFailure.UrlQuery => "RESPONSE_URL_QUERY",
            IfcUploadResponseFailure.UrlIdMismatch => "RESPONSE_URL_ID",
            IfcUploadResponseFailure.UnexpectedValidationFailure => "RESPONSE_VALIDATION",
            _ => "RESPONSE_UNSPECIFIED"
        };

        /// <summary>
        /// Fixed text per kind with an optional suffix. Unauthorized with 401 gives "Upload
        /// authorization failed (HTTP 401).", and an unknown kind gets the generic message.
        /// </summary>
        private static string ResolveSafeMessage(
            IfcUploadFailureKind kind,
            int? httpStatusCode)
        {
            // Without a status the suffix is empty, so the sentence ends directly in the full
            // stop.
            var statusSuffix = httpStatusCode.HasValue ? $" (HTTP {httpStatusCode.Value})" : string.Empty;
            return kind switch
            {
                IfcUploadFailureKind.Configuration => $"Upload configuration is missing or invalid{statusSuffix}.",
                IfcUploadFailureKind.FileUnavailable => $"The local IFC file is unavailable, missing, or locked{statusSuffix}.",
                IfcUploadFailureKind.FileTooLarge => $"The local IFC file exceeds the maximum allowed upload size{statusSuffix}.",
                IfcUploadFailureKind.InvalidFile => $"The specified file path has an invalid extension or the file is empty{statusSuffix}.",
                IfcUploadFailureKind.Unauthorized => $"Upload authorization failed{statusSuffix}.",
                IfcUploadFailureKind.BadRequest => $"Upload request was rejected as invalid{statusSuffix}.",
                IfcUploadFailureKind.RateLimited => $"Upload rate limit reached{statusSuffix}.",
                IfcUploadFailureKind.ServerUnavailable => $"The upload service is currently unavailable{statusSuffix}.",
                IfcUploadFailureKind.UnexpectedStatus => $"The upload service returned an unexpected status code{statusSuffix}.",
                IfcUploadFailureKind.InvalidResponse => $"The upload service returned an unrecognized or malformed response{statusSuffix}.",
                IfcUploadFailureKind.Transport => $"A network transport error occurred while uploading the IFC file{statusSuffix}.",
                IfcUploadFailureKind.Timeout => $"The upload operation timed out{statusSuffix}.",
                _ => $"An IFC upload error occurred{statusSuffix}."
            };
        }
    }
}
