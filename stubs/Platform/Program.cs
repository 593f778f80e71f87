// Stand-in for the BrasaVan platform: written from this project's uploader (001 Upload); serves its IFC ingest endpoint and plain pages.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// The uploader's file size limit (IfcUploadPolicy.MaxFileBytes).
const long MaxFileBytes = 100L * 1000L * 1000L;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
// Each setting comes from "--name value" or from its environment variable.
string Setting(string name, string variable, string fallback) => config[name] ?? config[variable] ?? fallback;

var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brasavan-platform");
var port = int.Parse(Setting("port", "BRASAVAN_PLATFORM_PORT", "5443"));
var token = Setting("token", "BRASAVAN_IFC_INGEST_TOKEN", "");
var storage = Path.GetFullPath(Setting("storage", "BRASAVAN_PLATFORM_STORAGE", Path.Combine(dataDir, "uploads")));
var certDir = Setting("cert-dir", "BRASAVAN_PLATFORM_CERT_DIR", dataDir);
// The uploader accepts links that live 1 to 600 seconds.
var expiresInSeconds = int.Parse(Setting("expires", "BRASAVAN_PLATFORM_LINK_SECONDS", "600"));
if (token.Length == 0)
{
    Console.Error.WriteLine("Give the ingest token: --token <token> or BRASAVAN_IFC_INGEST_TOKEN.");
    return 2;
}

Directory.CreateDirectory(storage);
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "cert.pem"), Path.Combine(certDir, "key.pem"));
builder.WebHost.ConfigureKestrel(kestrel =>
{
    // Room for the multipart framing around a file of the largest allowed size.
    kestrel.Limits.MaxRequestBodySize = MaxFileBytes + 1024 * 1024;
    kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
});

var uploads = new ConcurrentDictionary<string, Upload>();
var app = builder.Build();

app.MapPost("/api/integrations/ifc", async (HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        return Results.Unauthorized();
    }

    if (!request.HasFormContentType)
    {
        return Results.BadRequest();
    }

    IFormCollection form;
    try
    {
        form = await request.ReadFormAsync();
    }
    catch (BadHttpRequestException e)
    {
        // Kestrel's body limit gives 413.
        return Results.StatusCode(e.StatusCode);
    }
    catch (InvalidDataException)
    {
        return Results.BadRequest();
    }

    var file = form.Files.GetFile("file");
    if (file == null || file.Length == 0)
    {
        return Results.BadRequest();
    }

    if (file.Length > MaxFileBytes)
    {
        return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    }

    var id = Guid.NewGuid().ToString("D");
    var name = Path.GetFileName(file.FileName);
    var path = Path.Combine(storage, id + "_" + name);
    string sha256;
    using (var stored = File.Create(path))
    {
        await file.CopyToAsync(stored);
        stored.Position = 0;
        sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(stored));
    }

    uploads[id] = new Upload(id, name, file.Length, sha256, DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds));
    // The link is on the origin the uploader called, at "/" with the single query ifcUploadId.
    var openUrl = $"https://{request.Host}/?ifcUploadId={id}";
    Console.WriteLine($"Stored {name} ({file.Length} bytes) as {path}");
    return Results.Json(new { uploadId = id, openUrl, expiresInSeconds });
});

app.MapGet("/", (string ifcUploadId = null) =>
{
    if (ifcUploadId == null)
    {
        var rows = string.Concat(uploads.Values.OrderBy(u => u.ExpiresAt).Select(u =>
            $"<li>{Html(u.Name)}, {u.Size} bytes" +
            (u.ExpiresAt > DateTimeOffset.UtcNow ? $" <a href=\"/?ifcUploadId={u.Id}\">open</a>" : " (link expired)") + "</li>"));
        return Page("BrasaVan platform", uploads.IsEmpty ? "<p>No uploads yet.</p>" : $"<h2>Uploads</h2><ul>{rows}</ul>");
    }

    if (!uploads.TryGetValue(ifcUploadId, out var upload) || upload.ExpiresAt <= DateTimeOffset.UtcNow)
    {
        return Page("Upload not found", "<p>This upload link is unknown or has expired.</p>", StatusCodes.Status404NotFound);
    }

    return Page(
        "BrasaVan platform: " + Html(upload.Name),
        $"<dl><dt>File</dt><dd id=\"file\">{Html(upload.Name)}</dd><dt>Size</dt><dd id=\"size\">{upload.Size} bytes</dd>" +
        $"<dt>SHA-256</dt><dd id=\"sha256\">{upload.Sha256}</dd></dl><p><a href=\"/\">Home</a></p>");
});

Console.WriteLine($"BrasaVan platform stand-in on https://127.0.0.1:{port}/, storing uploads in {storage}");
app.Run();
return 0;

static string Html(string text) => WebUtility.HtmlEncode(text);

static IResult Page(string title, string body, int status = StatusCodes.Status200OK) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
    "text/html; charset=utf-8",
    statusCode: status);

internal sealed record Upload(string Id, string Name, long Size, string Sha256, DateTimeOffset ExpiresAt);
