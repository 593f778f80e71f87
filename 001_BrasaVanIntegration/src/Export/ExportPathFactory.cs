/*
 * Builds a path for a new IFC file in a given directory, rejecting null, empty or whitespace
 * input.
 */
using System;
using System.IO;

namespace BrasaVan.Integration.Export;

internal static class ExportPathFactory
{
    internal static string Create(string exportDirectory)
    {
        if (exportDirectory == null)
        {
            throw new ArgumentNullException(nameof(exportDirectory));
        }

        if (string.IsNullOrWhiteSpace(exportDirectory))
        {
            throw new ArgumentException("Value cannot be empty or whitespace.", nameof(exportDirectory));
        }

        // Format N writes 32 hex digits with no hyphens, giving each call a fresh name.
        var fileName = $"model-{Guid.NewGuid():N}.ifc";
        return Path.Combine(exportDirectory, fileName);
    }
}
