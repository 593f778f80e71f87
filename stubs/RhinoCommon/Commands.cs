// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }
public enum RunMode { Interactive, Scripted }

public sealed class UndoRedoEventArgs : EventArgs
{
    internal const int BeforeBeginRecording = 0, BeginRecording = 1, BeforeEndRecording = 2, EndRecording = 3,
        BeginUndo = 4, EndUndo = 5, Purge = 6;
    private readonly int _kind;

    internal UndoRedoEventArgs(uint serial, int kind)
    {
        UndoSerialNumber = serial;
        _kind = kind;
    }

    public uint UndoSerialNumber { get; }
    public bool IsBeforeBeginRecording => _kind == BeforeBeginRecording;
    public bool IsBeginRecording => _kind == BeginRecording;
    public bool IsBeforeEndRecording => _kind == BeforeEndRecording;
    public bool IsEndRecording => _kind == EndRecording;
    public bool IsBeginUndo => _kind == BeginUndo;
    public bool IsEndUndo => _kind == EndUndo;
    public bool IsPurgeRecord => _kind == Purge;
}

/// <summary>A command of a loaded plug-in; the host finds it by its English name.</summary>
public abstract class Command
{
    private static readonly List<Command> s_loaded = [];

    public static event EventHandler<UndoRedoEventArgs>? UndoRedo;

    public abstract string EnglishName { get; }
    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    public static Command? Find(string englishName) =>
        s_loaded.Find(command => string.Equals(command.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Runs the command on the document as a typed command does; a failure is reported, not thrown.</summary>
    public Result Run(RhinoDoc doc)
    {
        doc.CommandDepth++;
        try
        {
            return RunCommand(doc, RunMode.Interactive);
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"{EnglishName} failed: {exception.Message}");
            return Result.Failure;
        }
        finally
        {
            doc.CommandDepth--;
        }
    }

    internal static void Load(Command command) => s_loaded.Add(command);
    internal static void Raise(RhinoDoc doc, UndoRedoEventArgs args) => UndoRedo?.Invoke(doc, args);
}
