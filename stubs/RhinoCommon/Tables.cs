// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using System.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public enum MaterialTableEventType { Added, Deleted, Undeleted }

public sealed class LayerTableEventArgs : EventArgs
{
    internal LayerTableEventArgs(RhinoDoc document, int index) { Document = document; Index = index; }
    public RhinoDoc? Document { get; }
    public int Index { get; }
}

public sealed class MaterialTableEventArgs : EventArgs
{
    internal MaterialTableEventArgs(RhinoDoc document, int index, MaterialTableEventType type) { Document = document; Index = index; EventType = type; }
    public RhinoDoc? Document { get; }
    public int Index { get; }
    public MaterialTableEventType EventType { get; }
}

public sealed class InstanceDefinitionTableEventArgs : EventArgs
{
    public RhinoDoc? Document { get; }
}

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _document;
    private readonly List<RhinoObject> _objects = [];

    internal ObjectTable(RhinoDoc document) => _document = document;

    /// <summary>Adds a copy of the geometry as a new object and returns its id.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
    {
        var obj = new RhinoObject(_document, Guid.NewGuid(), geometry.Duplicate(), attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(obj);
        _document.Record(() => { Remove(obj); _document.RaiseDelete(obj); _document.Undone(obj); });
        _document.RaiseAdd(obj);
        return obj.Id;
    }

    /// <summary>
    /// The quiet argument is not read, and a failed delete simply returns false with no message.
    /// ModifyAttributes ignores its quiet argument the same way, whereas in RhinoCommon quiet false
    /// lets a warning appear when the change fails.
    /// </summary>
    public bool Delete(Guid objectId, bool quiet)
    {
        if (FindId(objectId) is not { } obj) return false;
        Remove(obj);
        _document.Record(() => { _objects.Add(obj); obj.IsDeleted = false; _document.RaiseUndelete(obj); });
        _document.RaiseDelete(obj);
        return true;
    }

    public RhinoObject? FindId(Guid id) => _objects.Find(obj => obj.Id == id && !obj.IsDeleted);

    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) =>
        _objects.Where(obj => (obj.ObjectType & typeFilter) != 0).ToArray();

    /// <summary>
    /// Only the hidden, locked and normal flags of the settings are read, so every object type and
    /// no deleted object is returned. RhinoCommon also applies settings such as the object type
    /// filter.
    /// </summary>
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
        _objects.Where(obj => obj.Attributes.Mode switch
        {
            ObjectMode.Hidden => settings.HiddenObjects,
            ObjectMode.Locked => settings.LockedObjects,
            _ => settings.NormalObjects
        }).ToArray();

    /// <summary>Stores a copy of the attributes on the object.</summary>
    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
    {
        if (FindId(objectId) is not { } obj) return false;
        var old = obj.Attributes;
        obj.Attributes = newAttributes.Duplicate();
        _document.Record(() => { var undone = obj.Attributes; obj.Attributes = old; _document.RaiseModify(obj, undone, old); });
        _document.RaiseModify(obj, old, obj.Attributes);
        return true;
    }

    public bool Replace(Guid objectId, Brep brep) => ReplaceGeometry(objectId, brep);
    public bool Replace(Guid objectId, Extrusion extrusion) => ReplaceGeometry(objectId, extrusion);
    public bool Replace(Guid objectId, Mesh mesh) => ReplaceGeometry(objectId, mesh);
    public bool Replace(Guid objectId, Surface surface) => ReplaceGeometry(objectId, surface);

    /// <summary>A transformed copy of the object's geometry replaces it, or is added beside it.</summary>
    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
    {
        if (FindId(objectId) is not { } obj || obj.Geometry.Duplicate() is not { } geometry || !geometry.Transform(xform)) return Guid.Empty;
        Guid id = deleteOriginal ? (ReplaceGeometry(objectId, geometry) ? objectId : Guid.Empty) : Add(geometry, obj.Attributes);
        _document.RaiseTransform();
        return id;
    }

    /// <summary>The stand-in keeps no selection, so nothing is ever selected.</summary>
    public int UnselectAll() => 0;

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>A new instance with the same id takes the place of the old one, which is kept deleted.</summary>
    private bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
    {
        if (FindId(objectId) is not { } old) return false;
        var replacement = new RhinoObject(_document, objectId, geometry.Duplicate(), old.Attributes.Duplicate());
        Swap(old, replacement);
        _document.Record(() => { Swap(replacement, old); _document.Undone(replacement); });
        return true;
    }

    private void Swap(RhinoObject old, RhinoObject replacement)
    {
        Remove(old);
        replacement.IsDeleted = false;
        _objects.Add(replacement);
        _document.RaiseReplace(old, replacement);
        _document.RaiseDelete(old);
        _document.RaiseAdd(replacement);
    }

    private void Remove(RhinoObject obj)
    {
        _objects.Remove(obj);
        obj.IsDeleted = true;
    }
}

public sealed class StringTable : IEnumerable<KeyValuePair<string, string>>
{
    private readonly RhinoDoc _document;
    private readonly SortedDictionary<string, string> _values = new(StringComparer.Ordinal);

    internal StringTable(RhinoDoc document) => _document = document;

    public string? GetValue(string key) => _values.TryGetValue(key, out var value) ? value : null;

    /// <summary>Sets the value and returns the one it replaced.</summary>
    public string? SetString(string key, string value)
    {
        string? old = GetValue(key);
        _values[key] = value;
        _document.Record(() => { if (old is null) _values.Remove(key); else _values[key] = old; });
        return old;
    }

    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _document;
    private readonly List<Layer> _layers = [];

    internal LayerTable(RhinoDoc document) => _document = document;

    public Layer this[int index] => _layers[index];
    public int Count => _layers.Count;

    public int Add(Layer layer)
    {
        // The given Layer instance is stored as it is, with no copy, no check on its name and no
        // undo step. RhinoCommon copies the layer's settings into the table and returns -1 when,
        // for example, the name is already in use.
        _layers.Add(layer);
        _document.RaiseLayer(_layers.Count - 1);
        return _layers.Count - 1;
    }

    public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class MaterialTable : IEnumerable<Material>
{
    private readonly RhinoDoc _document;
    private readonly List<Material> _materials = [];

    internal MaterialTable(RhinoDoc document) => _document = document;

    /// <summary>Deleted materials stay at their index, marked deleted.</summary>
    public Material this[int index] => _materials[index];
    public int Count => _materials.Count;

    public int Add(Material material)
    {
        _materials.Add(material.Copy());
        int index = _materials.Count - 1;
        _document.Record(() => SetDeleted(index, true));
        _document.RaiseMaterial(index, MaterialTableEventType.Added);
        return index;
    }

    public bool DeleteAt(int materialIndex)
    {
        if (materialIndex < 0 || materialIndex >= _materials.Count || _materials[materialIndex].IsDeleted) return false;
        SetDeleted(materialIndex, true);
        _document.Record(() => SetDeleted(materialIndex, false));
        return true;
    }

    public IEnumerator<Material> GetEnumerator() => _materials.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private void SetDeleted(int index, bool deleted)
    {
        _materials[index].IsDeleted = deleted;
        _document.RaiseMaterial(index, deleted ? MaterialTableEventType.Deleted : MaterialTableEventType.Undeleted);
    }
}

public sealed class ViewTable
{
    /// <summary>Repaints the host's main window.</summary>
    public void Redraw() => RhinoApp.MainWindow?.Invalidate(true);
}
