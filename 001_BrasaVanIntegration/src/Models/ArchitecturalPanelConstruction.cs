/*
 * Matches validates a panel record: identity ids, an upward Z axis on the reference frame, level
 * names and elevations, the optional type name, layer thickness and finishes, retained levels and
 * role. It then hands the outline to PlanarProfile.Valid. That check caps vertex counts and
 * requires every ring to be a non-degenerate simple polygon, the outer ring counterclockwise and
 * the holes clockwise. Holes must sit inside the outer ring without touching it or each other.
 */
using System; using System.Collections.Generic;
using System.Linq; using System.Text.Json.Serialization; using BrasaVan.Integration.Compatibility;
namespace BrasaVan.Integration.Models;
public sealed record ArchitecturalPanelLevel(Guid Id,SourceLevel Level);
public sealed record ArchitecturalPanelConstruction(Guid OwnerId,Guid TypeId,Guid StoreyId,SourceFrame ReferenceFrame,SourceLevel Level,double ThicknessMetres,IReadOnlyList<PlanarPoint> Outer,IReadOnlyList<IReadOnlyList<PlanarPoint>> Holes,IReadOnlyList<ArchitecturalLayer> Layers)
{public const int MaximumProfileVertices=1024;
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]public ArchitecturalPanelRole Role{get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public string? TypeName{get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public IReadOnlyList<ArchitecturalLayerFinish>? LayerFinishes{get;init;}
[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public IReadOnlyList<ArchitecturalPanelLevel>? RetainedLevels{get;init;}
/// <summary>
/// Conditions short-circuit left to right, so ValidLevel confirms Level is non-null before
/// ValidRetainedLevels reads Level.Name.
/// </summary>
public bool Matches(Guid ownerId,double tolerance)
{bool ok=ownerId!=Guid.Empty&&OwnerId==ownerId&&TypeId!=Guid.Empty&&StoreyId!=Guid.Empty&&ReferenceFrame is not null&&ReferenceFrame.ZAxis.Z>1e-6&&ValidLevel(Level)&&ValidRetainedLevels()&&(TypeName is null||(SupportsReversePanel(Role)&&TypeName.Length<=128&&!string.IsNullOrWhiteSpace(TypeName)))
&&ArchitecturalLayer.MatchesThickness(Layers,ThicknessMetres,tolerance);
ok=ok&&(LayerFinishes is null||ArchitecturalLayerFinish.MatchesLayers(LayerFinishes,Layers.Count));
return ok&&Enum.IsDefined(typeof(ArchitecturalPanelRole),Role)&&PlanarProfile.Valid(Outer,Holes,tolerance);
}
public static bool SupportsReversePanel(ArchitecturalPanelRole role)=>Enum.IsDefined(typeof(ArchitecturalPanelRole),role);
static bool ValidLevel(SourceLevel level)=>level is not null&&!string.IsNullOrWhiteSpace(level.Name)&&level.Name.Length<=256&&NumericCompatibility.IsFinite(level.ElevationMetres);
bool ValidRetainedLevels(){if(RetainedLevels is null)return true;if(!SupportsReversePanel(Role))return false;
// The seeded sets reject a retained entry whose Id is empty or equals StoreyId, whose name equals
// the panel level's name, or which repeats an earlier id or name; names compare ordinally, so case
// differences count.
var ids=new HashSet<Guid>{StoreyId,Guid.Empty};var names=new HashSet<string>(StringComparer.Ordinal){Level.Name};
return RetainedLevels.All(entry=>entry is not null&&ValidLevel(entry.Level)&&ids.Add(entry.Id)&&names.Add(entry.Level.Name));
}
}
internal static class PlanarProfile
{internal static bool Valid(IReadOnlyList<PlanarPoint> outer,IReadOnlyList<IReadOnlyList<PlanarPoint>> holes,double tolerance)
{const int maximum=ArchitecturalPanelConstruction.MaximumProfileVertices;if(outer is null||holes is null||outer.Count>maximum||holes.Count>maximum/3)return false;int vertices=outer.Count;
// Holes are capped at 1024/3 = 341, and the running total is checked before adding: with a
// 1000-vertex outer ring, a 30-vertex hole exceeds the remaining 24 and fails.
foreach(var hole in holes){if(hole is null||hole.Count>maximum-vertices)return false;vertices+=hole.Count;}
if(!Simple(outer,true,tolerance))return false;
// Containment uses only each hole's first vertex; the crossing checks cover the rest of the ring.
for(int i=0;i<holes.Count;i++){var hole=holes[i];if(!Simple(hole,false,tolerance)||!Contains(outer,hole[0])||RingsCross(outer,hole,tolerance))return false;
for(int j=0;j<i;j++)if(Contains(holes[j],hole[0])||Contains(hole,holes[j][0])||RingsCross(holes[j],hole,tolerance))return false;}
return true;}
static bool Simple(IReadOnlyList<PlanarPoint> loop,bool counterclockwise,double tolerance)
{if(loop.Count<3||loop.Any(p=>!NumericCompatibility.IsFinite(p.X)||!NumericCompatibility.IsFinite(p.Y)))return false;double twice=0;
// Summing fan cross products from loop[0] gives twice the signed area, positive for
// counterclockwise order.
for(int i=0;i<loop.Count;i++){var a=loop[i];var b=loop[(i+1)%loop.Count];if(Distance(a,b)<=tolerance)return false;twice+=Cross(loop[0],a,b);
// Adjacent edges share a vertex, so j starts at i+2 and the first/last edge pair is skipped.
for(int j=i+2;j<loop.Count;j++)if(!(i==0&&j==loop.Count-1)&&Crosses(a,b,loop[j],loop[(j+1)%loop.Count],tolerance))return false;}
return NumericCompatibility.IsFinite(twice)&&Math.Abs(twice)>tolerance*tolerance&&(twice>0)==counterclockwise;}
static bool Contains(IReadOnlyList<PlanarPoint> ring,PlanarPoint point)
{bool inside=false;for(int i=0;i<ring.Count;i++){var a=ring[i];var b=ring[(i+1)%ring.Count];
// The half-open Y test guarantees b.Y differs from a.Y whenever the division runs.
if((a.Y>point.Y)!=(b.Y>point.Y)&&point.X<a.X+(b.X-a.X)*(point.Y-a.Y)/(b.Y-a.Y))inside=!inside;}return inside;}
static bool RingsCross(IReadOnlyList<PlanarPoint> a,IReadOnlyList<PlanarPoint> b,double tolerance)
{for(int i=0;i<a.Count;i++)for(int j=0;j<b.Count;j++)if(Crosses(a[i],a[(i+1)%a.Count],b[j],b[(j+1)%b.Count],tolerance))return true;return false;}
static bool Crosses(PlanarPoint a,PlanarPoint b,PlanarPoint c,PlanarPoint d,double tolerance)
{int Side(double cross,double limit)=>cross>limit?1:cross<-limit?-1:0;
if(Math.Max(a.X,b.X)+tolerance<Math.Min(c.X,d.X)||Math.Max(c.X,d.X)+tolerance<Math.Min(a.X,b.X)||Math.Max(a.Y,b.Y)+tolerance<Math.Min(c.Y,d.Y)||Math.Max(c.Y,d.Y)+tolerance<Math.Min(a.Y,b.Y))return false;
// A cross product divided by segment length is a point's distance from that line, so these limits
// make Side return 0 within tolerance; a product of 0 counts touching as crossing.
double abLimit=tolerance*Distance(a,b),cdLimit=tolerance*Distance(c,d);
return Side(Cross(a,b,c),abLimit)*Side(Cross(a,b,d),abLimit)<=0&&Side(Cross(c,d,a),cdLimit)*Side(Cross(c,d,b),cdLimit)<=0;}
static double Cross(PlanarPoint origin,PlanarPoint a,PlanarPoint b)=>(a.X-origin.X)*(b.Y-origin.Y)-(a.Y-origin.Y)*(b.X-origin.X);
static double Distance(PlanarPoint a,PlanarPoint b)=>Math.Sqrt((b.X-a.X)*(b.X-a.X)+(b.Y-a.Y)*(b.Y-a.Y));
}
