/*
 * Tests IfcUploadPolicy, which checks the configured platform origin, the upload token and the
 * JSON body returned after an upload. ParseResponse takes UTF-8 bytes and the origin. A good body
 * yields an IfcUploadResult. Any failure throws IfcUploadException, whose Kind, ResponseFailure
 * and ResponseCode name the check that failed. Body builds a valid response from three parts that
 * can be overridden, so each case breaks a single field.
 */
using System.Text;
using BrasaVan.Integration.Upload;
using Xunit;

namespace Integration.Tests;

public class UploadPolicyTests
{
    /// <summary>
    /// A plain https origin with no path, query or fragment, which is the only shape ValidateOrigin
    /// accepts in these cases.
    /// </summary>
    private static readonly Uri Origin = new("https://platform.example/");
    private const string Id = "0f8fad5b-d9cb-469f-a165-70867728950e";

    private static IfcUploadResult Parse(string json) => IfcUploadPolicy.ParseResponse(Encoding.UTF8.GetBytes(json), Origin);

    /// <summary>
    /// expires is inserted without quotes, so a case can pass a non-integer such as 1.5 as a JSON
    /// number.
    /// </summary>
    private static string Body(string uploadId = Id, string openUrl = "https://platform.example/?ifcUploadId=" + Id, string expires = "300") =>
        $"{{\"uploadId\":\"{uploadId}\",\"openUrl\":\"{openUrl}\",\"expiresInSeconds\":{expires}}}";

    [Fact]
    public void ParseResponse_AcceptsAResponseOnThePlatformOrigin()
    {
        var result = Parse(Body());
        Assert.Equal(Id, result.UploadId);
        Assert.Equal(Origin.Host, result.OpenUrl.Host);
        Assert.Equal(300, result.ExpiresInSeconds);
    }

    /// <summary>
    /// Body faults are classed as InvalidResponse with no HTTP status, and each has its own
    /// response code.
    /// </summary>
    [Theory]
    [InlineData("", IfcUploadResponseFailure.EmptyBody, "RESPONSE_EMPTY")]
    [InlineData("{", IfcUploadResponseFailure.JsonSyntaxOrDepth, "RESPONSE_JSON")]
    [InlineData("[]", IfcUploadResponseFailure.RootType, "RESPONSE_ROOT")]
    [InlineData("{\"uploadId\":\"" + Id + "\"}", IfcUploadResponseFailure.RequiredFieldMissing, "RESPONSE_FIELD_MISSING")]
    [InlineData("{\"uploadId\":1,\"openUrl\":\"x\",\"expiresInSeconds\":1}", IfcUploadResponseFailure.FieldType, "RESPONSE_FIELD_TYPE")]
    [InlineData("{\"uploadId\":\"a\",\"uploadId\":\"b\",\"openUrl\":\"x\"}", IfcUploadResponseFailure.DuplicateField, "RESPONSE_FIELD_DUPLICATE")]
    public void ParseResponse_RefusesMalformedBodies(string json, IfcUploadResponseFailure failure, string code)
    {
        var error = Assert.Throws<IfcUploadException>(() => Parse(json));
        Assert.Equal(IfcUploadFailureKind.InvalidResponse, error.Kind);
        Assert.Null(error.HttpStatusCode);
        Assert.Equal(failure, error.ResponseFailure);
        Assert.Equal(code, error.ResponseCode);
    }

    [Fact]
    public void ParseResponse_RefusesAnOversizedBodyBeforeParsing()
    {
        // The body is all spaces, so any later check would report a JSON error. Getting
        // BodyTooLarge shows that the size check comes first.
        var error = Assert.Throws<IfcUploadException>(() => Parse(new string(' ', IfcUploadPolicy.MaxResponseBytes + 1)));
        Assert.Equal(IfcUploadResponseFailure.BodyTooLarge, error.ResponseFailure);
    }

