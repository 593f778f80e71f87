/*
 * Turns a raw UTF-8 JSON upload response into an IfcUploadResult, or throws IfcUploadException
 * with kind InvalidResponse and a specific IfcUploadResponseFailure. The platform origin is
 * checked first, then the body size, and the body is parsed strictly. The three expected fields
 * are each collected exactly once and type-checked. The id must be a GUID and the expiry must fall
 * within bounds. The open URL must sit on the origin's host and port at the root path and carry a
 * single query parameter whose decoded value equals the id.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace BrasaVan.Integration.Upload;

internal static partial class IfcUploadPolicy
{
    internal static IfcUploadResult ParseResponse(
        ReadOnlyMemory<byte> utf8Json,
        Uri platformOrigin)
    {
        // This call sits outside the try block, so a bad origin surfaces as a Configuration
        // failure before the body is looked at and is not remapped to InvalidResponse.
        var origin = ValidateOrigin(platformOrigin);
        if (utf8Json.IsEmpty)
            throw new IfcUploadException(
                IfcUploadFailureKind.InvalidResponse,
                httpStatusCode: null,
                responseFailure: IfcUploadResponseFailure.EmptyBody);
        // The limit is MaxResponseBytes (16384), so a 16385-byte body is rejected without being
        // parsed.
        if (utf8Json.Length > MaxResponseBytes)
            throw new IfcUploadException(
                IfcUploadFailureKind.InvalidResponse,
                httpStatusCode: null,
                responseFailure: IfcUploadResponseFailure.BodyTooLarge);

        // Comments and trailing commas are refused, so only strict JSON passes; nesting deeper
        // than 8 makes Parse throw a JsonException, which is reported as JsonSyntaxOrDepth.
        var options = new JsonDocumentOptions
        {
            MaxDepth = MaxJsonDepth,
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false
        };

        try
        {
            using (var document = JsonDocument.Parse(utf8Json, options))
            {
                var root = document.RootElement;
                // A top-level array, string or number is rejected before any field is read.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.RootType);
                }
                // JsonDocument keeps repeated property names, so a second "uploadId" shows up
                // during enumeration; these counters catch that instead of letting the last value
                // win.
                int uploadIdCount = 0;
                int openUrlCount = 0;
                int expiryCount = 0;
                string? uploadId = null;
                string? openUrl = null;
                int? expiresRaw = null;

                // NameEquals is an exact, case-sensitive match, so "UploadId" is ignored like any
                // other unknown property and leads to RequiredFieldMissing.
                foreach (var property in root.EnumerateObject())
                {
                    if (property.NameEquals("uploadId"))
                    {
                        uploadIdCount++;
                        // A JSON null or a number here counts as a wrong type, not as a missing
                        // field.
                        if (property.Value.ValueKind != JsonValueKind.String)
                            throw new IfcUploadException(IfcUploadFailureKind.InvalidResponse, httpStatusCode: null, responseFailure: IfcUploadResponseFailure.FieldType);
                        uploadId = property.Value.GetString();
                    }
                    else if (property.NameEquals("openUrl"))
                    {
                        openUrlCount++;
                        if (property.Value.ValueKind != JsonValueKind.String)
                            throw new IfcUploadException(IfcUploadFailureKind.InvalidResponse, httpStatusCode: null, responseFailure: IfcUploadResponseFailure.FieldType);
                        openUrl = property.Value.GetString();
                    }
                    else if (property.NameEquals("expiresInSeconds"))
                    {
                        expiryCount++;
                        if (property.Value.ValueKind != JsonValueKind.Number)
                            throw new IfcUploadException(IfcUploadFailureKind.InvalidResponse, httpStatusCode: null, responseFailure: IfcUploadResponseFailure.FieldType);
                        // Values such as 30.5 or anything beyond the Int32 range fail TryGetInt32
                        // and are reported as FieldType.
                        if (!property.Value.TryGetInt32(out int parsed))
                            throw new IfcUploadException(IfcUploadFailureKind.InvalidResponse, httpStatusCode: null, responseFailure: IfcUploadResponseFailure.FieldType);
                        expiresRaw = parsed;
                    }
                }
                // Duplicates take precedence over absence: if "uploadId" appears twice and
                // "openUrl" is missing, DuplicateField is reported.
                if (uploadIdCount != 1 || openUrlCount != 1 ||
                    expiryCount != 1)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: uploadIdCount > 1 ||
                            openUrlCount > 1 || expiryCount > 1
                            ? IfcUploadResponseFailure.DuplicateField
                            : IfcUploadResponseFailure.RequiredFieldMissing);
                }
                // Each field was present exactly once, but "uploadId": "" or "openUrl": "" still
                // gets here and is rejected as EmptyField.
                if (uploadId == null || uploadId.Length == 0 ||
                    openUrl == null || openUrl.Length == 0 ||
                    !expiresRaw.HasValue)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.EmptyField);
                }
                // Format "D" accepts only the hyphenated 36-character form, so braced or 32-digit
                // forms fail, as does Guid.Empty. The original string, not the parsed Guid, is
                // kept and later compared, so its letter case matters.
                if (!Guid.TryParseExact(
                        uploadId, "D", out var uploadGuid) ||
                    uploadGuid == Guid.Empty)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UploadIdFormat);
                }

                int expires = expiresRaw.Value;

                // The bounds are inclusive, 1 to 600 seconds: 0 and 601 are rejected.
                if (expires < MinExpiresInSeconds ||
                    expires > MaxExpiresInSeconds)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.ExpiryRange);
                }
                // Length is checked on the raw string before Uri parsing, so an over-long URL
                // never reaches Uri.TryCreate.
                if (openUrl.Length > MaxUrlLength)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlLength);
                }
                if (!Uri.TryCreate(openUrl, UriKind.Absolute, out var url))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlFormat);
                }
                if (!string.Equals(url.Scheme, Uri.UriSchemeHttps,
                        StringComparison.OrdinalIgnoreCase))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlScheme);
                }
                if (!string.IsNullOrEmpty(url.UserInfo))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlUserInfo);
                }
                if (!string.IsNullOrEmpty(url.Fragment))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlFragment);
                }
                if (!string.Equals(
                        url.DnsSafeHost,
                        origin.DnsSafeHost,
                        StringComparison.OrdinalIgnoreCase) ||
                    url.Port != origin.Port)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlOrigin);
                }
                if (url.AbsolutePath != "/")
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlPath);
                }

                // The query is cut from the raw string rather than read from the parsed Uri, so
                // the checks below see the characters exactly as sent.
                int questionMark = openUrl.IndexOf('?');
                if (questionMark < 0)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                string rawQuery = openUrl.Substring(questionMark + 1);
                if (rawQuery.Length == 0 || rawQuery.IndexOf('?') >= 0)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                // Exactly one parameter is allowed; "a=1&b=2" and even a trailing "&" give two
                // parts and fail.
                var queryParts = rawQuery.Split('&');
                if (queryParts.Length != 1)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                var queryPart = queryParts[0];
                int equalsIndex = queryPart.IndexOf('=');
                // A part with no '=' or one starting with '=' is rejected. Only the first '='
                // splits, so any later '=' stays in the value.
                if (equalsIndex <= 0)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                string queryKey = queryPart.Substring(0, equalsIndex);
                string queryValue = queryPart.Substring(equalsIndex + 1);
                // The key must match ExpectedQueryKey exactly, case included.
                if (!string.Equals(
                        queryKey,
                        ExpectedQueryKey,
                        StringComparison.Ordinal))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                if (queryValue.Length == 0)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                string decodedQueryValue;
                try
                {
                    // The value is percent-decoded so that an escaped form of the id still
                    // matches. A UriFormatException from decoding is reported as UrlQuery.
                    decodedQueryValue = Uri.UnescapeDataString(queryValue);
                }
                catch (UriFormatException)
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlQuery);
                }
                // The comparison is ordinal, so an upper-case GUID in the URL does not match a
                // lower-case uploadId.
                if (!string.Equals(
                        decodedQueryValue, uploadId, StringComparison.Ordinal))
                {
                    throw new IfcUploadException(
                        IfcUploadFailureKind.InvalidResponse,
                        httpStatusCode: null,
                        responseFailure: IfcUploadResponseFailure.UrlIdMismatch);
                }

                return new IfcUploadResult(
                    uploadId,
                    url,
                    expires);
            }
        }
        catch (IfcUploadException)
        {
            // Rethrowing keeps the specific failure; without this clause the general catch below
            // would turn it into UnexpectedValidationFailure.
            throw;
        }
        catch (JsonException)
        {
            throw new IfcUploadException(
                IfcUploadFailureKind.InvalidResponse,
                httpStatusCode: null,
                responseFailure: IfcUploadResponseFailure.JsonSyntaxOrDepth);
        }
        catch (Exception)
        {
            // Any other exception raised inside the try block is still reported as an
            // IfcUploadException, so callers see a single exception type from validation.
            throw new IfcUploadException(
                IfcUploadFailureKind.InvalidResponse,
                httpStatusCode: null,
                responseFailure: IfcUploadResponseFailure.UnexpectedValidationFailure);
        }
    }
}
