using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Integration.Models;

namespace BrasaVan.Integration.Export;

/// <summary>Writes a snapshot as an IFC4 file at the given path.</summary>
public interface IIfcWriter
{
    ExportResult Write(GeometrySnapshot snapshot, string finalPath, CancellationToken cancellationToken);
}

public interface IIfcExportService
{
    Task<ExportResult> ExportAsync(GeometrySnapshot snapshot, CancellationToken token);
}

/// <summary>Exports each snapshot to a freshly named file in the output directory, which it creates when missing.</summary>
public sealed class IfcExportService(IIfcWriter writer, string outputDirectory) : IIfcExportService
{
    public Task<ExportResult> ExportAsync(GeometrySnapshot snapshot, CancellationToken token)
    {
        var path = ExportPathFactory.Create(outputDirectory);
        System.IO.Directory.CreateDirectory(outputDirectory);
        return Task.Run(() => writer.Write(snapshot, path, token), token);
    }
}
