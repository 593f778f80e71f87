/*
 * Turns reverse-sync occurrences for stair parts and windows into prepared native Rhino writes.
 * Each Prepare method checks that the mapping digest, the current document state and the incoming
 * delta still agree, and returns null as soon as any check fails. On success PrepareStair stages a
 * transformed geometry candidate and records a pending entry in _stairUpdates, while PrepareWindow
 * hands its work to PrepareFillParts and records _windowUpdates. InitializeStairTypes must seed
 * _stairTypeState and _stairTypeMembers before OwnsCompleteStairs validates the whole stair batch
 * and AcceptStairTypes commits type membership, because both later methods index those collections
 * by part Id.
 */
using BrasaVan.Integration;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RhinoIfcViewer;

sealed partial class RhinoObjectDeltaWriter:INativeReverseBinding,IDisposable{
    /// <summary>
    /// The digest comparison rejects mappings recorded against a different source definition, so a
    /// stale row never reaches the geometry steps.
    /// </summary>
    List<Prepared>PrepareStair(ReverseOccurrence occurrence){
        if(!_mapping.TryGetValue(occurrence.GlobalId,out var mapping)||
            !_stairSources.TryGetValue(mapping.SourceId,out var source)||source.StairSource is not {} stair||
            ReverseSyncProtocol.SourceDefinitionDigest(source)!=mapping.DefinitionSha256)return null;
        var obj=_document.Objects.FindId(mapping.SourceId);
        // Objects that are not editable, carry subobject materials, or are breps with face colours
        // are not prepared.
        if(obj is null||!Editable(obj)||obj.HasSubobjectMaterials||
            obj.Geometry is Brep brep&&RhinoEditableSourceReader.HasFaceColors(brep))return null;
        var current=CurrentStair(stair.Assembly.Id);
        var currentPart=current.Parts.SingleOrDefault(
            part=>part.Id==mapping.SourceId);
        // The current assembly must still hold this part with the same role, and its part Ids must
        // keep the recorded order; any insertion, removal or reorder rejects the row.
        if(currentPart is null||currentPart.Role!=stair.Part.Role||
            !current.Parts.Select(part=>part.Id).SequenceEqual(
                stair.Assembly.Parts.Select(part=>part.Id)))return null;
        var state=occurrence.State;
        var geometry=state.GetProperty("geometry");
        if(ReverseDeltaProtocol.ReadIfcId(geometry.GetProperty("assemblyGlobalId"))!=current.Id)return null;
        var storeyId=geometry.GetProperty("storeyGlobalId").GetString()!;
        if(!_panelStoreys.TryGetValue(storeyId,out var storey))return null;
        // Below, scale.Z scales riser heights and scale.Y scales tread depths and longitudinal
        // positions.
        var scale=Vector(geometry.GetProperty("scale"));
        var shift=Vector(geometry.GetProperty("shift"));
        // This copies the recorded frame and replaces only its origin with the delta's origin, so
        // the axes stay as recorded.
        var assemblyFrame=stair.Assembly.Frame with{OriginMetres=Vector(
            geometry.GetProperty("origin"))};
        // World metres into the recorded assembly's comb frame: across, along, height above its base.
        Vertex3 MapPoint(Vertex3 p){
            // Height is the raw world Z offset, not a projection onto ZAxis; with origin (10,0,0),
            // XAxis (1,0,0) and YAxis (0,1,0), the point (12,3,1) maps to (2,3,1).
            var frame=stair.Assembly.Frame;
            var o=Subtract(p,frame.OriginMetres);
            return new(Dot(o,frame.XAxis),Dot(o,frame.YAxis),o.Z);
        }
        // The reference bounds are the recorded geometry bounds in the recorded frame; the type
        // appearance uses the current part's value, or the recorded geometry appearance when that
        // is null, alongside the delta's value.
        var part=ArchitecturalStairState.ReceiptType(currentPart,stair.Part) with{
            ReferenceMin=MapPoint(stair.Geometry.Min),ReferenceMax=MapPoint(stair.Geometry.Max),
            TypeAppearance=WindowTypeAppearance(geometry.GetProperty("typeAppearance"),
                currentPart.TypeAppearance??stair.Geometry.Appearance)};
        // A flight must keep its riser and tread counts, and the new sizes must match the recorded
        // run scaled; a 0.18 m riser with scale.Z 1.1 requires riserM near 0.198.
        if(stair.Part.Role==ArchitecturalStairRole.Flight){
            if(stair.Run is not {} run||!(geometry.GetProperty("risers").GetInt32()==
                    stair.Part.RiserCount&&geometry.GetProperty("treads").GetInt32()==
                    stair.Part.TreadCount))return null;
            var riser=geometry.GetProperty("riserM").GetDouble();
            var tread=geometry.GetProperty("treadM").GetDouble();
            if(!Near(riser,run.RiserM*scale.Z)||!Near(tread,run.TreadM*scale.Y))return null;
            part=part with{RiserM=riser,TreadM=tread,
                Walking=TransformRun(run,scale,shift)};
        }else if(new[]{"risers","treads","riserM","treadM"}.Any(name=>geometry.GetProperty(name).ValueKind!=JsonValueKind.Null))return null;
        // The type is optional; when it is absent, the type Id and name from ReceiptType stay.
        if(geometry.TryGetProperty("type",out var type))
            part=part with{TypeId=ReverseDeltaProtocol.ReadTypeId(type),
                TypeName=type.GetProperty("name").GetString()};
        // A changed type Id may not collide with a reserved Id or with any existing document
        // object.
        if(!part.IsValid()||(part.TypeId!=stair.Part.TypeId&&
            (_reservedIds.Contains(part.TypeId)||
                _document.Objects.FindId(part.TypeId)is not null)))return null;
        // Descriptors are cached per part, but only those in the "Affine" lane; a rejected read is
        // not cached and is repeated on a later call.
        if(!_descriptors.TryGetValue(currentPart.Id,out var descriptor)){
            descriptor=RhinoEditableSourceReader.Read(obj,_document,true);
            if(descriptor.Lane!="Affine")return null;
            _descriptors.Add(currentPart.Id,descriptor);
        }
        // The original geometry is looked up by part and the current _stamp, and a failed lookup
        // abandons the row.
        if(!_originals.TryGet(currentPart.Id,obj.Geometry,_stamp,out var original))return null;
        var transform=PartTransform(stair.Assembly.Frame,assemblyFrame.OriginMetres,
            stair.Geometry.Min,stair.Geometry.Max,part.ReferenceMin,part.ReferenceMax,
            source.ToleranceMetres);
        var target=new ArchitecturalFillPartTarget(transform);
        NativeGeometryCandidate candidate=null;
        OwnedNativeGeometry<GeometryBase> owned=null;ObjectAttributes attributes=null;
        // owned, attributes and candidate are disposed in finally on every early return or
        // exception, unless ownership has already passed to the Prepared result.
        try{
            candidate=RhinoGeometryAdapter.PrepareCandidate(original,descriptor,target,
                _scale,_tolerance*_scale,_budget).Candidate;
            // The budget must accept a duplicate of the current geometry as well as the candidate;
            // a refusal rejects the row.
            if(candidate is null||!_budget.TryCapture(()=>obj.Geometry.Duplicate(),
                RhinoGeometryAdapter.Measure(obj.Geometry),RhinoGeometryAdapter.Measure,
                out owned))return null;
            attributes=obj.Attributes.Duplicate();var json=RhinoEditableSourceReader.AttributesJson(attributes);
            // Attribute JSON longer than 65536 characters rejects the row.
            if(json.Length>65536)return null;
            // Only the delta's appearance and semantic sections are kept; Clone keeps the element
            // valid after the using statement disposes the parsed document.
            var semanticState=new
            {
                appearance=geometry.GetProperty("appearance"),
                semantic=state.GetProperty("semantic")
            };
            using var semanticDocument=JsonDocument.Parse(JsonSerializer.Serialize(semanticState));
            var prepared=new Prepared(currentPart.Id,semanticDocument.RootElement.Clone(),
                owned,attributes,json,candidate,target,
                RhinoEditableSourceReader.ReadAppearance(obj,_document,ComponentIndex.Unset))
            {
                WindowRole=currentPart.Role.ToString()
            };
            // Only the first flight in part order stores the assembly frame, storey Id and level
            // in its settings, and every other part stores null for them; First throws if the
            // assembly has no flight.
            var firstFlightId=current.Parts.First(part=>
                part.Role==ArchitecturalStairRole.Flight).Id;
            prepared.StairSettings=JsonSerializer.Serialize(new RhinoStairSettings.PartState(
                RhinoStairSettings.Digest(_stairDefinitions[current.Id]),part,
                currentPart.Id==firstFlightId?assemblyFrame:null,
                currentPart.Id==firstFlightId?storey.Id:null,
                currentPart.Id==firstFlightId?new ArchitecturalPanelLevel(
                    storey.Id,storey.Level):null));
            // The update is recorded only after every check has passed, so OwnsCompleteStairs and
            // AcceptStairTypes see fully prepared parts only.
            _stairUpdates.Add(currentPart.Id,(current.Id,part,assemblyFrame,storey.Id));
            // Nulling these locals hands ownership to prepared, so the finally block does not
            // dispose them.
            owned=null;attributes=null;candidate=null;
            return[prepared];
        }finally{owned?.Dispose();attributes?.Dispose();candidate?.Dispose();}
    }
    /// <summary>
    /// Only axis-aligned runs are supported, with Transverse.X and Longitudinal.Y equal to ±1, and
    /// the sign flips the shift; Low 0.5, scale.X 2, transverse -1 and shift.X 0.3 give Low 0.7.
    /// </summary>
    private static ArchitecturalStairRun TransformRun(ArchitecturalStairRun run,
        Vertex3 scale,Vertex3 shift){
        var transverse=run.Transverse.X;
        var longitudinal=run.Longitudinal.Y;
        if(Math.Abs(Math.Abs(transverse)-1)>1e-8||Math.Abs(Math.Abs(longitudinal)-1)>1e-8)
            throw new InvalidOperationException(
                "A native stair flight must align with its authored frame.");
        return run with{
            Low=run.Low*scale.X+transverse*shift.X,
            High=run.High*scale.X+transverse*shift.X,
            Near=run.Near*scale.Y+longitudinal*shift.Y,
            Far=run.Far*scale.Y+longitudinal*shift.Y,
            Base=run.Base*scale.Z+shift.Z,Top=run.Top*scale.Z+shift.Z,
            RiserM=run.RiserM*scale.Z,TreadM=run.TreadM*scale.Y};
    }
    /// <summary>
    /// Fills in a missing part type appearance from the geometry appearance; Add throws if two
    /// sources share a part Id.
    /// </summary>
    private void InitializeStairTypes(){
        foreach(var source in _stairSources.Values){
            var stair=source.StairSource!;
            var part=stair.Part with{TypeAppearance=stair.Part.TypeAppearance??
                stair.Geometry.Appearance};
            _stairTypeState.Add(part.Id,part);
            if(!_stairTypeMembers.TryGetValue(part.TypeId,out var members))
                _stairTypeMembers.Add(part.TypeId,members=new());
            members.Add(part.Id);
        }
    }
    /// <summary>
    /// Each updated part leaves its previous type's member set and joins the new one, which is
    /// created if needed; an emptied previous set stays in place.
    /// </summary>
    private void AcceptStairTypes(){
        foreach(var update in _stairUpdates.Values){
            var updated=update.Part;
            var previous=_stairTypeState[updated.Id];
            _stairTypeMembers[previous.TypeId].Remove(updated.Id);
            if(!_stairTypeMembers.TryGetValue(updated.TypeId,out var members))
                _stairTypeMembers.Add(updated.TypeId,members=new());
            members.Add(updated.Id);
            _stairTypeState[updated.Id]=updated;
        }
    }
    /// <summary>
    /// Validates the whole batch per assembly and per type, and any failure rejects it.
    /// </summary>
    private bool OwnsCompleteStairs(){
        foreach(var group in _stairUpdates.Values.GroupBy(update=>update.AssemblyId)){
            var current=CurrentStair(group.Key);
            var first=group.First();
            // Every update to one assembly must agree on the edit storey and the frame.
            if(group.Any(update=>update.EditStoreyId!=first.EditStoreyId||
                !SameFrame(update.Frame,first.Frame)))return false;
            var frameChanged=!SameFrame(current.Frame,first.Frame)||
                current.BaseStoreyId!=first.EditStoreyId;
            // A changed frame or base storey is accepted only when every part of the assembly is
            // in the batch.
            if(frameChanged&&current.Parts.Any(part=>
                !_stairUpdates.ContainsKey(part.Id)))return false;
            // Parts without a walking run borrow it from their import, so the connection check
            // compares complete runs; the tolerance is at least 1e-4.
            var before=current.Parts.Select(part=>
                part.Walking is not null||!_stairSources.TryGetValue(part.Id,out var import)
                    ? part
                    : part with{Walking=import.StairSource!.Run}).ToArray();
            var after=before.Select(part=>
                _stairUpdates.TryGetValue(part.Id,out var update)
                    ? update.Part
                    : part).ToArray();
            if(!ArchitecturalStairState.PreservesConnections(before,after,
                Math.Max(_tolerance*_scale,1e-4)))return false;
        }
        foreach(var type in _stairUpdates.Values.Select(update=>update.Part.TypeId).Distinct()){
            // Bring untouched deserialized members into the proposed set, so partial type edits cannot pass vacuously.
            var proposed=_stairTypeMembers.TryGetValue(type,out var existingMembers)
                ?new HashSet<Guid>(existingMembers)
                :new HashSet<Guid>();
            proposed.UnionWith(_stairUpdates.Values.Where(update=>update.Part.TypeId==type)
                .Select(update=>update.Part.Id));
            ArchitecturalStairPart canonical=null;
            // Every member whose state still carries this type must be SameType as the previous
            // member checked; a member whose state has moved to another type is skipped.
            foreach(var id in proposed){
                var candidate=_stairUpdates.TryGetValue(id,out var update)
                    ?update.Part:_stairTypeState[id];
                if(candidate.TypeId!=type)continue;
                if(canonical is not null&&!ArchitecturalStairState.SameType(
                    canonical,candidate))return false;
                canonical=candidate;
            }
        }
        return true;
    }
    /// <summary>
    /// Origins are compared with Near, but axes must match exactly.
    /// </summary>
    private bool SameFrame(SourceFrame a,SourceFrame b)=>Near(a.OriginMetres.X,b.OriginMetres.X)&&
        Near(a.OriginMetres.Y,b.OriginMetres.Y)&&Near(a.OriginMetres.Z,b.OriginMetres.Z)&&
        a.XAxis==b.XAxis&&a.YAxis==b.YAxis&&a.ZAxis==b.ZAxis;
    /// <summary>
    /// Reads the persisted window string once; _windowDefinitions holds the raw definitions used
    /// for digests, and _currentWindows holds the effective ones returned here.
    /// </summary>
    IReadOnlyDictionary<Guid,ArchitecturalWindow>CurrentWindows(){
        if(_currentWindows is not null)return _currentWindows;
        var persisted=_document.Strings.GetValue("BrasaVan.Windows.v1");
        _windowDefinitions=RhinoWindowSettings.Read(persisted).ToDictionary(window=>window.Id);
        _currentWindows=RhinoWindowSettings.ReadEffective(_document,persisted)
            .ToDictionary(window=>window.Id);
        return _currentWindows;
    }
    /// <summary>
    /// Requires the ArchitecturalWindow lane, a matching digest, the same opening and unchanged
    /// frame and glazing part orders.
    /// </summary>
    List<Prepared> PrepareWindow(ReverseOccurrence row){
        if(!_mapping.TryGetValue(row.GlobalId,out var mapping)||
            !_windows.TryGetValue(mapping.SourceId,out var source)||source.Window is not {} window||
            source.WindowSource is not {} windowSource||source.Lane!="ArchitecturalWindow"||
            ReverseSyncProtocol.SourceDefinitionDigest(source)!=mapping.DefinitionSha256)return null;
        if(!CurrentWindows().TryGetValue(window.Id,out var current)||
            current.OpeningId!=window.OpeningId||
            !current.FramePartIds.SequenceEqual(window.FramePartIds)||
            !current.GlazingPartIds.SequenceEqual(window.GlazingPartIds))return null;
        var geometry=row.State.GetProperty("geometry");
        var hostId=ReverseDeltaProtocol.ReadIfcId(geometry.GetProperty("hostGlobalId"));
        var storeyId=geometry.GetProperty("storeyGlobalId").GetString()!;
        // The storey must be known, and the host must be mapped to an ArchitecturalWall source.
        if(!_panelStoreys.TryGetValue(storeyId,out var storey)||
            !_mapping.Values.Any(item=>item.SourceId==hostId&&item.Lane=="ArchitecturalWall"))
            return null;
        // A null type appearance falls back to the first Frame or Glazing part's appearance; First
        // throws if that role is missing.
        var proposed=current with{HostId=hostId,
        TypeFrameAppearance=WindowTypeAppearance(
            geometry.GetProperty("typeFrame"),current.TypeFrameAppearance??
            windowSource.Parts.First(part=>part.Role=="Frame").Appearance),
        TypeGlazingAppearance=WindowTypeAppearance(
            geometry.GetProperty("typeGlazing"),current.TypeGlazingAppearance??
            windowSource.Parts.First(part=>part.Role=="Glazing").Appearance)};
        if(geometry.TryGetProperty("type",out var type))
            proposed=proposed with{TypeId=ReverseDeltaProtocol.ReadTypeId(type),
                TypeName=type.GetProperty("name").GetString()};
        if(!proposed.IsValid()||(proposed.TypeId!=window.TypeId&&
            (_reservedIds.Contains(proposed.TypeId)||
                _document.Objects.FindId(proposed.TypeId)is not null)))return null;
        var origin=Vector(geometry.GetProperty("origin"));
        // Placement must be upright, and the origin may not lie below the storey elevation minus
        // tolerance; with elevation 3.0 and tolerance 0.01, origin.Z must be at least 2.99.
        if(Math.Abs(windowSource.Placement.ZAxis.Z-1)>1e-8||
            origin.Z<storey.Level.ElevationMetres-source.ToleranceMetres)return null;
        var windowState=JsonSerializer.Serialize(new RhinoWindowSettings.WindowState(
            RhinoWindowSettings.DefinitionDigest(_windowDefinitions[window.Id]),proposed));
        // Frame and glazing geometry are passed keyed by role, together with the serialized window
        // state.
        var writes=PrepareFillParts(row,source,window.Id,windowSource.Placement,windowSource.Parts,origin,
            new Dictionary<string,JsonElement>{["Frame"]=geometry.GetProperty("frame"),
                ["Glazing"]=geometry.GetProperty("glazing")},windowState,null);
        // The window update is recorded only when PrepareFillParts produced writes.
        if(writes is not null)_windowUpdates.Add(window.Id,(proposed,geometry));
        return writes;
    }
}
