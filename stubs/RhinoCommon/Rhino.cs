// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

/// <summary>
/// This stub has six members numbered from zero. RhinoCommon's UnitSystem starts with None and has
/// further units such as Microns and Miles, so numeric values and casts differ. UnitScale throws
/// for any value not listed in Metres.
/// </summary>
public enum UnitSystem { Millimeters, Centimeters, Meters, Kilometers, Inches, Feet }

public static class RhinoMath
{
    /// <summary>The factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);

    private static double Metres(UnitSystem units) => units switch
    {
        UnitSystem.Millimeters => 0.001,
        UnitSystem.Centimeters => 0.01,
        UnitSystem.Meters => 1,
        UnitSystem.Kilometers => 1000,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        _ => throw new ArgumentOutOfRangeException(nameof(units))
    };
}

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc document) => Document = document;
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
}

public sealed class DocumentOpenEventArgs : DocumentEventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc document) : base(document) { }
}

public sealed class UnitsChangedWithScalingEventArgs : DocumentEventArgs
{
    internal UnitsChangedWithScalingEventArgs(RhinoDoc document) : base(document) { }
}

/// <summary>The host side: the main window, the command line, messages and the UI thread.</summary>
public static class RhinoApp
{
    /// <summary>Set by the host program: its main window.</summary>
    public static Form? MainWindow { get; set; }

    /// <summary>Set by the host program: the next command-line entry, null at the end of input.</summary>
    public static Func<string?> CommandLine { get; set; } = Console.ReadLine;

    public static void WriteLine(string message) => Console.WriteLine(message);

    public static IntPtr MainWindowHandle() =>
        MainWindow is { IsHandleCreated: true, IsDisposed: false } window ? window.Handle : IntPtr.Zero;

    /// <summary>Queues the call on the main window's thread, or runs it at once when no window is shown.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args)
    {
        if (MainWindow is { IsHandleCreated: true, IsDisposed: false } window) window.BeginInvoke(method, args);
        else method.DynamicInvoke(args);
    }

    internal static string? Prompt(string prompt)
    {
        Console.WriteLine(prompt + ":");
        return CommandLine();
    }
}

public sealed class RhinoDoc
{
    private static readonly List<RhinoDoc> s_open = [];
    private static uint s_nextSerial = 1;
    private readonly Stack<UndoRecord> _done = new();
    private readonly List<RhinoObject> _undone = [];
    private UndoRecord? _recording;
    private UnitSystem _units = UnitSystem.Meters;
    private double _tolerance = 0.001;
    /// <summary>
    /// InCommand returns this count and ignores its bIgnoreScriptRunnerCommands argument.
    /// Script-runner commands are always counted here, whereas RhinoCommon can leave them out when
    /// that argument is true.
    /// </summary>
    internal int CommandDepth;

    /// <summary>A new empty document, which becomes the active one.</summary>
    public RhinoDoc()
    {
        RuntimeSerialNumber = s_nextSerial++;
        Objects = new ObjectTable(this);
        Strings = new StringTable(this);
        Layers = new LayerTable(this);
        Materials = new MaterialTable(this);
        s_open.Add(this);
        ActiveDoc = this;
        NewDocument?.Invoke(null, new DocumentEventArgs(this));
    }

    public static event EventHandler<DocumentEventArgs>? NewDocument;
    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? CloseDocument;
    public static event EventHandler<DocumentEventArgs>? DocumentPropertiesChanged;
    public static event EventHandler<UnitsChangedWithScalingEventArgs>? UnitsChangedWithScaling;
    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? UndeleteRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? PurgeRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;
    public static event EventHandler<RhinoAfterTransformObjectsEventArgs>? AfterTransformObjects;
    public static event EventHandler<LayerTableEventArgs>? LayerTableEvent;
    public static event EventHandler<MaterialTableEventArgs>? MaterialTableEvent;
    public static event EventHandler<InstanceDefinitionTableEventArgs>? InstanceDefinitionTableEvent;

