/*
 * Turns Rhino document events into per-document change marks by calling the supplied markChanged
 * callback with the affected document's runtime serial number. Register first records units and
 * tolerance for every open document, then hands subscribe/unsubscribe pairs to the given
 * subscriptions. Object, attribute, transform, layer, material and instance-definition events mark
 * directly. Open and close events only maintain the settings cache, and property events consult
 * it. Exceptions from the callback are swallowed and reported through the optional diagnostic
 * action.
 */
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace RhinoIfcViewer;

/// <summary>
/// Rhino-runtime revision source for export baselines.
/// Forwards only semantic document-data events, excluding view manipulation and document persistence.
/// Document property changes count only when the model units or absolute tolerance change.
/// </summary>
internal sealed class RhinoDocumentRevisionTracker {
    /// <summary>
    /// A fixed text, so the caught exception's details are never passed to the diagnostic.
    /// </summary>
    private const string EventFailureDiagnostic = "Document revision event handling failed.";
    private readonly Action<uint> _markChanged;
    private readonly Action<string>? _logDiagnostic;
    /// <summary>
    /// Last known units and absolute tolerance per document serial. It is filled on Register and on
    /// open, removed on close, and compared on property changes.
    /// </summary>
    private readonly Dictionary<uint, (Rhino.UnitSystem Units, double Tolerance)> _physicalSettings = new();

    internal RhinoDocumentRevisionTracker(Action<uint> markChanged, Action<string>? logDiagnostic = null) {
        _markChanged = markChanged ?? throw new ArgumentNullException(nameof(markChanged));
        _logDiagnostic = logDiagnostic;
    }

    internal void Register(HostEventSubscriptions subscriptions) {
        if (subscriptions is null) throw new ArgumentNullException(nameof(subscriptions));
        // Seeding first lets an already open document's first property event compare against real
        // values, instead of counting as a change because no entry exists.
        foreach (var document in Rhino.RhinoDoc.OpenDocuments()) RememberSettings(document);
        // Both new and opened documents route to OnDocumentOpened, so each gets a baseline in the
        // cache.
        subscriptions.Add(() => Rhino.RhinoDoc.NewDocument += OnDocumentOpened, () => Rhino.RhinoDoc.NewDocument -= OnDocumentOpened);
        subscriptions.Add(() => Rhino.RhinoDoc.EndOpenDocument += OnDocumentOpened, () => Rhino.RhinoDoc.EndOpenDocument -= OnDocumentOpened);
        subscriptions.Add(() => Rhino.RhinoDoc.CloseDocument += OnDocumentClosed, () => Rhino.RhinoDoc.CloseDocument -= OnDocumentClosed);
        subscriptions.Add(() => Rhino.RhinoDoc.AddRhinoObject += OnObjectChanged, () => Rhino.RhinoDoc.AddRhinoObject -= OnObjectChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.DeleteRhinoObject += OnObjectChanged, () => Rhino.RhinoDoc.DeleteRhinoObject -= OnObjectChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.UndeleteRhinoObject += OnObjectChanged, () => Rhino.RhinoDoc.UndeleteRhinoObject -= OnObjectChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.PurgeRhinoObject += OnObjectChanged, () => Rhino.RhinoDoc.PurgeRhinoObject -= OnObjectChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.ReplaceRhinoObject += OnObjectReplaced, () => Rhino.RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced);
        subscriptions.Add(() => Rhino.RhinoDoc.ModifyObjectAttributes += OnAttributesChanged, () => Rhino.RhinoDoc.ModifyObjectAttributes -= OnAttributesChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.AfterTransformObjects += OnObjectsTransformed, () => Rhino.RhinoDoc.AfterTransformObjects -= OnObjectsTransformed);
        subscriptions.Add(() => Rhino.RhinoDoc.DocumentPropertiesChanged += OnDocumentChanged, () => Rhino.RhinoDoc.DocumentPropertiesChanged -= OnDocumentChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.UnitsChangedWithScaling += OnUnitsChanged, () => Rhino.RhinoDoc.UnitsChangedWithScaling -= OnUnitsChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.LayerTableEvent += OnLayerChanged, () => Rhino.RhinoDoc.LayerTableEvent -= OnLayerChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.MaterialTableEvent += OnMaterialChanged, () => Rhino.RhinoDoc.MaterialTableEvent -= OnMaterialChanged);
        subscriptions.Add(() => Rhino.RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionChanged, () => Rhino.RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionChanged);
    }

