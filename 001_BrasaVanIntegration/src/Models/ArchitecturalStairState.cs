/*
 * Decides whether stair data may be reused or reshaped. It matches named levels to existing datum
 * ids, compares and copies part types, and checks that a rebuilt stair keeps each landing and
 * stringer attached to its flights. PreservesConnections reads flight extents through RunCross and
 * RunLongitudinal, which turn each run's bounds into its own positive axis direction so that
 * comparisons do not depend on which way a run faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models;

public static class ArchitecturalStairState
{
    /// <summary>
    /// Returns the id shared by every known level with the requested name, or a new Guid when none
    /// has that name. It throws if any match lies more than 1e-8 away in elevation or if matches
    /// carry more than one distinct id.
    /// </summary>
    public static Guid ResolveDatum(IEnumerable<ArchitecturalPanelLevel> known, SourceLevel requested)
    {
        var prior = known.Where(entry => entry.Level.Name == requested.Name).ToArray();
        if (prior.Any(entry =>
                Math.Abs(entry.Level.ElevationMetres - requested.ElevationMetres) > 1.0e-8) ||
            prior.Select(entry => entry.Id).Distinct().Count() > 1)
        {
            throw new InvalidOperationException(
                "An authored datum has conflicting elevation or identity.");
        }

        return prior.FirstOrDefault()?.Id ?? Guid.NewGuid();
    }

    /// <summary>
    /// Returns a copy of current with only TypeId and TypeName taken from source; every other
    /// member keeps current's value.
    /// </summary>
    public static ArchitecturalStairPart ReceiptType(
        ArchitecturalStairPart current,
        ArchitecturalStairPart source) =>
        current with
        {
            TypeId = source.TypeId,
            TypeName = source.TypeName,
        };

    /// <summary>
    /// Parts match when role, type name and appearance agree. When exactly one appearance is null
    /// they differ, and when both are null they match. Colour channels must be exactly equal and
    /// transparency within 1e-10. A blank material name counts as the part's role name, so a blank
    /// name matches a part of the same role whose material is explicitly named after that role.
    /// </summary>
    public static bool SameType(ArchitecturalStairPart a, ArchitecturalStairPart b)
    {
        if (a.Role != b.Role || a.TypeName != b.TypeName)
        {
            return false;
        }

        var leftAppearance = a.TypeAppearance;
        var rightAppearance = b.TypeAppearance;
        if (leftAppearance is null || rightAppearance is null)
        {
            return leftAppearance is null && rightAppearance is null;
        }

        return leftAppearance.Red == rightAppearance.Red &&
               leftAppearance.Green == rightAppearance.Green &&
               leftAppearance.Blue == rightAppearance.Blue &&
               Math.Abs(leftAppearance.Transparency - rightAppearance.Transparency) < 1.0e-10 &&
               (string.IsNullOrWhiteSpace(leftAppearance.MaterialName)
                   ? a.Role.ToString()
                   : leftAppearance.MaterialName) ==
               (string.IsNullOrWhiteSpace(rightAppearance.MaterialName)
                   ? b.Role.ToString()
                   : rightAppearance.MaterialName) &&
               leftAppearance.MaterialClass == rightAppearance.MaterialClass;
    }

    /// <summary>
    /// Returns false unless after holds exactly one part with each id and role from before, at
    /// least one part has a walking run, and every landing and stringer tied to a flight keeps that
    /// tie after the change.
    /// </summary>
    public static bool PreservesConnections(
        IReadOnlyList<ArchitecturalStairPart> before,
        IReadOnlyList<ArchitecturalStairPart> after,
        double tolerance)
    {
        if (before.Count != after.Count ||
            before.Any(part => after.Count(next => next.Id == part.Id && next.Role == part.Role) != 1))
        {
            return false;
        }

        // Every closeness test below uses the same absolute tolerance.
        bool close(double a, double b) => Math.Abs(a - b) <= tolerance;
        var nextParts = after.ToDictionary(part => part.Id);
        var oldFlights = before.Where(part => part.Walking is not null).ToArray();
        if (oldFlights.Length == 0)
        {
            return false;
        }

        var oldLow = oldFlights.Min(part => RunCross(part.Walking!).Low);
        var oldHigh = oldFlights.Max(part => RunCross(part.Walking!).High);
        var newLow = oldFlights.Min(part => RunCross(nextParts[part.Id].Walking!).Low);
        var newHigh = oldFlights.Max(part => RunCross(nextParts[part.Id].Walking!).High);
        // Maps the combined cross extent of all old flights onto the new one. For example, old 0
        // to 2 and new 0 to 3 give a scale of 1.5. A zero old width gives a non-finite result,
        // which is rejected together with non-positive scales.
        var crossScale = (newHigh - newLow) / (oldHigh - oldLow);
        if (!NumericCompatibility.IsFinite(crossScale) || crossScale <= 0.0)
        {
            return false;
        }

        // Continuing the example, an old landing edge at 0.5 maps to 0.75.
        double Cross(double coordinate) => newLow + (coordinate - oldLow) * crossScale;

        foreach (var landing in before.Where(part => part.Role == ArchitecturalStairRole.Landing))
        {
            var next = nextParts[landing.Id];
            var connected = false;
            foreach (var flight in oldFlights)
            {
                var run = flight.Walking!;
                var nextRun = nextParts[flight.Id].Walking!;
                // When a run faces negative Y, its coordinates are negated, so the landing's near
                // side becomes -ReferenceMax.Y to match RunLongitudinal's flipped axis.
                var sourceNear = run.Longitudinal.Y > 0 ? landing.ReferenceMin.Y : -landing.ReferenceMax.Y;
                var sourceFar = run.Longitudinal.Y > 0 ? landing.ReferenceMax.Y : -landing.ReferenceMin.Y;
                // nearSeat means the landing begins at the flight's far end level with its top.
                // farSeat means the landing ends at the flight's near end level with its base.
                var nearSeat = close(sourceNear, run.Far) && close(landing.ReferenceMax.Z, run.Top);
                var farSeat = close(sourceFar, run.Near) && close(landing.ReferenceMax.Z, run.Base);
                if (!nearSeat && !farSeat)
                {
                    continue;
                }

                connected = true;
                var (low, high) = RunCross(nextRun);
                var targetNear = nextRun.Longitudinal.Y > 0
                    ? next.ReferenceMin.Y
                    : -next.ReferenceMax.Y;
                var targetFar = nextRun.Longitudinal.Y > 0
                    ? next.ReferenceMax.Y
                    : -next.ReferenceMin.Y;
                // Each seat found on the old run must also hold on the new run. The new landing
                // must also cover the new run's full cross width, within tolerance.
                var ownerLaterallyOverlaps = (!nearSeat ||
                        (close(targetNear, nextRun.Far) && close(next.ReferenceMax.Z, nextRun.Top))) &&
                    (!farSeat ||
                        (close(targetFar, nextRun.Near) && close(next.ReferenceMax.Z, nextRun.Base))) &&
                    next.ReferenceMin.X <= low + tolerance &&
                    next.ReferenceMax.X >= high - tolerance;
                if (!ownerLaterallyOverlaps)
                {
                    return false;
                }
            }

            // A landing seated on any flight must have cross edges placed by the shared mapping
            // and unchanged Y depth and Z thickness. A landing seated on no flight is not checked
            // here.
            if (connected &&
                (!close(next.ReferenceMin.X, Cross(landing.ReferenceMin.X)) ||
                 !close(next.ReferenceMax.X, Cross(landing.ReferenceMax.X)) ||
                 !close(
                     next.ReferenceMax.Y - next.ReferenceMin.Y,
                     landing.ReferenceMax.Y - landing.ReferenceMin.Y) ||
                 !close(
                     next.ReferenceMax.Z - next.ReferenceMin.Z,
                     landing.ReferenceMax.Z - landing.ReferenceMin.Z)))
            {
                return false;
            }
        }

        foreach (var stringer in before.Where(
                     part => part.Role == ArchitecturalStairRole.Stringer))
        {
            var next = nextParts[stringer.Id];
            // A stringer's cross width must stay the same, whether or not it touches a flight.
            if (!close(
                    next.ReferenceMax.X - next.ReferenceMin.X,
                    stringer.ReferenceMax.X - stringer.ReferenceMin.X))
            {
                return false;
            }

            foreach (var flight in oldFlights)
            {
                var run = flight.Walking!;
                var (low, high) = RunCross(run);
                var (near, far) = RunLongitudinal(run);
                // The longitudinal test is strict by tolerance, so a stringer that only touches a
                // run's end is skipped. The vertical test allows contact within tolerance.
                var envelopeOverlaps =
                    stringer.ReferenceMax.Y > near + tolerance &&
                    stringer.ReferenceMin.Y < far - tolerance &&
                    stringer.ReferenceMax.Z >= run.Base - tolerance &&
                    stringer.ReferenceMin.Z <= run.Top + tolerance;
                if (!envelopeOverlaps)
                {
                    continue;
                }

                // A stringer counts only when its outer face lies on the flight's low or high
                // cross edge.
                var firstRun = close(stringer.ReferenceMax.X, low);
                var lastRun = close(stringer.ReferenceMin.X, high);
                if (!firstRun && !lastRun)
                {
                    continue;
                }

                var nextRun = nextParts[flight.Id].Walking!;
                var (nextNear, nextFar) = RunLongitudinal(nextRun);
                var nextCross = RunCross(nextRun);
                // Y and Z are rescaled against the run's own length and rise. For example, a run
                // base 0 and top 3 that becomes 0 to 4.5 gives a vertical scale of 1.5, so a
                // stringer top at 2 must move to 3.
                var longitudinalScale = (nextFar - nextNear) / (far - near);
                var verticalScale = (nextRun.Top - nextRun.Base) / (run.Top - run.Base);
                if (firstRun && !close(next.ReferenceMax.X, nextCross.Low) ||
                    lastRun && !close(next.ReferenceMin.X, nextCross.High) ||
                    !close(
                        next.ReferenceMin.Y,
                        nextNear + (stringer.ReferenceMin.Y - near) * longitudinalScale) ||
                    !close(
                        next.ReferenceMax.Y,
                        nextNear + (stringer.ReferenceMax.Y - near) * longitudinalScale) ||
                    !close(
                        next.ReferenceMin.Z,
                        nextRun.Base + (stringer.ReferenceMin.Z - run.Base) * verticalScale) ||
                    !close(
                        next.ReferenceMax.Z,
                        nextRun.Base + (stringer.ReferenceMax.Z - run.Base) * verticalScale))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the cross bounds along positive transverse direction. With Low 1, High 3 and
    /// Transverse.X negative, the result is (-3, -1).
    /// </summary>
    internal static (double Low, double High) RunCross(ArchitecturalStairRun run) =>
        run.Transverse.X > 0 ? (run.Low, run.High) : (-run.High, -run.Low);

    /// <summary>
    /// Returns near and far along the run's walking direction, negated and swapped the same way
    /// when Longitudinal.Y is not positive.
    /// </summary>
    internal static (double Near, double Far) RunLongitudinal(ArchitecturalStairRun run) =>
        run.Longitudinal.Y > 0 ? (run.Near, run.Far) : (-run.Far, -run.Near);
}
