/*
 * Two parts support reverse sync. SourceAffine turns an editable source's validated orthonormal
 * frame and metre extents into a linear map that stretches each frame axis by the ratio of target
 * to source extent, then moves the frame origin to the target anchor height. ReverseSyncProtocol
 * bounds and checks incoming JSON messages before any field is read. Apply is only meaningful on a
 * map produced by a successful TryCreate, whose first gate is ValidFrame. TryParse accepts a
 * message only when its property names exactly match the list for its kind and every field meets
 * its pattern or range.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Export;
using BrasaVan.Integration.Models;

namespace BrasaVan.Integration.ReverseSync;

/// <summary>A similarity from the current source affine coordinates to a target affine frame.</summary>
public sealed record SourceAffine(Vertex3 X,Vertex3 Y,Vertex3 Z,Vertex3 Translation)
{
    /// <summary>Applies the affine map.</summary>
    public Vertex3 Apply(Vertex3 point)
        => new(Dot(X,point)+Translation.X,Dot(Y,point)+Translation.Y,Dot(Z,point)+Translation.Z);

    /// <summary>Fits a complete non-reflection source-frame rotation and proportional component bounds.</summary>
    public static bool TryCreate(EditableSource source,AffineTarget target,double tolerance,out SourceAffine map)
    {
        // Cleared first so every false return leaves the out parameter null.
        map=null!;
        // A non-positive or non-finite tolerance is rejected because it decides below which extent
        // an axis counts as flat.
        if(source is null||target is null||!ValidFrame(source.Frame)||!NumericCompatibility.IsFinite(tolerance)||tolerance<=0||!NumericCompatibility.IsFinite(target.AnchorWorldZ))return false;
        var sourceExtent=new double[]{source.SizesMetres.X,source.SizesMetres.Y,source.SizesMetres.Z};
        var targetExtent=new double[]{target.SizesMetres.X,target.SizesMetres.Y,target.SizesMetres.Z};
        var scale=new double[3];
        for(var index=0;index<3;index++)
        {
            // Extents are validated per axis; a negative source size or any non-finite size fails
            // the whole fit.
            if(!NumericCompatibility.IsFinite(sourceExtent[index])||sourceExtent[index]<0||!NumericCompatibility.IsFinite(targetExtent[index]))return false;
            // A flat source axis cannot yield a ratio, so it keeps scale 1 and the target must
            // carry exactly the same size; for example, source Z 0 with target Z 0.001 fails.
            if(sourceExtent[index]<=tolerance){if(targetExtent[index]!=sourceExtent[index])return false;scale[index]=1;}
            else
            {
                // A non-flat source axis needs a non-flat target; source X 2 with target X 4 gives
                // scale 2.
                if(targetExtent[index]<=tolerance)return false;scale[index]=targetExtent[index]/sourceExtent[index];
                if(!NumericCompatibility.IsFinite(scale[index])||scale[index]<=0)return false;
            }
        }
        var axes=new[]{source.Frame.XAxis,source.Frame.YAxis,source.Frame.ZAxis};
        var a=new double[3,3];
        // Builds A as the sum over frame axes of scale times axis times axis transposed, which is
        // R·diag(scale)·Rᵀ. With identity axes and scales (2,1,1), A is diag(2,1,1), and the
        // result is symmetric.
        for(var r=0;r<3;r++)for(var c=0;c<3;c++)for(var i=0;i<3;i++)a[r,c]+=Component(axes[i],r)*scale[i]*Component(axes[i],c);
        var x=new Vertex3(a[0,0],a[0,1],a[0,2]);var y=new Vertex3(a[1,0],a[1,1],a[1,2]);var z=new Vertex3(a[2,0],a[2,1],a[2,2]);
        // The translation makes Apply(origin) equal (origin.X, origin.Y, AnchorWorldZ). With
        // A=diag(2,1,1) and origin (1,0,0), the translation is (-1, 0, AnchorWorldZ), so the
        // origin maps to (1, 0, AnchorWorldZ).
        var origin=source.Frame.OriginMetres;var translation=new Vertex3(origin.X-Dot(x,origin),origin.Y-Dot(y,origin),target.AnchorWorldZ-Dot(z,origin));
        // Large scales can overflow to infinity, so the products are rechecked before the map is
        // returned.
        if(!Finite(x)||!Finite(y)||!Finite(z)||!Finite(translation))return false;
        map=new(x,y,z,translation);return true;
    }

    /// <summary>Validates an orthonormal, right-handed IFC Position frame.</summary>
    public static bool ValidFrame(SourceFrame frame)
    {
        // Each axis must have unit length and each pair must be orthogonal, all within an absolute
        // 1e-8 on the dot products.
        if(frame is null||!Finite(frame.OriginMetres)||!Finite(frame.XAxis)||!Finite(frame.YAxis)||!Finite(frame.ZAxis)
            ||Math.Abs(Dot(frame.XAxis,frame.XAxis)-1)>=1e-8||Math.Abs(Dot(frame.YAxis,frame.YAxis)-1)>=1e-8||Math.Abs(Dot(frame.ZAxis,frame.ZAxis)-1)>=1e-8
            ||Math.Abs(Dot(frame.XAxis,frame.YAxis))>=1e-8||Math.Abs(Dot(frame.XAxis,frame.ZAxis))>=1e-8||Math.Abs(Dot(frame.YAxis,frame.ZAxis))>=1e-8)return false;
        // Cross product X×Y; for an orthonormal frame this is ±Z.
        var cross=new Vertex3(frame.XAxis.Y*frame.YAxis.Z-frame.XAxis.Z*frame.YAxis.Y,frame.XAxis.Z*frame.YAxis.X-frame.XAxis.X*frame.YAxis.Z,frame.XAxis.X*frame.YAxis.Y-frame.XAxis.Y*frame.YAxis.X);
        // Requires X×Y to point along Z, rejecting mirrored (left-handed) frames, whose product is
        // near -1.
        return Dot(cross,frame.ZAxis)>0.99999999;
    }
    private static bool Finite(Vertex3 value)=>NumericCompatibility.IsFinite(value.X)&&NumericCompatibility.IsFinite(value.Y)&&NumericCompatibility.IsFinite(value.Z);
    private static double Dot(Vertex3 left,Vertex3 right)=>left.X*right.X+left.Y*right.Y+left.Z*right.Z;
    private static double Component(Vertex3 value,int index)=>index==0?value.X:index==1?value.Y:value.Z;
}

/// <summary>Canonical bounded reverse-sync message contracts and digests.</summary>
public static class ReverseSyncProtocol
{
    /// <summary>
    /// Only culture invariance is set, so the base64 character classes are matched
    /// case-sensitively.
    /// </summary>
    private const RegexOptions Base64Options=RegexOptions.CultureInvariant;

    /// <summary>Gross UTF-8 bytes per message.</summary>
    public const int MessageBytes=256*1024;
    /// <summary>Maximum source payload bytes.</summary>
    public const int SourceBytes=100_000_000;
    /// <summary>Gross binary bytes per chunk.</summary>
    public const int ChunkBytes=128*1024;
    /// <summary>Maximum unique opening sources referenced by one capability binding.</summary>
    public const int BindingChunkSources=128;
    /// <summary>Maximum total unique opening sources in one capability binding session.</summary>
    public const int BindingSources=100_000;

    /// <summary>Calculates the exact publication digest over normalized canonical bytes.</summary>
    public static string SourceDefinitionDigest(EditableSource source)=>EditableIfcWriter.DefinitionDigest(source);

    /// <summary>Parses and structurally validates one message without recursion.</summary>
    public static bool TryParse(string json,out JsonElement message)
    {
        message=default;
        // Character count is a cheap early exit, since UTF-8 never uses fewer bytes than UTF-16
        // code units; the byte count is the actual limit.
        if(json is null||json.Length>MessageBytes||Encoding.UTF8.GetByteCount(json)>MessageBytes)return false;
        try
        {
            // Nesting deeper than 6 throws JsonException, which the filter below turns into false.
            using var document=JsonDocument.Parse(json,new JsonDocumentOptions{MaxDepth=6});
            var root=document.RootElement;
            if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("kind",out var kindElement)||kindElement.ValueKind!=JsonValueKind.String)return false;
            var kind=kindElement.GetString()!;
            // Per-kind extra fields. For source-rejected, transferId is optional: whether it is
            // expected depends on whether it is present.
            var own=kind switch
            {
                "hello"=>Array.Empty<string>(),"source-ready"=>Array.Empty<string>(),"source-ack"=>new[]{"transferId","index"},
                "source-accepted"=>new[]{"transferId","exportId","sourceDigest","sourceGeneration"},
                "source-rejected"=>root.TryGetProperty("transferId",out _)?new[]{"transferId"}:Array.Empty<string>(),
                "bind-request"or"door-capability"or"wall-capability"or"roof-capability"or"ramp-capability"
                    or"floor-capability"or"stair-capability"or"ceiling-capability"
                    or"wall-opening-capability"or"window-capability"=>new[]
                    {
                        "exportId",
                        "sourceDigest",
                        "sourceGeneration",
                        "sessionId"
                    },
                "bind-ack"=>new[]{"bindingId","index"},"bind-accepted"=>new[]{"bindingId","sessionId"},"unbind"=>new[]{"sessionId"},
                "reverse-begin"=>new[]{"requestId","payloadDigest","byteLength","chunkCount"},
                "reverse-chunk"=>new[]{"requestId","payloadDigest","index","data"},
                "reverse-apply" or "reverse-end" or "reverse-status" or "reverse-cancel"
                    =>new[]{"requestId","payloadDigest"},
                _=>null
            };
            // Unknown kinds are rejected.
            if(own is null)return false;
            // Only hello omits channel and generation.
            var expected=kind=="hello"?new[]{"version","kind"}:new System.Collections.Generic.List<string>{"version","kind","channel","generation"}.Concat(own).ToArray();
            var actual=root.EnumerateObject().Select(property=>property.Name).ToArray();
            // The Distinct check catches duplicate property names, which JsonDocument accepts.
            // Sorting both lists makes the comparison an exact set match, and version must be
            // exactly 1.
            if(actual.Length!=expected.Length||actual.Distinct(StringComparer.Ordinal).Count()!=actual.Length
                ||!actual.OrderBy(value=>value,StringComparer.Ordinal).SequenceEqual(expected.OrderBy(value=>value,StringComparer.Ordinal))
                ||!Integer(root,"version",1,1))return false;
            if(kind!="hello"&&(!Text(root,"channel",@"^[a-f0-9]{32}\z")||!Integer(root,"generation",1)))return false;
            if(own.Contains("transferId")&&!Text(root,"transferId",@"^[A-Za-z0-9-]{1,64}\z"))return false;
            if(own.Contains("index")&&!Integer(root,"index",0))return false;
            if(own.Contains("sourceGeneration")&&!Integer(root,"sourceGeneration",1))return false;
            if(own.Contains("exportId"))
            {
                // The pattern restricts the characters to lowercase hex and hyphens. Guid parsing
                // in D format then enforces the 8-4-4-4-12 grouping.
                if(!Text(root,"exportId",@"^[a-f0-9-]{36}\z")
                    ||!Guid.TryParseExact(root.GetProperty("exportId").GetString(),"D",out _))return false;
            }
            if(own.Contains("sourceDigest")&&!Text(root,"sourceDigest",@"^[a-f0-9]{64}\z"))return false;
            if(own.Contains("bindingId")&&!Text(root,"bindingId",@"^[a-f0-9]{32}\z"))return false;
            if(own.Contains("sessionId")&&!Text(root,"sessionId",@"^[A-Za-z0-9-]{1,80}\z"))return false;
            if(own.Contains("requestId"))
            {
                if(!Text(root,"requestId",@"^[A-Za-z0-9-]{1,80}\z")
                    ||!Text(root,"payloadDigest",@"^[a-f0-9]{64}\z"))return false;
            }
            // chunkCount must equal the ceiling of byteLength divided by ChunkBytes. For example,
            // byteLength 300000 gives (300000+131071)/131072 = 3.
            if(kind=="reverse-begin"&&(!Integer(root,"byteLength",1,ReverseDeltaProtocol.BatchBytes)
                ||!Integer(root,"chunkCount",1,ReverseDeltaProtocol.Chunks)
                ||root.GetProperty("chunkCount").GetInt64()!=(root.GetProperty("byteLength").GetInt64()+
                    ChunkBytes-1)/ChunkBytes))return false;
            if(kind=="reverse-chunk")
            {
                if(!Integer(root,"index",0,ReverseDeltaProtocol.Chunks-1)||root.GetProperty("data").ValueKind!=JsonValueKind.String)return false;
                var data=root.GetProperty("data").GetString();
                // The limit is the base64 length of one full chunk, ((131072+2)/3)*4 = 174764
                // characters. The regex requires canonical padded base64 whose length is a
                // multiple of 4.
                if(data is null||data.Length<=0||data.Length>((ChunkBytes+2)/3)*4
                    ||!Regex.IsMatch(data,"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?\\z",Base64Options,TimeSpan.FromMilliseconds(100)))return false;
            }
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            message=root.Clone();return true;
        }
        catch(Exception exception) when(exception is JsonException or RegexMatchTimeoutException){return false;}
    }
    /// <summary>
    /// The default maximum is 2^53−1, the largest integer a double holds exactly. Fractions and
    /// values outside Int64 fail TryGetInt64.
    /// </summary>
    private static bool Integer(JsonElement entry,string key,long minimum,long maximum=9_007_199_254_740_991)
        => entry.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var result)&&result>=minimum&&result<=maximum;
    /// <summary>
    /// Length is capped at 128 before matching, the regex has a 50 ms timeout, and patterns end in
    /// \z so a trailing newline cannot slip past as it would with $.
    /// </summary>
    private static bool Text(JsonElement entry,string key,string pattern)
        => entry.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String&&value.GetString() is {Length:<=128} text&&Regex.IsMatch(text,pattern,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(50));
}
