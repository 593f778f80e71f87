/*
 * Small wrappers over .NET and Rhino SDK calls for atomic bit operations, token cancellation,
 * elapsed time from Stopwatch timestamps, the in-command check, undo recording events and capped
 * extrusions.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace RhinoIfcViewer;

internal static class AtomicCompatibility
{
    /// <summary>
    /// Interlocked.Or and And return the value stored before the operation.
    /// </summary>
    internal static int Or(ref int location, int value) =>
        Interlocked.Or(ref location, value);

    internal static int And(ref int location, int value) =>
        Interlocked.And(ref location, value);
}

static class TaskCompatibility
{
    internal static Task CancelAsync(CancellationTokenSource source) => source.CancelAsync();
}

internal static class MonotonicClock
{
    internal static TimeSpan GetElapsedTime(long start) =>
        GetElapsedTime(start, Stopwatch.GetTimestamp());

    /// <summary>
    /// Converts timestamp ticks to TimeSpan ticks; with a frequency of 1,000,000 a difference of 5
    /// becomes 50 ticks.
    /// </summary>
    internal static TimeSpan GetElapsedTime(long start, long end) =>
        TimeSpan.FromTicks((long)((end - start) *
            (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));
}

internal static class RhinoSdkCompatibility
{
    internal static bool InCommand(RhinoDoc document) =>
        document.InCommand(false) != 0;

    internal static bool IsRecordEvent(UndoRedoEventArgs value) =>
        value.IsBeforeBeginRecording || value.IsBeginRecording ||
        value.IsBeforeEndRecording || value.IsEndRecording;

    /// <summary>
    /// The last argument caps both ends of the extrusion.
    /// </summary>
    internal static Extrusion CreateExtrusion(Curve profile, Plane plane, double height) =>
        Extrusion.Create(profile, plane, height, true);
}
