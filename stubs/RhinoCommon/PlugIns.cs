// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;

namespace Rhino.PlugIns;

public enum LoadReturnCode { Success, ErrorNoDialog }

public abstract class PlugIn
{
    /// <summary>The plug-in assembly's Guid attribute.</summary>
    public Guid Id => GetType().Assembly.GetCustomAttribute<GuidAttribute>() is { } id ? new Guid(id.Value) : Guid.Empty;
    public string Name => GetType().Assembly.GetName().Name;

    private static readonly List<PlugIn> s_loaded = [];

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected virtual void OnShutdown() { }

    /// <summary>Host side: the host is closing; each loaded plug-in shuts down.</summary>
    public static void ShutdownAll()
    {
        foreach (var plugIn in s_loaded) plugIn.OnShutdown();
        s_loaded.Clear();
    }

    /// <summary>
    /// Loads a plug-in file as the host does: creates its PlugIn, finds its commands, then runs OnLoad.
    /// A file already loaded gives its plug-in again.
    /// </summary>
    public static PlugIn Load(string path)
    {
        var assembly = Assembly.LoadFrom(path);
        if (s_loaded.Find(loaded => loaded.GetType().Assembly == assembly) is { } known) return known;
        var types = assembly.GetTypes().Where(type => !type.IsAbstract).ToArray();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(typeof(PlugIn).IsAssignableFrom), true);
        foreach (var type in types.Where(typeof(Command).IsAssignableFrom))
            Command.Load((Command)Activator.CreateInstance(type, true));
        string message = string.Empty;
        if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            throw new InvalidOperationException($"{plugIn.Name} did not load. {message}");
        s_loaded.Add(plugIn);
        return plugIn;
    }
}
