/*
 * Tracks native geometry against limits on bytes, faces, vertices and object count. Each object
 * reserves an estimate before it is created, and the budget is then corrected to the object's
 * measured cost. TryCapture returns an OwnedNativeGeometry whose disposal gives that cost back, so
 * the totals stay right only if every wrapper is disposed.
 */
namespace RhinoIfcViewer;

internal readonly record struct NativeGeometryCost(long Bytes,int Faces,int Vertices);

internal sealed class NativeGeometryBudget
{
    private readonly long _maxBytes;private readonly int _maxObjects;private readonly int _maxFaces;private readonly int _maxVertices;
    private int _faces,_vertices;
    internal long Bytes{get;private set;}internal long PeakBytes{get;private set;}internal int Objects{get;private set;}
    internal NativeGeometryBudget(long maxBytes=128*1024*1024,int maxObjects=4096,int maxFaces=100000,int maxVertices=2_000_000)
    {if(maxBytes<=0||maxObjects<=0||maxFaces<=0||maxVertices<=0)throw new ArgumentOutOfRangeException(nameof(maxBytes));
        _maxBytes=maxBytes;_maxObjects=maxObjects;_maxFaces=maxFaces;_maxVertices=maxVertices;}

    internal bool TryCapture<T>(Func<T?> create,NativeGeometryCost estimate,Func<T?,NativeGeometryCost> measure,
out OwnedNativeGeometry<T>? owned)where T:class,IDisposable
    {
        owned=null;
        // Needs room for one more object and for the estimate on top of the current totals; if
        // that fails, nothing has been reserved.
        if(!Fits(estimate,default,1))return false;
        Add(estimate,1);
        T? value=null;bool transfer=false;
        try
        {
            value=create();
            if(value==null)return false;
            NativeGeometryCost actual=measure(value);
            // The estimate is already counted, so it is taken back out before the check. Example:
            // with a limit of 100 bytes and 40 in use, reserving an estimate of 30 makes 70; a
            // measured 50 passes because 50 <= 100-(70-30).
            if(!Fits(actual,estimate,0))return false;
            Add(actual with{Bytes=actual.Bytes-estimate.Bytes,Faces=actual.Faces-estimate.Faces,
                Vertices=actual.Vertices-estimate.Vertices},0);
            estimate=actual;
            owned=new(value,()=>Add(new(-actual.Bytes,-actual.Faces,-actual.Vertices),-1));
            transfer=true;
            return true;
        }
        finally
        {
            // On a null result, a failed fit or an exception, this disposes the object and returns
            // the reservation and the object slot, even if Dispose throws.
            if(!transfer){try{(value as IDisposable)?.Dispose();}finally{Add(new(-estimate.Bytes,-estimate.Faces,-estimate.Vertices),-1);}}
        }
    }

    /// <summary>
    /// The byte cost must be positive, so geometry measured at zero bytes never fits.
    /// </summary>
    private bool Fits(NativeGeometryCost cost,NativeGeometryCost previous,int objects)=>cost.Bytes>0&&cost.Faces>=0&&
cost.Vertices>=0&&cost.Bytes<=_maxBytes-(Bytes-previous.Bytes)&&cost.Faces<=_maxFaces-(_faces-previous.Faces)&&
cost.Vertices<=_maxVertices-(_vertices-previous.Vertices)&&Objects<=_maxObjects-objects;
    private void Add(NativeGeometryCost delta,int objects)
    {
        Bytes+=delta.Bytes;PeakBytes=Math.Max(PeakBytes,Bytes);_faces+=delta.Faces;_vertices+=delta.Vertices;
        Objects+=objects;
    }
}

internal sealed class OwnedNativeGeometry<T>:IDisposable where T:class,IDisposable
{
    private T? _value;private Action? _release;
    internal T Value=>_value??throw new ObjectDisposedException(nameof(OwnedNativeGeometry<T>));
    internal OwnedNativeGeometry(T value,Action release){_value=value;_release=release;}
    /// <summary>
    /// Both fields are cleared first, so a second Dispose does nothing; the budget is released even
    /// if disposing the value throws.
    /// </summary>
    public void Dispose(){var value=_value;_value=null;var release=_release;_release=null;
        try{value?.Dispose();}finally{release?.Invoke();}}
}
