/*
 * Describes an opening in a wall host, optionally arched and optionally recessed from one face. It
 * provides the arch geometry, the cut span across the host thickness, validation against a wall,
 * and an overlap test between two openings.
 */
using System;
using System.Text.Json.Serialization;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models;

public sealed record ArchitecturalHostOpening(
    Guid Id,
    string Name,
    double CenterMetres,
    double SillMetres,
    double WidthMetres,
    double HeightMetres,
    double CrownRiseMetres,
    double? RecessDepthMetres,
    bool FromPositiveFace)
{
    /// <summary>
    /// Spring height is where the crown arc starts; CrownRadius uses the sagitta relation, e.g.
    /// width 2 and rise 0.5 give 1 + 0.25 = 1.25.
    /// </summary>
    [JsonIgnore]
    public double SpringMetres => HeightMetres - CrownRiseMetres;

    /// <summary>Radius of the circular crown arc spanning the opening width
    /// with the given rise.</summary>
    public double CrownRadius() => (WidthMetres / 2) * (WidthMetres / 2 / CrownRiseMetres) / 2
        + CrownRiseMetres / 2;

    /// <summary>Returns the start position of the cut across the host and its positive depth.</summary>
    public (double Origin, double Depth) Sweep(double hostThickness, double clearance)
    {
        // Spans run from Origin − Depth up to Origin. With no recess, the cut passes through both
        // faces with clearance beyond each.
        var half = hostThickness / 2;
        if (RecessDepthMetres is not { } recess) return (half + clearance, hostThickness + 2 * clearance);
        // Example: thickness 0.3, recess 0.1, clearance 0.01 gives 0.05..0.16 from the positive
        // face, or −0.16..−0.05 from the negative face.
        return (FromPositiveFace ? half + clearance : -half + recess, recess + clearance);
    }

    /// <summary>
    /// Through openings must leave FromPositiveFace false. A nonzero crown must be at most a
    /// semicircle (rise ≤ half width) and leave a spring height above tolerance.
    /// </summary>
    internal bool Fits(AnalyticMember wall, double tolerance) => Id != Guid.Empty
        && !string.IsNullOrWhiteSpace(Name) && Name.Length <= 128
        && NumericCompatibility.IsFinite(CenterMetres) && NumericCompatibility.IsFinite(WidthMetres)
        && NumericCompatibility.IsFinite(HeightMetres) && NumericCompatibility.IsFinite(SillMetres)
        && NumericCompatibility.IsFinite(CrownRiseMetres)
        && WidthMetres > tolerance && HeightMetres > tolerance
        && Math.Abs(CenterMetres) + WidthMetres / 2 < wall.Profile.WidthMetres / 2 - tolerance
        && SillMetres >= 0 && SillMetres + HeightMetres < wall.SweepMetres - tolerance
        && (CrownRiseMetres == 0 || (CrownRiseMetres > tolerance
            && CrownRiseMetres <= WidthMetres / 2 && SpringMetres > tolerance
            && NumericCompatibility.IsFinite(CrownRadius())))
        && (RecessDepthMetres is not { } recess
            ? !FromPositiveFace
            : NumericCompatibility.IsFinite(recess) && recess > tolerance
                && recess < wall.Profile.DepthMetres - tolerance);

    internal bool Conflicts(ArchitecturalHostOpening other, double hostThickness, double tolerance)
    {
        // Openings whose horizontal or vertical ranges are at least tolerance apart never
        // conflict; otherwise their depth spans decide.
        if (Math.Abs(CenterMetres - other.CenterMetres) >= (WidthMetres + other.WidthMetres) / 2 + tolerance
            || SillMetres >= other.SillMetres + other.HeightMetres + tolerance
            || other.SillMetres >= SillMetres + HeightMetres + tolerance) return false;
        var (originA, depthA) = Sweep(hostThickness, 0);
        var span = (Low: originA - depthA, High: originA);
        var (originB, depthB) = other.Sweep(hostThickness, 0);
        var spanB = (Low: originB - depthB, High: originB);
        // Example: in a 0.3 host, 0.1 recesses from opposite faces span 0.05..0.15 and
        // −0.15..−0.05, so they do not conflict even when they face each other.
        return Math.Max(span.Low, spanB.Low) <= Math.Min(span.High, spanB.High) + tolerance;
    }
}
