// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input.Custom;

/// <summary>Picks objects by name or id, one a line; an empty line ends the selection.</summary>
public sealed class GetObject : IDisposable
{
    private string _prompt = "Select objects";
    private bool _acceptNothing;
    private ObjRef[] _objects = [];
    private Result _result = Result.Cancel;

    public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
    /// <summary>
    /// This stub never reads this setting, so sub-objects are never picked, unlike RhinoCommon,
    /// where it allows picking faces or edges of an object.
    /// </summary>
    public bool SubObjectSelect { get; set; }

    public void SetCommandPrompt(string prompt) => _prompt = prompt;
    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    /// <summary>The stand-in keeps no selection, so nothing is ever preselected.</summary>
    public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }

    public GetResult GetMultiple(int minimumNumber, int maximumNumber)
    {
        var picked = new List<RhinoObject>();
        _objects = [];
        while (maximumNumber <= 0 || picked.Count < maximumNumber)
        {
            var (result, line) = RhinoGet.Read(_prompt + (picked.Count > 0 ? " (Enter when done)" : string.Empty), true);
            _result = result;
            if (result == Result.Cancel) return GetResult.Cancel;
            if (result == Result.Nothing)
            {
                if (picked.Count == 0 && _acceptNothing) return GetResult.Nothing;
                if (picked.Count >= Math.Max(1, minimumNumber)) break;
                continue;
            }
            if (RhinoGet.Pick(line, GeometryFilter) is { } obj && !picked.Contains(obj)) picked.Add(obj);
        }
        _result = Result.Success;
        _objects = picked.Select(obj => new ObjRef(obj)).ToArray();
        return GetResult.Object;
    }

    public Result CommandResult() => _result;
    public ObjRef[] Objects() => _objects;
    /// <summary>
    /// Disposing does nothing in this stub, unlike RhinoCommon, where it frees the native getter.
    /// </summary>
    public void Dispose() { }
}
