/*
 * Prompts for each existing opening of a wall and returns the full list, or an empty list if any
 * prompt fails. The count (1 to 64) defaults to the previous count or 1. For each opening, the
 * entered name finds a previous opening by case-insensitive match, which supplies default
 * dimensions, the cut type and the Id to keep. Openings with no match get a new Id and default
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Integration.Models;
using Rhino.Commands;
using Rhino.Input;

namespace RhinoIfcViewer;

internal static class RhinoOpeningPrompts
{
    internal static Result Read(IReadOnlyList<ArchitecturalHostOpening>? previous,
        out IReadOnlyList<ArchitecturalHostOpening> openings)
    {
        openings = Array.Empty<ArchitecturalHostOpening>();
        int count = previous?.Count ?? 1;
        Result result = RhinoGet.GetInteger("Number of existing wall openings to qualify", true, ref count, 1, 64);
        if (result != Result.Success) return result;
        ArchitecturalHostOpening[] values = new ArchitecturalHostOpening[count];
        for (int i = 0; i < count; i++)
        {
            // The default name comes from the previous opening at the same index, so Enter keeps
            // the list in its old order.
            string name = previous is not null && i < previous.Count
                ? previous[i].Name : $"Opening {i + 1}";
            result = RhinoGet.GetString($"Opening {i + 1} name (unique on this wall)", true, ref name);
            if (result != Result.Success) return result;
            name = name.Trim();
            // The lookup uses the name as entered, so a renamed opening gets new defaults and a
            // new Id.
            ArchitecturalHostOpening? previousOpening = previous?.SingleOrDefault(item =>
                string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            double center = previousOpening?.CenterMetres ?? 0, sill = previousOpening?.SillMetres ?? 0;
            double width = previousOpening?.WidthMetres ?? 1, height = previousOpening?.HeightMetres ?? 2;
            double crown = previousOpening?.CrownRiseMetres ?? 0;
            result = RhinoGet.GetNumber("Center along wall X from the wall midpoint (metres)", true, ref center);
            if (result != Result.Success) return result;
            result = RhinoGet.GetNumber("Sill above the wall base (metres)", true, ref sill, 0, double.MaxValue);
            if (result != Result.Success) return result;
            result = RhinoGet.GetNumber("Clear opening width (metres)", true, ref width, 0, double.MaxValue);
            if (result != Result.Success) return result;
            result = RhinoGet.GetNumber("Total opening height (metres)", true, ref height, 0, double.MaxValue);
            if (result != Result.Success) return result;
            result = RhinoGet.GetNumber("Circular crown rise above the spring line (metres, or zero for rectangle)",
                true, ref crown, 0, width / 2);
            if (result != Result.Success) return result;
            string cut = previousOpening?.RecessDepthMetres is null
                ? "Through"
                : previousOpening.FromPositiveFace
                    ? "PositiveRecess"
                    : "NegativeRecess";
            result = RhinoGet.GetString("Cut depth: Through, PositiveRecess or NegativeRecess (wall Y face)",
                true, ref cut);
            if (result != Result.Success) return result;
            // Only these exact case-sensitive words are accepted; anything else cancels the whole
            // prompt.
            if (cut != "Through" && cut != "PositiveRecess" && cut != "NegativeRecess")
                return Result.Cancel;
            double? recess = null;
            if (cut != "Through")
            {
                // A new recess defaults to 0.1 m deep.
                double depth = previousOpening?.RecessDepthMetres ?? 0.1;
                result = RhinoGet.GetNumber("Recess depth from the selected wall face (metres)",
                    true, ref depth, 0, double.MaxValue);
                if (result != Result.Success) return result;
                recess = depth;
            }
            // A through cut keeps a null recess, and FromPositiveFace is true only for
            // PositiveRecess.
            values[i] = new(previousOpening?.Id ?? Guid.NewGuid(), name,
                center, sill, width, height, crown,
                recess, cut == "PositiveRecess");
        }
        // The out list is replaced only after every opening has been read.
        openings = Array.AsReadOnly(values);
        return Result.Success;
    }
}
