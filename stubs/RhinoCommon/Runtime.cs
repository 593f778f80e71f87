// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
namespace Rhino.Runtime;

/// <summary>Base of geometry, attributes and document components.</summary>
public abstract class CommonObject : IDisposable
{
    public virtual bool IsValid => true;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { }
}