    public static RhinoDoc? ActiveDoc { get; private set; }
    public static RhinoDoc[] OpenDocuments() => s_open.ToArray();
    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber) => s_open.Find(doc => doc.RuntimeSerialNumber == serialNumber);

    /// <summary>Opens a document that <paramref name="read"/> fills, as reading a model file does.</summary>
    public static RhinoDoc Open(Action<RhinoDoc> read)
    {
        var document = new RhinoDoc();
        read(document);
        EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(document));
        return document;
    }

    /// <summary>Closes the document; its undo records are purged.</summary>
    public void Close()
    {
        foreach (var record in _done) Command.Raise(this, new UndoRedoEventArgs(record.Serial, UndoRedoEventArgs.Purge));
        _done.Clear();
        s_open.Remove(this);
        if (ActiveDoc == this) ActiveDoc = s_open.LastOrDefault();
        CloseDocument?.Invoke(null, new DocumentEventArgs(this));
    }

    public uint RuntimeSerialNumber { get; }
    /// <summary>The model's name, empty until the host opens a file into the document.</summary>
    public string Name { get; set; } = string.Empty;
    public ObjectTable Objects { get; }
    public StringTable Strings { get; }
    public LayerTable Layers { get; }
    public MaterialTable Materials { get; }
    public ViewTable Views { get; } = new();

    public UnitSystem ModelUnitSystem
    {
        get => _units;
        // Setting the units scales no object and raises only DocumentPropertiesChanged. No code in
        // this class raises UnitsChangedWithScaling or InstanceDefinitionTableEvent, so handlers
        // of those events never run against this stub.
        set { _units = value; DocumentPropertiesChanged?.Invoke(null, new DocumentEventArgs(this)); }
    }

    public double ModelAbsoluteTolerance
    {
        get => _tolerance;
        set { _tolerance = value; DocumentPropertiesChanged?.Invoke(null, new DocumentEventArgs(this)); }
    }

    /// <summary>How many commands are running on this document.</summary>
    public int InCommand(bool bIgnoreScriptRunnerCommands) => CommandDepth;

    public uint NextUndoRecordSerialNumber { get; private set; } = 1;
    public uint CurrentUndoRecordSerialNumber => _recording?.Serial ?? 0;
    public bool UndoRecordingIsActive => _recording is not null;
    public bool UndoActive { get; private set; }

    /// <summary>The stand-in keeps no redo records, so nothing is ever redone.</summary>
    public bool RedoActive => false;

    public uint BeginUndoRecord(string description)
    {
        if (_recording is not null) return 0;
        uint serial = NextUndoRecordSerialNumber++;
        Command.Raise(this, new UndoRedoEventArgs(serial, UndoRedoEventArgs.BeforeBeginRecording));
        _recording = new UndoRecord(serial);
        Command.Raise(this, new UndoRedoEventArgs(serial, UndoRedoEventArgs.BeginRecording));
        return serial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_recording is null || _recording.Serial != undoRecordSerialNumber) return false;
        Command.Raise(this, new UndoRedoEventArgs(undoRecordSerialNumber, UndoRedoEventArgs.BeforeEndRecording));
        _done.Push(_recording);
        _recording = null;
        Command.Raise(this, new UndoRedoEventArgs(undoRecordSerialNumber, UndoRedoEventArgs.EndRecording));
        return true;
    }

    /// <summary>Reverts the last closed record, then opens the record that holds the undo itself.</summary>
    public bool Undo()
    {
        if (_recording is not null || _done.Count == 0) return false;
        var record = _done.Pop();
        UndoActive = true;
        Command.Raise(this, new UndoRedoEventArgs(record.Serial, UndoRedoEventArgs.BeginUndo));
        for (int i = record.Changes.Count - 1; i >= 0; i--) record.Changes[i]();
        Command.Raise(this, new UndoRedoEventArgs(record.Serial, UndoRedoEventArgs.EndUndo));
        UndoActive = false;
        BeginUndoRecord("Undo");
        return true;
    }

    /// <summary>Purges the objects that an undo took out of the document.</summary>
    public void ClearRedoRecords()
    {
        foreach (var obj in _undone) RaisePurge(obj);
        _undone.Clear();
    }

    /// <summary>Keeps the reverse of a change in the open undo record, if any.</summary>
    internal void Record(Action revert)
    {
        if (_recording is not null) _recording.Changes.Add(revert);
    }

    internal void Undone(RhinoObject obj) => _undone.Add(obj);

    internal void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaiseUndelete(RhinoObject obj) => UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaisePurge(RhinoObject obj) => PurgeRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
    internal void RaiseReplace(RhinoObject old, RhinoObject replacement) =>
        ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(this, old, replacement));
    internal void RaiseModify(RhinoObject obj, ObjectAttributes old, ObjectAttributes current) =>
        ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(this, obj, old, current));
    internal void RaiseTransform() => AfterTransformObjects?.Invoke(this, new RhinoAfterTransformObjectsEventArgs());
    internal void RaiseLayer(int index) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, index));
    internal void RaiseMaterial(int index, MaterialTableEventType type) =>
        MaterialTableEvent?.Invoke(this, new MaterialTableEventArgs(this, index, type));

    private sealed class UndoRecord(uint serial)
    {
        internal uint Serial { get; } = serial;
        internal List<Action> Changes { get; } = [];
    }
}
