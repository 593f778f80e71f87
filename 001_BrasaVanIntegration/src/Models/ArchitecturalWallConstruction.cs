/*
 * Describes a host wall's construction: its owner and type ids, its layers, and optional openings,
 * layer finishes, top level and type name. Matches checks it against an owner id and an analytic
 * member. The member must be a rectangular wall whose layers add up to its depth, the top level
 * must be consistent, and the openings must be unique and must not conflict. SharesTypeWith
 * decides whether two walls can use one type definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models;

/// <summary>Complete host-wall assembly payload. Every authored assembly
/// carries explicit identity.</summary>
public sealed record ArchitecturalWallConstruction(
    Guid OwnerId,
    Guid TypeId,
    IReadOnlyList<ArchitecturalLayer> Layers)
{
    /// <summary>
    /// Openings lists longer than this are rejected by Matches.
    /// </summary>
    public const int MaximumOpenings = 64;

    /// <summary>
    /// A null TypeName never shares. Otherwise, ids and names must be equal and the layers must be
    /// equal element by element, in order.
    /// </summary>
    public bool SharesTypeWith(ArchitecturalWallConstruction other) =>
        TypeId == other.TypeId &&
        TypeName is not null &&
        TypeName == other.TypeName &&
        Layers.SequenceEqual(other.Layers);

    /// <summary>
    /// This and the other JsonIgnore members are written only when set, so a wall stored as JSON keeps
    /// them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ArchitecturalHostOpening>? Openings
    {
        get => _openings;
        // Copies into a read-only array, so later changes to the caller's list do not show
        // through.
        init => _openings = value is null
            ? null
            : Array.AsReadOnly(value.ToArray());
    }
    private IReadOnlyList<ArchitecturalHostOpening>? _openings;

    public bool Matches(Guid ownerId, AnalyticMember? member, double toleranceMetres)
    {
        // With no TopLevel, no storey id may be set. With one, the storey id must be non-empty,
        // and the top level must have a different name than the base level and sit strictly
        // higher. For example, base 0 and top 3.0 pass, while a top at 0 fails.
        bool ValidTopLevel()
        {
            if (TopLevel is null)
            {
                return !TopStoreyId.HasValue;
            }

            if (!TopStoreyId.HasValue || TopStoreyId.Value == Guid.Empty)
            {
                return false;
            }

            var baseLevel = member!.BaseLevel;
            return baseLevel is not null &&
                   ValidLevel(baseLevel) &&
                   ValidLevel(TopLevel) &&
                   TopLevel.Name != baseLevel.Name &&
                   TopLevel.ElevationMetres > baseLevel.ElevationMetres &&
                   NumericCompatibility.IsFinite(
                       member.Placement.OriginMetres.Z + member.SweepMetres -
                       TopLevel.ElevationMetres);
        }

        // Names must be non-blank and at most 256 characters, and elevations must be finite.
        static bool ValidLevel(SourceLevel level) =>
            !string.IsNullOrWhiteSpace(level.Name) &&
            level.Name.Length <= 256 &&
            NumericCompatibility.IsFinite(level.ElevationMetres);

        bool ValidOpenings()
        {
            if (Openings is null)
            {
                return true;
            }

            // An empty list fails, so a wall with no openings must leave Openings null.
            if (Openings.Count is > MaximumOpenings or 0)
            {
                return false;
            }

            var ids = new HashSet<Guid>();
            // Names are compared ignoring case, so "W1" and "w1" collide.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < Openings.Count; index++)
            {
                var opening = Openings[index];
                // An opening id may not reuse the owner or type id.
                if (opening is null ||
                    opening.Id == OwnerId ||
                    opening.Id == TypeId ||
                    !opening.Fits(member, toleranceMetres) ||
                    !ids.Add(opening.Id) ||
                    !names.Add(opening.Name))
                {
                    return false;
                }

                // Checks every earlier opening, which is at most 2016 pairs for 64 openings.
                for (var earlier = 0; earlier < index; earlier++)
                {
                    if (opening.Conflicts(
                            Openings[earlier],
                            member!.Profile.DepthMetres,
                            toleranceMetres))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        // The && order matters: the member pattern is tested before ValidTopLevel and
        // ValidOpenings, which dereference member.
        return ownerId != Guid.Empty &&
               OwnerId == ownerId &&
               TypeId != Guid.Empty &&
               (TypeName is null ||
                (TypeName.Length <= 128 &&
                 !string.IsNullOrWhiteSpace(TypeName))) &&
               member is
               {
                   // Only wall members with a rectangular profile can match.
                   Category: MemberCategory.Wall,
                   Profile: { Family: ProfileFamily.Rectangle } profile
               } &&
               ArchitecturalLayer.MatchesThickness(
                   Layers,
                   member.Profile.DepthMetres,
                   toleranceMetres) &&
               ArchitecturalLayerFinish.MatchesLayers(
                   LayerFinishes,
                   Layers.Count) &&
               ValidTopLevel() &&
               ValidOpenings();
    }

    /// <summary>
    /// Checked against the layer count by ArchitecturalLayerFinish.MatchesLayers.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ArchitecturalLayerFinish>? LayerFinishes { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public SourceLevel? TopLevel { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? TopStoreyId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition =
        System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? TypeName { get; init; }
}
