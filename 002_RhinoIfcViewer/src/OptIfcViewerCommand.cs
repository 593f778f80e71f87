/*
 * Opens the viewer panel through the plug-in instance; any exception is printed as a short message
 * and returned as Cancel.
 */
using System;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Commands;

namespace RhinoIfcViewer;

[Guid("6ab87051-39a2-4ff4-87e4-a60c859bc1dd")]
public sealed class OptIfcViewerCommand : Command
{
    public override string EnglishName => "optIfcViewer";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            Plugin.Instance.OpenViewer();
            return Result.Success;
        }
        catch (Exception)
        {
            RhinoApp.WriteLine("Unable to open the BrasaVan panel. Try the command again.");
            return Result.Cancel;
        }
    }
}
