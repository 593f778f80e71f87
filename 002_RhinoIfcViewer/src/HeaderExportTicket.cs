#nullable enable
using System;

namespace RhinoIfcViewer;

/// <summary>Identifies one header transaction bound to the opening document.</summary>
internal readonly record struct HeaderExportTicket(
    Guid OperationId,
    uint DocumentSerial);
