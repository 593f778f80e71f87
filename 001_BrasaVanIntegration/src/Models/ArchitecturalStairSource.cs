/*
 * Pairs one stair part with its assembly, fill geometry and optional run.
 */
namespace BrasaVan.Integration.Models;

public sealed record ArchitecturalStairSource
(
    ArchitecturalStair Assembly,
    ArchitecturalStairPart Part,
    ArchitecturalFillPartSource Geometry,
    ArchitecturalStairRun? Run = null
);
