/*
 * Builds the export and upload services from concrete parts, and wraps per-object geometry
 * conversion. The header export path runs from a Rhino active-model snapshot source into an IFC
 * export service, which writes through an IfcExporter. The uploader gets the configured platform
 * origin and an environment-based token provider. Conversion helpers label failures with the
 * object's identity, and reject coordinates that cannot be scaled to a finite number of metres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoIfcViewer;

static class HeaderExportComposition
{
    internal static BrasaVan.Integration.Export.IIfcWriter CreateWriter() =>
        new BrasaVan.Integration.Export.IfcExporter();

    /// <summary>
    /// Both arguments are checked before anything is built. Exports are written to a folder under
    /// the user's local application data.
    /// </summary>
    internal static IHeaderExportService CreateService(DocumentRevisionState revisionState, ICaptureScheduler captureScheduler)
    {
        ArgumentNullException.ThrowIfNull(revisionState);
        ArgumentNullException.ThrowIfNull(captureScheduler);
        string outputDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrasaVan", "RhinoConnector", "exports");
        IActiveModelSnapshotSource source =
            new RhinoActiveModelSnapshotSource(revisionState, captureScheduler);
        var exportService = new BrasaVan.Integration.Export.IfcExportService(
            CreateWriter(), outputDirectory);
        return new HeaderExportService(source, exportService);
    }
}

static class PlatformUploadComposition
{
    internal static BrasaVan.Integration.Upload.IfcPlatformUploader Create() =>
        Create((origin, provider, scope) => scope is null
            ? BrasaVan.Integration.Upload.IfcPlatformUploader.Create(origin, provider)
            : BrasaVan.Integration.Upload.IfcPlatformUploader.Create(origin, provider, scope));

    /// <summary>
    /// The builder gets the origin parsed from BrasaVanConfig.PlatformUrl and a null scope, so the
    /// default builder above takes its two-argument branch. The Uri constructor throws if the URL
    /// cannot be parsed.
    /// </summary>
    internal static BrasaVan.Integration.Upload.IfcPlatformUploader Create(
        Func<Uri, BrasaVan.Integration.Upload.IIngestTokenProvider, Func<IDisposable>?,
             BrasaVan.Integration.Upload.IfcPlatformUploader> builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        var platformOrigin = new Uri(BrasaVanConfig.PlatformUrl);
        var tokenProvider = new BrasaVan.Integration.Upload.EnvironmentIngestTokenProvider();
        return builder(platformOrigin, tokenProvider, null);
    }
}

static class ObjectConversion
{
    internal static void Run(Guid id, string name, Action convert)
    {
        // Cancellation passes through unchanged. Any other exception is wrapped with the object's
        // name and id, and the original is kept as the inner exception.
        try { convert(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"Supported object '{name}' ({id}) conversion failed: {exception.Message}", exception);
        }
    }

    internal static double ScaleToMetres(double coordinate, double scaleToMetres)
    {
        // 2500 with scale 0.001 gives 2.5. 1e308 times 1000 overflows to infinity, so it throws.
        double result = coordinate * scaleToMetres;
        return double.IsNaN(result) || double.IsInfinity(result)
            ? throw new InvalidOperationException("Geometry coordinate cannot be represented in metres.")
            : result;
    }
}
