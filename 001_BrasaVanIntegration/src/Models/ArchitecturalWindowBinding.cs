/*
 * Checks authored windows against their host walls and fill parts, and builds one binding per
 * window id. Resolve goes through the windows in order. For each one it finds the host wall
 * opening, derives a placement frame at the opening's lower-left sill corner, reads the frame and
 * glazing parts through ReadParts, and checks their extents. The opening-id and part-id sets are
 * shared across the loop, so no opening or part can be claimed twice, and the caller's reserved
 * set gains each new type id. Any failed check throws InvalidOperationException rather than
 * skipping the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace BrasaVan.Integration.Models;
/// <summary>
/// DepthMetres is the Y span of the frame parts, measured in the placement frame.
/// </summary>
internal sealed record ArchitecturalWindowBinding(
    ArchitecturalWindow Definition,
    ArchitecturalHostOpening Opening,
    SourceLevel Level,
    SourceFrame Placement,
    EditableSource Source,
    IReadOnlyList<ArchitecturalFillPart> Parts,
    double DepthMetres)
{
    /// <summary>
    /// Only byWindow is returned. byType keeps the first binding seen for each type as the
    /// reference that later windows of that type must match.
    /// </summary>
    internal static IReadOnlyDictionary<Guid,ArchitecturalWindowBinding> Resolve(
        IReadOnlyList<ArchitecturalWindow> windows,
        IReadOnlyDictionary<Guid,MeshObject> objects,
        IReadOnlyDictionary<Guid,ArchitecturalRoofAssembly>? roofOwners,
        HashSet<Guid> reserved)
    {
        if(windows.Count>ArchitecturalWindow.MaximumWindows)throw new InvalidOperationException("Too many authored windows.");
        var byWindow=new Dictionary<Guid,ArchitecturalWindowBinding>();
        var byType=new Dictionary<Guid,ArchitecturalWindowBinding>();
        var openings=new HashSet<Guid>();
        var parts=new HashSet<Guid>();
        foreach(var window in windows)
        {
            // Adding the opening id inside the condition makes a second window on the same opening
            // throw.
            if(window is null||!window.IsValid()||!openings.Add(window.OpeningId))throw new InvalidOperationException("A window needs unique native parts, type and opening ownership.");
            if(!objects.TryGetValue(window.HostId,out var host)||host.EditableSource?.Member is not {BaseLevel:{} level}member||host.EditableSource.WallConstruction?.Openings is not {} hostOpenings)
                throw new InvalidOperationException($"Window '{window.Name}' needs an authored wall and opening.");
            var opening=hostOpenings.SingleOrDefault(candidate=>candidate.Id==window.OpeningId);
            // Only plain rectangular through openings are accepted, so an opening with a crown
            // rise or a recess depth is rejected.
            if(opening is null||opening.CrownRiseMetres!=0||opening.RecessDepthMetres is not null)throw new InvalidOperationException($"Window '{window.Name}' needs a rectangular through opening.");
            // The origin moves along the wall's X axis to the opening's left edge, then up Z by
            // the sill. For example, center 2.0 and width 1.2 give 1.4 along X, then the sill
            // height along Z.
            var tolerance=host.EditableSource.ToleranceMetres;var placement=member.Placement with{OriginMetres=Add(Add(member.Placement.OriginMetres,member.Placement.XAxis,opening.CenterMetres-opening.WidthMetres/2),member.Placement.ZAxis,opening.SillMetres)};
            var fillParts=ReadParts(window,objects,roofOwners,parts,placement);var frame=fillParts.Where(part=>part.Role=="Frame").ToArray();var glazing=fillParts.Where(part=>part.Role=="Glazing").ToArray();
            // If the frame parts contribute no points, Min throws InvalidOperationException.
            var framePoints=frame.SelectMany(part=>part.Points).ToArray();var minY=framePoints.Min(point=>point.Y);var maxY=framePoints.Max(point=>point.Y);
            // The frame must span 0 to width in X and 0 to height in Z, have real thickness, and
            // overlap the wall depth centred on zero. For example, a 0.3 wall needs minY below
            // 0.15 minus tolerance. Each role must use one appearance, and glazing must stay
            // inside the frame box.
            if(Math.Abs(framePoints.Min(point=>point.X))>tolerance||Math.Abs(framePoints.Max(point=>point.X)-opening.WidthMetres)>tolerance||Math.Abs(framePoints.Min(point=>point.Z))>tolerance||Math.Abs(framePoints.Max(point=>point.Z)-opening.HeightMetres)>tolerance||maxY-minY<=tolerance||minY>=member.Profile.DepthMetres/2-tolerance||maxY<=-member.Profile.DepthMetres/2+tolerance
                ||frame.Select(part=>part.Appearance).Distinct().Skip(1).Any()||glazing.Select(part=>part.Appearance).Distinct().Skip(1).Any()
                ||glazing.SelectMany(part=>part.Points).Any(p=>p.X<-tolerance||p.X>opening.WidthMetres+tolerance||p.Z<-tolerance||p.Z>opening.HeightMetres+tolerance||p.Y<minY-tolerance||p.Y>maxY+tolerance))
                throw new InvalidOperationException($"Window '{window.Name}' components do not match its aperture, depth or authored role materials.");
            // The window's own object must exist, or the indexer throws. Its source is copied with
            // Window set.
            var source=objects[window.Id].EditableSource!;var binding=new ArchitecturalWindowBinding(window,opening,level,placement,source with{Window=window},fillParts,maxY-minY);
            if(byType.TryGetValue(window.TypeId,out var existing))
            {
                // Later windows of a type must match name, partition, size within tolerance and
                // appearances. A type-level appearance, when set, replaces the part appearance in
                // the comparison.
                if(existing.Definition.TypeName!=window.TypeName||existing.Definition.Partition!=window.Partition||!Near(existing.Opening.WidthMetres,opening.WidthMetres,tolerance)||!Near(existing.Opening.HeightMetres,opening.HeightMetres,tolerance)||!Near(existing.DepthMetres,binding.DepthMetres,tolerance)||!SameTypeAppearance(existing.Definition.TypeGlazingAppearance??existing.Parts.First(part=>part.Role=="Glazing").Appearance,window.TypeGlazingAppearance??glazing[0].Appearance,"Glazing")||!SameTypeAppearance(existing.Definition.TypeFrameAppearance??existing.Parts.First(part=>part.Role=="Frame").Appearance,window.TypeFrameAppearance??frame[0].Appearance,"Frame"))throw new InvalidOperationException($"Window type '{window.TypeName}' has inconsistent authored dimensions, roles or materials.");
            }
            else{if(!reserved.Add(window.TypeId))throw new InvalidOperationException("A window type identity collides with an exported object or type.");byType.Add(window.TypeId,binding);}
            byWindow.Add(window.Id,binding);
        }
        return byWindow;
    }
    /// <summary>
    /// Returns frame parts first, then glazing, each captured relative to the placement.
    /// </summary>
    private static ArchitecturalFillPart[] ReadParts(ArchitecturalWindow window,IReadOnlyDictionary<Guid,MeshObject> objects,IReadOnlyDictionary<Guid,ArchitecturalRoofAssembly>? roofOwners,HashSet<Guid> usedParts,SourceFrame placement)
    {
        ArchitecturalFillPart part(Guid id,bool glazing)
        {
            // A part is rejected if another window already used it, a roof owns it, it is missing
            // or open, it has per-triangle appearances, or its lane is not Affine.
            if(!usedParts.Add(id)||roofOwners?.ContainsKey(id)==true||!objects.TryGetValue(id,out var source)||!source.IsClosed||source.TriangleAppearances.Count!=0||source.EditableSource is not{Lane:"Affine"}authored)
                throw new InvalidOperationException($"Window '{window.Name}' has a missing, shared or unqualified part ({id}).");
            return ArchitecturalFillPart.Capture(source,authored.Appearance,glazing?"Glazing":"Frame",placement);
        }
        return window.FramePartIds.Select(id=>part(id,false)).Concat(window.GlazingPartIds.Select(id=>part(id,true))).ToArray();
    }
    /// <summary>
    /// A blank material name counts as the role name, so blank and "Glazing" match for glazing.
    /// </summary>
    private static bool SameTypeAppearance(SourceAppearance left,SourceAppearance right,string role)=>left.Red==right.Red&&left.Green==right.Green&&left.Blue==right.Blue&&Math.Abs(left.Transparency-right.Transparency)<1e-10&&left.MaterialClass==right.MaterialClass&&(string.IsNullOrWhiteSpace(left.MaterialName)?role:left.MaterialName)==(string.IsNullOrWhiteSpace(right.MaterialName)?role:right.MaterialName);
    /// <summary>
    /// The axis is not normalised here, so the distance moved scales with the axis length.
    /// </summary>
    private static Vertex3 Add(Vertex3 origin,Vertex3 axis,double distance)=>new(origin.X+axis.X*distance,origin.Y+axis.Y*distance,origin.Z+axis.Z*distance);private static bool Near(double a,double b,double tolerance)=>Math.Abs(a-b)<=tolerance;
}
public sealed record ArchitecturalWindowSource(SourceFrame Placement,IReadOnlyList<ArchitecturalFillPartSource>Parts,IReadOnlyList<ArchitecturalFillCutSource>Cuts);
