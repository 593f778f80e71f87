// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using System.Collections.Specialized;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    None = 0,
    /// <summary>
    /// The numeric values differ from RhinoCommon, where Surface is 8, Brep 16 and Mesh 32, so only
    /// the member names match, not stored or combined flag values.
    /// </summary>
    Surface = 1,
    Brep = 2,
    Mesh = 4,
    Extrusion = 8,
    /// <summary>Polysurfaces: Breps of more than one face.</summary>
    PolysrfFilter = 16,
    AnyObject = uint.MaxValue
}

public enum ObjectMode { Normal, Hidden, Locked }
public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject }
public enum ObjectColorSource { ColorFromLayer, ColorFromObject }
public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject }
public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject }
public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject }
public enum ObjectDecoration { None }
public enum ActiveSpace { ModelSpace }

/// <summary>A named, identified part of a document.</summary>
public abstract class ModelComponent : CommonObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsReference { get; internal set; }
}

public sealed class Layer : ModelComponent
{
    public string Name { get; set; } = "Default";
    public Color Color { get; set; } = Color.Black;
    public int RenderMaterialIndex { get; set; } = -1;
}

public sealed class Material : ModelComponent
{
    public string? Name { get; set; }
    public Color DiffuseColor { get; set; } = Color.White;
    public double Transparency { get; set; }
    public bool IsDeleted { get; internal set; }
    internal Material Copy() => (Material)MemberwiseClone();
}

public sealed class MaterialRef : CommonObject
{
    public Guid PlugInId { get; init; }
    public ObjectMaterialSource MaterialSource { get; init; }
    public Guid FrontFaceMaterialId { get; init; }
    public int FrontFaceMaterialIndex { get; init; } = -1;
    public Guid BackFaceMaterialId { get; init; }
    public int BackFaceMaterialIndex { get; init; } = -1;
    internal MaterialRef Copy() => (MaterialRef)MemberwiseClone();
}

public sealed class ObjectAttributes : CommonObject
{
    private Dictionary<string, string> _userStrings = new(StringComparer.Ordinal);
    private Dictionary<Guid, MaterialRef> _materialRefs = [];

    public Guid ObjectId { get; internal set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
    public int LayerIndex { get; set; }
    public ObjectMode Mode { get; set; }
    public bool Visible { get; set; } = true;
    public bool IsInstanceDefinitionObject { get; internal set; }
    public bool CastsShadows { get; set; } = true;
    public bool ReceivesShadows { get; set; } = true;
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectPlotColorSource PlotColorSource { get; set; }
    public Color PlotColor { get; set; } = Color.Black;
    public ObjectPlotWeightSource PlotWeightSource { get; set; }
    public double PlotWeight { get; set; }
    public int LinetypeIndex { get; set; } = -1;
    public ObjectLinetypeSource LinetypeSource { get; set; }
    public double LinetypePatternScale { get; set; } = 1;
    public ObjectDecoration ObjectDecoration { get; set; }
    public int WireDensity { get; set; } = 1;
    public int DisplayOrder { get; set; }
    public Guid ViewportId { get; set; }
    public ActiveSpace Space { get; set; }

    /// <summary>Copies, so a caller may dispose each value.</summary>
    public Dictionary<Guid, MaterialRef> MaterialRefs => _materialRefs.ToDictionary(pair => pair.Key, pair => pair.Value.Copy());

    public string? GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

    /// <summary>A null value deletes the key.</summary>
    public bool SetUserString(string key, string? value)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    public bool DeleteUserString(string key) => _userStrings.Remove(key);

    public NameValueCollection GetUserStrings()
    {
        var strings = new NameValueCollection();
        foreach (var pair in _userStrings) strings.Add(pair.Key, pair.Value);
        return strings;
    }

    /// <summary>
    /// This is always empty in this stub, whatever groups the object is in; RhinoCommon gives null
    /// for an object in no group.
    /// </summary>
    public int[] GetGroupList() => [];
    public Guid[] GetHideInDetailOverrides() => [];

    public Color DrawColor(RhinoDoc document) =>
        ColorSource == ObjectColorSource.ColorFromObject ? ObjectColor : document.Layers[LayerIndex].Color;

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings, StringComparer.Ordinal);
        copy._materialRefs = MaterialRefs;
        return copy;
    }
}

public sealed class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
}

public sealed class RhinoObject : ModelComponent
{
    private static uint s_nextSerial = 1;
    private ObjectAttributes _attributes;

    internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = document;
        Id = id;
        Geometry = geometry;
        _attributes = attributes;
        _attributes.ObjectId = id;
        RuntimeSerialNumber = s_nextSerial++;
    }

    public static uint NextRuntimeSerialNumber => s_nextSerial;
    public RhinoDoc? Document { get; }
    public uint RuntimeSerialNumber { get; }
    public GeometryBase Geometry { get; }
    public bool IsDeleted { get; internal set; }
    public bool IsLocked => Attributes.Mode == ObjectMode.Locked;
    public bool IsInstanceDefinitionGeometry => Attributes.IsInstanceDefinitionObject;
    /// <summary>The stand-in assigns materials per object only.</summary>
    public bool HasSubobjectMaterials => false;

    /// <summary>Live attributes; the table's ModifyAttributes is how a change reaches the document.</summary>
    public ObjectAttributes Attributes
    {
        get => _attributes;
        set { _attributes = value; _attributes.ObjectId = Id; }
    }

    public ObjectType ObjectType => Geometry switch
    {
        Extrusion => ObjectType.Extrusion,
        Mesh => ObjectType.Mesh,
        Brep { Faces.Count: 1 } => ObjectType.Surface,
        Brep => ObjectType.Brep | ObjectType.PolysrfFilter,
        Surface => ObjectType.Surface,
        _ => ObjectType.None
    };

    /// <summary>The object's material, from the object or from its layer; null when none is assigned.</summary>
    public Material? GetMaterial(bool frontMaterial)
    {
        if (Document is null) return null;
        // The frontMaterial argument is ignored, so the same material comes back either way; Rhino
        // gives the back-face material when it is false.
        int index = Attributes.MaterialSource == ObjectMaterialSource.MaterialFromObject
            ? Attributes.MaterialIndex
            : Document.Layers[Attributes.LayerIndex].RenderMaterialIndex;
        return index >= 0 && index < Document.Materials.Count ? Document.Materials[index] : null;
    }

    /// <summary>
    /// The component index is ignored and the object's front material is given; Rhino gives the
    /// material assigned to that subobject when it has one.
    /// </summary>
    public Material? GetMaterial(ComponentIndex componentIndex) => GetMaterial(true);
}

public sealed class ObjRef : IDisposable
{
    private readonly RhinoObject _object;
    public ObjRef(RhinoObject obj) => _object = obj;
    public RhinoObject? Object() => _object.IsDeleted ? _object.Document?.Objects.FindId(_object.Id) : _object;
    public void Dispose() { }
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;
    public RhinoObject TheObject { get; }
}

public sealed class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoDoc document, RhinoObject old, RhinoObject replacement)
    {
        Document = document;
        OldRhinoObject = old;
        NewRhinoObject = replacement;
    }

    public RhinoDoc? Document { get; }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
}

public sealed class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoDoc document, RhinoObject obj, ObjectAttributes old, ObjectAttributes current)
    {
        Document = document;
        RhinoObject = obj;
        OldAttributes = old;
        NewAttributes = current;
    }

    public RhinoDoc? Document { get; }
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
}

public sealed class RhinoAfterTransformObjectsEventArgs : EventArgs { }
