/*
 * Finds, for each window or door opening, the group of wall openings that line up with it across
 * parallel walls, so the fill can cut through all of them. It gathers every opening on walls that
 * carry a member and openings. It then projects each one onto the protected wall's normal axis and
 * sorts the resulting intervals. Intervals that touch within tolerance are merged, and the merged
 * run that holds the protected opening is kept. The result is keyed by protected opening id and is
 * empty when there are no windows or doors.
 */
namespace BrasaVan.Integration.Models
{
    internal static class ArchitecturalOpeningOwnership{
        /// <summary>
        /// Two millimetres, used for matching sizes, for alignment, and for the largest gap between
        /// touching intervals.
        /// </summary>
        private const double ContactTolerance=2E-03;
        internal static System.Collections.Generic.IReadOnlyDictionary<System.Guid,System.Collections.Generic.IReadOnlyList<ArchitecturalFillCutSource>> FillCuts(GeometrySnapshot snapshot,System.Threading.CancellationToken cancellationToken){
            var protectedIds=new System.Collections.Generic.HashSet<System.Guid>(System.Linq.Enumerable.Concat(System.Linq.Enumerable.Select(snapshot.Windows,window=>window.OpeningId),
                System.Linq.Enumerable.Select(snapshot.Doors,door=>door.OpeningId)));
            var result=new System.Collections.Generic.Dictionary<System.Guid,System.Collections.Generic.IReadOnlyList<ArchitecturalFillCutSource>>();
            if(protectedIds.Count==0)return result;
            var cuts=new System.Collections.Generic.List<Cut>();
            foreach(var source in snapshot.Objects)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only walls with a member, a wall construction and openings contribute cuts.
                if(!(source.EditableSource is {} editable)||!(editable.Member is {} member)||!(editable.WallConstruction is {} wall)||!(wall.Openings is {} openings))continue;
                cuts.AddRange(System.Linq.Enumerable.Select(openings,opening=>new Cut(source.SourceId,opening,member)));
            }
            // Throws if two walls carry the same opening id.
            var byId=System.Linq.Enumerable.ToDictionary(cuts,cut=>cut.Opening.Id);
            // A protected id that appears on no wall gets no entry.
            foreach(var direct in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(cuts,cut=>protectedIds.Contains(cut.Opening.Id))))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Project returns null for openings that do not line up, and OfType drops those.
                // The direct opening always matches itself, so its own interval is present.
                var intervals=System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.OfType<NormalInterval>(
                    System.Linq.Enumerable.Select(cuts,cut=>Project(direct,cut))),interval=>interval.Low));
                var last=0;
                // Sweeps the sorted intervals into runs. For example, [0,0.2] (direct),
                // [0.201,0.4] and [0.5,0.6]: 0.201 ≤ 0.202 joins the first run and raises its high
                // to 0.4, while 0.5 > 0.402 starts a new run. The first run holds the direct
                // opening, so it is kept.
                for(var first=0;first<intervals.Length;first=last+1)
                {
                    last=first;
                    var high=intervals[first].High;
                    var containsProtected=intervals[first].Id==direct.Opening.Id;
                    while(last+1<intervals.Length&&intervals[last+1].Low<=high+ContactTolerance)
                    {
                        last++;
                        high=System.Math.Max(high,intervals[last].High);
                        containsProtected|=intervals[last].Id==direct.Opening.Id;
                    }
                    if(!containsProtected)continue;
                    // Maps each interval in the run back to its cut, giving the host wall id and
                    // the opening.
                    result.Add(direct.Opening.Id,System.Array.AsReadOnly(System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(intervals,first),last-first+1),
                            interval=>byId[interval.Id]).Select(cut=>new ArchitecturalFillCutSource(cut.HostId,cut.Opening)))));
                    break;
                }
            }
            return result;
        }
        private static NormalInterval Project(Cut direct,Cut other)
        {
            // The other opening must lie on a wall whose normal is parallel or opposite within
            // 1e-8, with the same up axis, and must match width, height and crown rise within
            // tolerance.
            var a=direct.Wall.Placement;var b=other.Wall.Placement;
            var normalDot=Dot(b.YAxis,a.YAxis);
            if(System.Math.Abs(System.Math.Abs(normalDot)-1)>1E-8||Dot(b.ZAxis,a.ZAxis)<0.99999999||
                System.Math.Abs(direct.Opening.WidthMetres-other.Opening.WidthMetres)>ContactTolerance||
                System.Math.Abs(direct.Opening.HeightMetres-other.Opening.HeightMetres)>ContactTolerance||
                System.Math.Abs(direct.Opening.CrownRiseMetres-other.Opening.CrownRiseMetres)>ContactTolerance)return null;
            Vertex3 d=direct.SillCentre,o=other.SillCentre;
            var relative=new Vertex3(o.X-d.X,o.Y-d.Y,o.Z-d.Z);
            // The sill centres must agree along the wall's length and height, leaving only an
            // offset across its thickness.
            if(System.Math.Abs(Dot(relative,a.XAxis))>ContactTolerance||System.Math.Abs(Dot(relative,a.ZAxis))>ContactTolerance)return null;
            var yCenter=Dot(relative,a.YAxis);
            var (sweepOrigin,sweepDepth)=other.Opening.Sweep(other.Wall.Profile.DepthMetres,0);
            // The other opening's sweep is flipped when its wall faces the opposite way. For
            // example, origin 0.1, depth 0.3, yCenter 0.5 and normalDot -1 give left 0.7 and right
            // 0.4, so the interval is [0.4,0.7].
            var left=yCenter+(sweepOrigin-sweepDepth)*normalDot;
            var right=yCenter+sweepOrigin*normalDot;
            return new NormalInterval(other.Opening.Id,System.Math.Min(left,right),System.Math.Max(left,right));
        }
        private static double Dot(Vertex3 a,Vertex3 b)=>a.X*b.X+a.Y*b.Y+a.Z*b.Z;
        private sealed record Cut(System.Guid HostId,ArchitecturalHostOpening Opening,AnalyticMember Wall)
        {
            /// <summary>
            /// The point on the wall at the opening's centre along the X axis and at sill height
            /// along the Z axis.
            /// </summary>
            internal Vertex3 SillCentre{get{var f=Wall.Placement;var o=f.OriginMetres;var x=f.XAxis;var z=f.ZAxis;var c=Opening.CenterMetres;var s=Opening.SillMetres;
                return new Vertex3(o.X+x.X*c+z.X*s,o.Y+x.Y*c+z.Y*s,o.Z+x.Z*c+z.Z*s);}}
        }
        private sealed record NormalInterval(System.Guid Id,double Low,double High);
    }
}
