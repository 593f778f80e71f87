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

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    /// <summary>Loads a plug-in file as the host does: creates its PlugIn, finds its commands, then runs OnLoad.</summary>
    public static PlugIn Load(string path)
    {
        var types = Assembly.LoadFrom(path).GetTypes().Where(type => !type.IsAbstract).ToArray();
        var plugIn = (PlugIn)Activator.CreateInstance(types.Single(typeof(PlugIn).IsAssignableFrom), true);
        foreach (var type in types.Where(typeof(Command).IsAssignableFrom))
            Command.Load((Command)Activator.CreateInstance(type, true));
        string message = string.Empty;
        if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            throw new InvalidOperationException($"{plugIn.Name} did not load. {message}");
        return plugIn;
    }
}