    /// <summary>
    /// An expiry of 0 or 601 is outside the accepted range, which includes 300. openUrl must use
    /// https on the same host and port, with the root path and only an ifcUploadId query equal to
    /// uploadId.
    /// </summary>
    [Theory]
    [InlineData("", null, null, IfcUploadResponseFailure.EmptyField)]
    [InlineData("not-a-guid", null, null, IfcUploadResponseFailure.UploadIdFormat)]
    [InlineData(Id, null, "0", IfcUploadResponseFailure.ExpiryRange)]
    [InlineData(Id, null, "601", IfcUploadResponseFailure.ExpiryRange)]
    [InlineData(Id, null, "1.5", IfcUploadResponseFailure.FieldType)]
    [InlineData(Id, "http://platform.example/?ifcUploadId=" + Id, null, IfcUploadResponseFailure.UrlScheme)]
    [InlineData(Id, "https://user@platform.example/?ifcUploadId=" + Id, null, IfcUploadResponseFailure.UrlUserInfo)]
    [InlineData(Id, "https://platform.example/?ifcUploadId=" + Id + "#top", null, IfcUploadResponseFailure.UrlFragment)]
    [InlineData(Id, "https://elsewhere.example/?ifcUploadId=" + Id, null, IfcUploadResponseFailure.UrlOrigin)]
    [InlineData(Id, "https://platform.example:8443/?ifcUploadId=" + Id, null, IfcUploadResponseFailure.UrlOrigin)]
    [InlineData(Id, "https://platform.example/open?ifcUploadId=" + Id, null, IfcUploadResponseFailure.UrlPath)]
    [InlineData(Id, "https://platform.example/", null, IfcUploadResponseFailure.UrlQuery)]
    [InlineData(Id, "https://platform.example/?id=" + Id, null, IfcUploadResponseFailure.UrlQuery)]
    [InlineData(Id, "https://platform.example/?ifcUploadId=" + Id + "&x=1", null, IfcUploadResponseFailure.UrlQuery)]
    [InlineData(Id, "https://platform.example/?ifcUploadId=1f8fad5b-d9cb-469f-a165-70867728950e", null, IfcUploadResponseFailure.UrlIdMismatch)]
    public void ParseResponse_RefusesFieldsThatBreakTheContract(string uploadId, string? openUrl, string? expires, IfcUploadResponseFailure failure)
    {
        // A null openUrl or expires falls back to the valid value, so only one field changes.
        var error = Assert.Throws<IfcUploadException>(() =>
            Parse(Body(uploadId, openUrl ?? "https://platform.example/?ifcUploadId=" + Id, expires ?? "300")));
        Assert.Equal(failure, error.ResponseFailure);
    }

    [Theory]
    [InlineData("http://platform.example/")]
    [InlineData("https://user@platform.example/")]
    [InlineData("https://platform.example/?a=1")]
    [InlineData("https://platform.example/#x")]
    [InlineData("https://platform.example/api")]
    public void ValidateOrigin_RefusesAnythingButAPlainHttpsOrigin(string origin)
    {
        var error = Assert.Throws<IfcUploadException>(() => IfcUploadPolicy.ValidateOrigin(new Uri(origin)));
        Assert.Equal(IfcUploadFailureKind.Configuration, error.Kind);
        Assert.Equal("Upload configuration is missing or invalid.", error.Message);
        // ParseResponse checks the origin too, and reports Configuration even when the body is
        // valid.
        Assert.Equal(IfcUploadFailureKind.Configuration,
            Assert.Throws<IfcUploadException>(() => IfcUploadPolicy.ParseResponse(Encoding.UTF8.GetBytes(Body()), new Uri(origin))).Kind);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("token\n")]
    [InlineData("to ken")]
    public void RequireToken_RefusesMissingOrUntrimmedTokens(string? token)
    {
        // The ! only silences the nullable warning so that null can be passed.
        Assert.Equal(IfcUploadFailureKind.Configuration, Assert.Throws<IfcUploadException>(() => IfcUploadPolicy.RequireToken(token!)).Kind);
        // A token of letters, digits, a dot and a hyphen is returned unchanged.
        Assert.Equal("abc.DEF-123", IfcUploadPolicy.RequireToken("abc.DEF-123"));
        // 4097 characters is over the length limit.
        Assert.Throws<IfcUploadException>(() => IfcUploadPolicy.RequireToken(new string('a', 4097)));
    }
}
