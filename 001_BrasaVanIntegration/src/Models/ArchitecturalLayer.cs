/*
 * Validates layered material data: one check accepts named layers whose thicknesses sum to a given
 * total, another accepts an optional colour finish list matched one-to-one with the layers.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrasaVan.Integration.Compatibility;

namespace BrasaVan.Integration.Models
{
    public sealed record ArchitecturalLayer(string MaterialName,double ThicknessMetres)
    {
        public const int MaximumLayers=64;
        /// <summary>
        /// Each layer must be thicker than tolerance, but the sum check uses the smaller of
        /// tolerance and 1E-07; with tolerance 0.001, layers 0.1 and 0.2 pass against total 0.3 but
        /// fail against 0.3000002.
        /// </summary>
        public static bool MatchesThickness(System.Collections.Generic.IReadOnlyList<ArchitecturalLayer> layers,double total,double tolerance)=>NumericCompatibility.IsFinite(tolerance)&&tolerance>0&&
            NumericCompatibility.IsFinite(total)&&total>tolerance&&layers!=null&&layers.Count>0&&layers.Count<=MaximumLayers&&
            System.Linq.Enumerable.All(layers,layer=>layer!=null&&!string.IsNullOrWhiteSpace(layer.MaterialName)&&layer.MaterialName.Length<=128&&
                NumericCompatibility.IsFinite(layer.ThicknessMetres)&&layer.ThicknessMetres>tolerance)&&
            System.Math.Abs(System.Linq.Enumerable.Sum(layers,layer=>layer.ThicknessMetres)-total)<=System.Math.Min(tolerance,1E-07);
    }
    public sealed record ArchitecturalLayerFinish(byte Red,byte Green,byte Blue,double Transparency)
    {
        /// <summary>
        /// Because &amp;&amp; binds before ||, a null list passes; otherwise counts must match, at
        /// least one finish must be non-null, and null entries skip the 0 to 1 transparency check.
        /// </summary>
        public static bool MatchesLayers(System.Collections.Generic.IReadOnlyList<ArchitecturalLayerFinish> finishes,int layerCount)=>
            finishes==null||finishes.Count==layerCount&&
            System.Linq.Enumerable.Any(finishes,finish=>finish!=null)&&
            System.Linq.Enumerable.All(finishes,finish=>finish==null||
                (NumericCompatibility.IsFinite(finish.Transparency)&&finish.Transparency>=0&&finish.Transparency<=1));
    }
}
