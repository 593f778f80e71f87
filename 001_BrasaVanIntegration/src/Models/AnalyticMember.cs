/*
 * Immutable records describe an analytic member by its category, cross-section profile, placement
 * frame, sweep length and base level, and compare equal when all their values match.
 */
namespace BrasaVan.Integration.Models;

/// <summary>
/// Web, flange, radius and girth are optional and default to 0.0 when a caller leaves them out.
/// </summary>
public sealed record SourceProfile(
    ProfileFamily Family,
    double WidthMetres,
    double DepthMetres,
    double WebMetres = 0.0,
    double FlangeMetres = 0.0,
    double RadiusMetres = 0.0,
    double GirthMetres = 0.0);

public sealed record SourceLevel(string Name, double ElevationMetres);

public sealed record AnalyticMember(
    MemberCategory Category,
    SourceProfile Profile,
    SourceFrame Placement,
    double SweepMetres,
    SourceLevel BaseLevel);
