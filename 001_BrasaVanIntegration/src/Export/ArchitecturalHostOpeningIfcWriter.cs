/*
 * Adds authored openings and recesses to an IFC building element as opening elements that void it,
 * and later checks that a reopened model still holds exactly those voids. Write places each cut
 * under the host's placement, gives it an extruded body from a rectangular or arched profile, and
 * links it to the host with a voids relation. Verify reads the host's openings back and compares
 * identifier, type, placement, depth and profile against the same authored data. Both call Sweep
 * with the same thickness and clearance, so the offset and depth they derive agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrasaVan.Integration.Models;
using Xbim.Ifc;
using Xbim.Ifc4.GeometricConstraintResource;
using Xbim.Ifc4.GeometricModelResource;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.Kernel;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.ProductExtension;
using Xbim.Ifc4.ProfileResource;
using Xbim.Ifc4.RepresentationResource;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.Export;

internal static class ArchitecturalHostOpeningIfcWriter
{
    /// <summary>
    /// Passed to Sweep by both Write and Verify, so the written and expected start offset and depth
    /// are derived with the same margin.
    /// </summary>
    private const double CutterClearanceMetres = .000001d;

    internal static void Write(
        IfcStore model,
        IfcBuildingElement host,
        IfcGeometricRepresentationContext context,
        ArchitecturalHostOpening opening,
        double thickness)
    {
        // startY becomes the cut's local Y offset from the host placement, and depth becomes the
        // extrusion length.
        var (startY, depth) = opening.Sweep(thickness, CutterClearanceMetres);
        var product = model.Instances.New<IfcOpeningElement>(element =>
        {
            element.Name = opening.Name;
            // Verify looks openings up by this same Base64 conversion of Id, so the GlobalId is
            // the key that ties a written cut back to its authored opening.
            element.GlobalId = IfcGloballyUniqueId.ConvertToBase64(opening.Id);
            // Any recess depth that has a value, zero included, marks a RECESS; Verify derives the
            // expected type the same way.
            element.PredefinedType = opening.RecessDepthMetres.HasValue
                ? IfcOpeningElementTypeEnum.RECESS
                : IfcOpeningElementTypeEnum.OPENING;
            element.ObjectPlacement = model.Instances.New<IfcLocalPlacement>(placement =>
            {
                // Relative to the host's placement so the cut moves with the host; Verify requires
                // this exact placement entity, compared by entity label.
                placement.PlacementRelTo = host.ObjectPlacement;
                placement.RelativePlacement = EditableIfcWriter.Placement(model,
                    new(new(opening.CenterMetres, startY, opening.SillMetres), new(1, 0, 0), new(0, 1, 0), new(0, 0, 1)));
            });
        });
        var body = model.Instances.New<IfcShapeRepresentation>(shape =>
        {
            shape.ContextOfItems = context;
            shape.RepresentationIdentifier = "Body";
            shape.RepresentationType = "SweptSolid";
            // The profile is drawn in the solid's local XY with height running from 0 up along +Y,
            // and is extruded depth along the solid's local Z.
            shape.Items.Add(model.Instances.New<IfcExtrudedAreaSolid>(solid =>
            {
                solid.SweptArea = Profile(model, opening);
                solid.Position = EditableIfcWriter.Placement(model,
                    new(new(0, 0, 0), new(1, 0, 0), new(0, 0, 1), new(0, -1, 0)));
                solid.ExtrudedDirection = model.Instances.New<IfcDirection>(direction => direction.SetXYZ(0, 0, 1));
                solid.Depth = depth;
            }));
        });
        // Body is the only representation and holds one item; Verify's Single calls expect exactly
        // this and throw otherwise.
        product.Representation = model.Instances.New<IfcProductDefinitionShape>(shape => shape.Representations.Add(body));
        // Without this relation the element would not cut the host, and Verify, which reads
        // host.HasOpenings, would not find it.
        model.Instances.New<IfcRelVoidsElement>(relation =>
        {
            relation.RelatingBuildingElement = host;
            relation.RelatedOpeningElement = product;
        });
    }

    private static IfcProfileDef Profile(IfcStore model, ArchitecturalHostOpening opening)
    {
        // Zero rise means a flat head: a rectangle whose centre is lifted by half its height so it
        // spans y 0 to HeightMetres; for example, height 2.1 puts the centre at 1.05.
        if (opening.CrownRiseMetres == 0)
        {
            return model.Instances.New<IfcRectangleProfileDef>(profile =>
            {
                profile.ProfileType = IfcProfileTypeEnum.AREA;
                profile.XDim = opening.WidthMetres;
                profile.YDim = opening.HeightMetres;
                profile.Position = model.Instances.New<IfcAxis2Placement2D>(axis =>
                    axis.Location = Point(model, 0, opening.HeightMetres / 2));
            });
        }
        var half = opening.WidthMetres / 2;
        var radius = opening.CrownRadius();
        // left and right serve both as polyline vertices and as arc trims, so the two segments
        // meet at the same point instances at spring height.
        var left = Point(model, -half, opening.SpringMetres);
        var right = Point(model, half, opening.SpringMetres);
        // The open polyline runs down the left jamb, along the sill at y 0 and up the right jamb;
        // the arc closes it.
        var perimeter = model.Instances.New<IfcPolyline>(curve =>
        {
            curve.Points.Add(left);
            curve.Points.Add(Point(model, -half, 0));
            curve.Points.Add(Point(model, half, 0));
            curve.Points.Add(right);
        });
        var arc = model.Instances.New<IfcTrimmedCurve>(curve =>
        {
            curve.BasisCurve = model.Instances.New<IfcCircle>(circle =>
            {
                circle.Position = model.Instances.New<IfcAxis2Placement2D>(axis =>
                    axis.Location = Point(model, 0, opening.HeightMetres - radius));
                circle.Radius = radius;
            });
            // With sense agreement true the arc runs counter-clockwise from right to left, passing
            // over the crown rather than below the spring line.
            curve.Trim1.Add(right);
            curve.Trim2.Add(left);
            curve.SenseAgreement = true;
            curve.MasterRepresentation = IfcTrimmingPreference.CARTESIAN;
        });
        var outline = model.Instances.New<IfcCompositeCurve>(curve =>
        {
            // Order matters: the polyline ends at right, where the arc starts, and the arc ends at
            // left, where the polyline began, closing the loop; ProfileMatches reads the arc as
            // segment index 1.
            foreach (var part in new IfcCurve[] { perimeter, arc })
            {
                curve.Segments.Add(model.Instances.New<IfcCompositeCurveSegment>(segment =>
                {
                    segment.ParentCurve = part;
                    segment.Transition = IfcTransitionCode.CONTINUOUS;
                    segment.SameSense = true;
                }));
            }
            curve.SelfIntersect = false;
        });
        return model.Instances.New<IfcArbitraryClosedProfileDef>(profile =>
        {
            profile.ProfileType = IfcProfileTypeEnum.AREA;
            profile.OuterCurve = outline;
        });
    }

    /// <summary>
    /// Creates a new point entity on every call; only left and right are reused.
    /// </summary>
    private static IfcCartesianPoint Point(IfcStore model, double x, double y) =>
        model.Instances.New<IfcCartesianPoint>(point => point.SetXY(x, y));

    internal static void Verify(IIfcBuildingElement host, IReadOnlyList<ArchitecturalHostOpening> authored, double thickness)
    {
        // ToDictionary throws if two openings share a GlobalId string, before any shape is
        // compared.
        var cuts = host.HasOpenings
            .Select(relation => relation.RelatedOpeningElement)
            .OfType<IIfcOpeningElement>()
            .ToDictionary(cut => cut.GlobalId.ToString(), StringComparer.Ordinal);
        // Equal counts plus a successful lookup for each authored opening leave no extra unmatched
        // cut on the host when authored Ids are distinct.
        if (cuts.Count != authored.Count)
            throw new InvalidOperationException("Reopened wall void ownership has changed.");
        foreach (var wanted in authored)
        {
            var (startY, depth) = wanted.Sweep(thickness, CutterClearanceMetres);
            var type = wanted.RecessDepthMetres.HasValue
                ? IfcOpeningElementTypeEnum.RECESS
                : IfcOpeningElementTypeEnum.OPENING;
            // Every condition must hold or control falls through to the throw; coordinates need
            // only agree within Near, and Single raises its own InvalidOperationException if the
            // body has more than one representation or item.
            if (cuts.TryGetValue(IfcGloballyUniqueId.ConvertToBase64(wanted.Id), out var cut) &&
                cut.PredefinedType == type &&
                cut.ObjectPlacement is IIfcLocalPlacement cutPlacement &&
                cutPlacement.PlacementRelTo.EntityLabel == host.ObjectPlacement.EntityLabel &&
                cutPlacement.RelativePlacement is IIfcAxis2Placement3D relativePlacement &&
                Near(relativePlacement.Location.Coordinates[0], wanted.CenterMetres) &&
                Near(relativePlacement.Location.Coordinates[1], startY) &&
                Near(relativePlacement.Location.Coordinates[2], wanted.SillMetres) &&
                cut.Representation.Representations.Single().Items.Single() is IIfcExtrudedAreaSolid solid &&
                Near(solid.Depth, depth) &&
                ProfileMatches(solid.SweptArea, wanted))
                continue;
            throw new InvalidOperationException("Reopened wall void differs from its authored shape or placement.");
        }
    }

    private static bool ProfileMatches(IIfcProfileDef profile, ArchitecturalHostOpening opening)
    {
        if (opening.CrownRiseMetres == 0)
            return profile is IIfcRectangleProfileDef rectangle &&
                Near(rectangle.XDim, opening.WidthMetres) && Near(rectangle.YDim, opening.HeightMetres);
        // For arched heads only the two-segment composite form and the arc radius are compared;
        // width, spring and height are not read here.
        if (profile is IIfcArbitraryClosedProfileDef { OuterCurve: IIfcCompositeCurve { Segments.Count: 2 } curve } &&
            curve.Segments[1].ParentCurve is IIfcTrimmedCurve { BasisCurve: IIfcCircle arc })
            return Near(arc.Radius, opening.CrownRadius());
        return false;
    }

    /// <summary>
    /// Absolute tolerance of 1e-9, far tighter than CutterClearanceMetres, so stored values must
    /// round-trip almost exactly.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) <= .000000001d;
}
