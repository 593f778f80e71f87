namespace RhinoIfcViewer;

/// <summary>
/// Host event subscriptions released together, in reverse order of Add. A release that throws is
/// logged and the others still run.
/// </summary>
internal sealed class HostEventSubscriptions : IDisposable
{
    private const string ReleaseFailureDiagnostic = "Host event unsubscription failed.";
    private readonly Action<string>? _log;
    private readonly object _gate = new();
    private readonly List<Action> _releases = [];
    private bool _disposed;

    internal HostEventSubscriptions(Action<string>? log) => _log = log;

    /// <summary>
    /// Subscribes and records the matching release. After Dispose nothing is subscribed; a failed
    /// subscribe releases everything, its own unsubscribe last, and throws.
    /// </summary>
    internal void Add(Action subscribe, Action unsubscribe)
    {
        lock (_gate)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(HostEventSubscriptions));
            _releases.Add(unsubscribe);
        }
        try
        {
            subscribe();
        }
        catch (Exception exception)
        {
            Dispose();
            throw new InvalidOperationException("Host event subscription failed.", exception);
        }
    }

    public void Dispose()
    {
        Action[] releases;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            releases = _releases.ToArray();
            _releases.Clear();
        }
        for (var index = releases.Length - 1; index >= 0; index--)
        {
            try { releases[index](); }
            catch
            {
                try { _log?.Invoke(ReleaseFailureDiagnostic); } catch { }
            }
        }
    }
}