    /// <summary>
    /// The serial comes through the changed object; a null object or document gives null, and
    /// nothing is marked.
    /// </summary>
    private void OnObjectChanged(object? sender, Rhino.DocObjects.RhinoObjectEventArgs e) => MarkSafely(e.TheObject?.Document?.RuntimeSerialNumber);

    private void OnObjectReplaced(object? sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e) => MarkSafely(e.Document?.RuntimeSerialNumber);

    private void OnAttributesChanged(object? sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e) {
        try {
            // Marks only when the serialized attributes differ, so an event leaving them identical
            // is ignored. If the comparison throws, the catch marks anyway rather than miss a
            // change.
            if (RhinoEditableSourceReader.AttributesJson(e.OldAttributes) != RhinoEditableSourceReader.AttributesJson(e.NewAttributes)) MarkSafely(e.Document?.RuntimeSerialNumber);
        } catch {
            MarkSafely(e.Document?.RuntimeSerialNumber);
        }
    }

    /// <summary>
    /// The serial comes from the active document, not from the event args; with no active document,
    /// nothing is marked.
    /// </summary>
    private void OnObjectsTransformed(object? sender, Rhino.DocObjects.RhinoAfterTransformObjectsEventArgs e) => MarkSafely(Rhino.RhinoDoc.ActiveDoc?.RuntimeSerialNumber);

    private void OnDocumentChanged(object? sender, Rhino.DocumentEventArgs e) {
        var document = Rhino.RhinoDoc.FromRuntimeSerialNumber(e.DocumentSerialNumber);
        // A serial that no longer resolves to a document is ignored and leaves the cache
        // untouched.
        if (document is null) return;
        var current = (document.ModelUnitSystem, document.ModelAbsoluteTolerance);
        // Example: cached (Meters, 0.001) and current (Meters, 0.01) gives changed true. A missing
        // entry also counts as changed.
        var changed = !_physicalSettings.TryGetValue(e.DocumentSerialNumber, out var previous)
            || previous.Units != current.ModelUnitSystem || previous.Tolerance != current.ModelAbsoluteTolerance;
        // The cache is updated before marking, so a repeat event with the same values marks
        // nothing.
        _physicalSettings[e.DocumentSerialNumber] = current;
        if (changed) MarkSafely(e.DocumentSerialNumber);
    }

    /// <summary>
    /// Always marks and does not touch the cache, so a later property event still compares against
    /// the previously stored values.
    /// </summary>
    private void OnUnitsChanged(object? sender, Rhino.UnitsChangedWithScalingEventArgs e) => MarkSafely(e.DocumentSerialNumber);

    private void OnLayerChanged(object? sender, Rhino.DocObjects.Tables.LayerTableEventArgs e) => MarkSafely(e.Document?.RuntimeSerialNumber);

    private void OnMaterialChanged(object? sender, Rhino.DocObjects.Tables.MaterialTableEventArgs e) => MarkSafely(e.Document?.RuntimeSerialNumber);

    private void OnInstanceDefinitionChanged(object? sender, Rhino.DocObjects.Tables.InstanceDefinitionTableEventArgs e) => MarkSafely(e.Document?.RuntimeSerialNumber);

    private void OnDocumentOpened(object? sender, Rhino.DocumentEventArgs e) {
        var document = Rhino.RhinoDoc.FromRuntimeSerialNumber(e.DocumentSerialNumber);
        if (document is not null) RememberSettings(document);
    }

    /// <summary>
    /// Removing the entry keeps the cache from holding closed documents.
    /// </summary>
    private void OnDocumentClosed(object? sender, Rhino.DocumentEventArgs e) => _physicalSettings.Remove(e.DocumentSerialNumber);

    private void RememberSettings(Rhino.RhinoDoc document) {
        _physicalSettings[document.RuntimeSerialNumber] = (document.ModelUnitSystem, document.ModelAbsoluteTolerance);
    }

    /// <summary>
    /// A null serial means the event named no document. Exceptions from the callback are caught so
    /// they never escape into Rhino's event dispatch, and the diagnostic call is itself guarded the
    /// same way.
    /// </summary>
    private void MarkSafely(uint? documentSerial) {
        if (documentSerial is null) return;
        try {
            _markChanged(documentSerial.Value);
        } catch {
            try { _logDiagnostic?.Invoke(EventFailureDiagnostic); } catch { }
        }
    }
}
