// Stand-in for Rhino's SDK (RhinoCommon): written from this project's callers.
using System.Globalization;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input;

public enum GetResult { Nothing, Cancel, Object }

/// <summary>
/// Prompts answered from the host's command line: an empty line is Enter, "cancel" is Escape. Where a
/// string or number prompt accepts nothing, Enter keeps the value it offers.
/// </summary>
public static class RhinoGet
{
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
        var (result, line) = Read(prompt, acceptNothing);
        if (result == Result.Success) outputString = line;
        return result == Result.Nothing ? Result.Success : result;
    }

    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) =>
        GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);

    public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
    {
        while (true)
        {
            var (result, line) = Read(prompt, acceptNothing);
            if (result != Result.Success) return result == Result.Nothing ? Result.Success : result;
            if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value >= lowerLimit && value <= upperLimit)
            {
                outputNumber = value;
                return result;
            }
            RhinoApp.WriteLine($"Enter a number from {lowerLimit} to {upperLimit}.");
        }
    }

    public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber, int lowerLimit, int upperLimit)
    {
        double value = outputNumber;
        var result = GetNumber(prompt, acceptNothing, ref value, lowerLimit, upperLimit);
        while (result == Result.Success && value != Math.Floor(value))
        {
            RhinoApp.WriteLine("Enter a whole number.");
            result = GetNumber(prompt, acceptNothing, ref value, lowerLimit, upperLimit);
        }
        if (result == Result.Success) outputNumber = (int)value;
        return result;
    }

    /// <summary>Takes an object's name or id.</summary>
    public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
    {
        rhObject = null!;
        while (true)
        {
            var (result, line) = Read(prompt, acceptNothing);
            if (result != Result.Success) return result;
            // An unmatched name or id makes Pick print a message, and the prompt repeats. Only
            // cancel, the end of input, or Enter when acceptNothing is set leaves the loop.
            // RhinoCommon's GetOneObject instead has the user pick the object in a viewport.
            if (Pick(line, filter) is { } picked)
            {
                rhObject = new ObjRef(picked);
                return result;
            }
        }
    }

    /// <summary>Takes the origin "x,y,z", optionally followed by the X and Y axis directions.</summary>
    public static Result GetPlane(out Plane plane)
    {
        plane = Plane.WorldXY;
        while (true)
        {
            var (result, line) = Read("Plane origin x,y,z[,X axis x,y,z,Y axis x,y,z]", false);
            if (result != Result.Success) return result;
            var values = line.Split(',').Select(part => double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
            if (values.Length is 3 or 9 && !values.Any(double.IsNaN))
            {
                var origin = new Point3d(values[0], values[1], values[2]);
                plane = values.Length == 3
                    ? new Plane(origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0))
                    : new Plane(origin, new Vector3d(values[3], values[4], values[5]), new Vector3d(values[6], values[7], values[8]));
                if (plane.IsValid) return result;
            }
            RhinoApp.WriteLine("Enter 3 or 9 numbers separated by commas.");
        }
    }

    internal static (Result Result, string Line) Read(string prompt, bool acceptNothing)
    {
        while (true)
        {
            string? line = RhinoApp.Prompt(prompt)?.Trim();
            if (line is null || line.Equals("cancel", StringComparison.OrdinalIgnoreCase)) return (Result.Cancel, string.Empty);
            if (line.Length > 0) return (Result.Success, line);
            if (acceptNothing) return (Result.Nothing, string.Empty);
        }
    }

    /// <summary>
    /// The active document's live object of that name or id which passes the filter; an extrusion also
    /// passes as the polysurface (capped) or surface it is.
    /// </summary>
    internal static RhinoObject? Pick(string nameOrId, ObjectType filter)
    {
        bool isId = Guid.TryParse(nameOrId, out Guid id);
        var picked = RhinoDoc.ActiveDoc?.Objects.FirstOrDefault(obj =>
            (isId ? obj.Id == id : obj.Attributes.Name == nameOrId) && ((obj.ObjectType | obj.Geometry switch
            {
                Extrusion { IsSolid: true } => ObjectType.Brep | ObjectType.PolysrfFilter,
                Extrusion => ObjectType.Surface,
                _ => ObjectType.None
            }) & filter) != 0);
        if (picked is null) RhinoApp.WriteLine($"No selectable object named '{nameOrId}'.");
        return picked;
    }
}
