/*
 * Turns an edited door occurrence from a reverse-sync delta into prepared native edits, one per
 * Rhino object that makes up the door. PrepareDoor checks the incoming row against the export
 * mapping, the exported door source and the door definitions stored in the document string table,
 * and returns null on any mismatch. If every check passes, it builds the updated door record and
 * its serialized settings, then hands the parts to PrepareFillParts. PrepareFillParts captures a
 * geometry copy, attributes and a transform candidate for each part, and disposes everything it
 * built if it bails out. Door definitions are read lazily and cached in fields, and accepted doors
 * are queued in _doorUpdates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using BrasaVan.Integration.Models;
using BrasaVan.Integration.ReverseSync;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoIfcViewer;

internal sealed partial class RhinoObjectDeltaWriter : INativeReverseBinding, IDisposable
{
   /// <summary>
   /// Editable door sources keyed by source id; PrepareDoor resolves mapping.SourceId through this
   /// map.
   /// </summary>
   private readonly Dictionary<Guid, EditableSource> _doors;
   private readonly Dictionary<Guid, EditableSource> _stairSources;
   private readonly Dictionary<Guid, EditableSource> _windows;
   private Dictionary<Guid, ArchitecturalStair>? _stairDefinitions;
   /// <summary>
   /// Effective doors from the document, filled together with _doorDefinitions by CurrentDoors and
   /// null until that first call.
   /// </summary>
   private Dictionary<Guid, ArchitecturalDoor>? _currentDoors;
   private Dictionary<Guid, ArchitecturalDoor>? _doorDefinitions;
   private Dictionary<Guid, ArchitecturalWindow>? _currentWindows;
   private Dictionary<Guid, ArchitecturalWindow>? _windowDefinitions;
   private readonly RhinoDoc _document;
   private readonly uint _serial;
   private readonly UnitSystem _units;
   private readonly double _scale;
   private readonly double _tolerance;
   private readonly DocumentRevisionState _revisions;
   private readonly Func<bool> _context;
   private readonly Action<Action> _dispatch;
   private readonly System.Windows.Forms.Control _ui;
   private readonly Action<NativeWriteStep> _fault;
   /// <summary>
   /// Export identities keyed by the occurrence GlobalId string that delta rows carry.
   /// </summary>
   private readonly Dictionary<string, ExportOccurrenceIdentity> _mapping;
   private readonly Dictionary<string, ExportStoreyIdentity> _panelStoreys;
   private readonly Dictionary<Guid, ArchitecturalRoofAssembly> _roofOwners;
   private readonly HashSet<Guid> _protectedOpeningIds;
   /// <summary>
   /// Ids a changed door type id must not take.
   /// </summary>
   private readonly HashSet<Guid> _reservedIds;
   /// <summary>
   /// Baseline geometry; TryGet with the current _stamp yields the fingerprint a part's candidate
   /// is built from.
   /// </summary>
   private readonly NativeBaselineOwner<GeometryBase> _originals;
   private ExportRevisionStamp _stamp;
   private bool _disposed, _active, _foreign, _closingRecord, _clearingRecoveryRedo;
   private string? _action;
   private Guid _target;
   private int _eventCount, _busy;
   private uint _record, _nextRecord, _beginSerialLimit;
   private double _longestMutationMs, _longestPreparationMs;

   /// <summary>
   /// Reads the "BrasaVan.Doors.v1" document string once and fills both door caches; later calls
   /// return the cached map even if the string changes. Duplicate door ids make ToDictionary throw.
   /// </summary>
   private IReadOnlyDictionary<Guid, ArchitecturalDoor> CurrentDoors()
   {
      if (_currentDoors is not null) return _currentDoors;
      var value = _document.Strings.GetValue("BrasaVan.Doors.v1");
      _doorDefinitions = RhinoDoorSettings.Read(value).ToDictionary(static door => door.Id);
      _currentDoors = RhinoDoorSettings.ReadEffective(_document, value).ToDictionary(static door => door.Id);
      return _currentDoors;
   }

   private List<Prepared>? PrepareDoor(ReverseOccurrence row)
   {
      // The row must map to an ArchitecturalDoor source whose definition digest still matches the
      // exported one, and the current door must keep the same opening and the same component ids
      // in the same order.
      if (!_mapping.TryGetValue(row.GlobalId, out var mapping) || !_doors.TryGetValue(mapping.SourceId, out var source) ||
          source.Door is not { } exportedDoor || source.DoorSource is not { } doorSource || source.Lane != "ArchitecturalDoor" ||
          ReverseSyncProtocol.SourceDefinitionDigest(source) != mapping.DefinitionSha256 || !CurrentDoors().TryGetValue(exportedDoor.Id, out var currentDoor) ||
          currentDoor.OpeningId != exportedDoor.OpeningId || !currentDoor.ComponentIds().SequenceEqual(exportedDoor.ComponentIds()))
      {
         return null;
      }
      var geometry = row.State.GetProperty("geometry");
      // The door operation cannot be changed through a delta; the JSON int is compared with the
      // enum value.
      if (geometry.GetProperty("operation").GetInt32() != (int)currentDoor.Operation)
      {
         return null;
      }
      var hostId = ReverseDeltaProtocol.ReadIfcId(geometry.GetProperty("hostGlobalId"));
      // The storey must be a known panel storey and the host must be an exported wall.
      if (!_panelStoreys.TryGetValue(geometry.GetProperty("storeyGlobalId").GetString()!, out var level) ||
          !_mapping.Values.Any(item => item.SourceId == hostId && item.Lane == "ArchitecturalWall"))
      {
         return null;
      }
      // Roles are keyed by name, so a repeated role name in the row throws.
      var roles = geometry.GetProperty("roles").EnumerateArray().ToDictionary(
         static role => role.GetProperty("role").GetString()!, static role => role);
      // The row's roles must equal the distinct source part roles, compared sorted: parts Frame,
      // Leaf, Leaf need exactly Frame and Leaf.
      if (!roles.Keys.OrderBy(static role => role).SequenceEqual(
              doorSource.Parts.Select(static part => part.Role).Distinct().OrderBy(static role => role)))
      {
         return null;
      }
      // Each role's type appearance falls back to the current door's inherited appearance, else to
      // the first source part with that role.
      var appearances = roles.ToDictionary(static role => role.Key, role =>
      {
         return WindowTypeAppearance(role.Value.GetProperty("typeAppearance"),
            currentDoor.TypeAppearances?.TryGetValue(role.Key, out var inherited) is true
               ? inherited
               : doorSource.Parts.First(part => part.Role == role.Key).Appearance);
      });
      var next = currentDoor with { HostId = hostId, TypeAppearances = appearances };
      // An optional type block replaces the type id and name.
      if (geometry.TryGetProperty("type", out var type))
      {
         next = next with
         {
            TypeId = ReverseDeltaProtocol.ReadTypeId(type),
            TypeName = type.GetProperty("name").GetString()!
         };
      }
      // A type id that differs from the exported one must not be reserved or already used by a
      // document object.
      if (!next.IsValid() || (next.TypeId != exportedDoor.TypeId && (_reservedIds.Contains(next.TypeId) ||
          _document.Objects.FindId(next.TypeId) is not null)))
      {
         return null;
      }
      var origin = Vector(geometry.GetProperty("origin"));
      // The placement must be upright, and the origin may sit below the storey elevation by at
      // most the tolerance; with elevation 3.0 and tolerance 0.01, Z 2.995 passes and 2.98 fails.
      if (Math.Abs(doorSource.Placement.ZAxis.Z - 1) > 1e-8 || origin.Z < level.Level.ElevationMetres - source.ToleranceMetres)
      {
         return null;
      }
      // _doorDefinitions is set here because the guard above already called CurrentDoors.
      var settings = JsonSerializer.Serialize(new RhinoDoorSettings.DoorState(
         RhinoDoorSettings.DefinitionDigest(_doorDefinitions![exportedDoor.Id]), next));
      var values = PrepareFillParts(row, source, exportedDoor.Id, doorSource.Placement, doorSource.Parts, origin,
         roles.ToDictionary(static role => role.Key, static role => role.Value.GetProperty("appearance")), null, settings);
      if (values is not null)
      {
         // Queued only on success; Add throws if the same door is prepared twice.
         _doorUpdates.Add(exportedDoor.Id, (next, geometry));
      }
      return values;
   }

   private List<Prepared>? PrepareFillParts(ReverseOccurrence row, EditableSource source, Guid owner,
      SourceFrame placement, IReadOnlyList<ArchitecturalFillPartSource> sourceParts, Vertex3 origin,
      IReadOnlyDictionary<string, JsonElement> roles, string? windowSettings, string? doorSettings)
   {
      var geometry = row.State.GetProperty("geometry");
      // Parts are keyed by parsed id, so duplicate or malformed ids throw.
      var parts = geometry.GetProperty("parts").EnumerateArray().ToDictionary(
         static part => Guid.Parse(part.GetProperty("id").GetString()!), static part => part);
      // Equal counts plus membership make the row's part ids exactly the source part ids.
      if (parts.Count != sourceParts.Count || sourceParts.Any(part => !parts.ContainsKey(part.Id)))
      {
         return null;
      }

      var values = new List<Prepared>();
      // The outer finally disposes every Prepared gathered so far on an early return or an
      // exception; the success path swaps in an empty list so nothing is disposed.
      try
      {
         foreach (var part in sourceParts)
         {
            var obj = _document.Objects.FindId(part.Id);
            // Objects with per-subobject materials or Brep face colors are rejected.
            if (obj is null || !Editable(obj) || obj.HasSubobjectMaterials || (obj.Geometry is Brep brep &&
                RhinoEditableSourceReader.HasFaceColors(brep)))
            {
               return null;
            }
            // Descriptors are cached per part, and only the Affine lane is accepted; a rejected
            // descriptor is not cached.
            if (!_descriptors.TryGetValue(part.Id, out var descriptor))
            {
               descriptor = RhinoEditableSourceReader.Read(obj, _document, true);
               if (descriptor.Lane != "Affine")
               {
                  return null;
               }
               _descriptors.Add(part.Id, descriptor);
            }
            if (!_originals.TryGet(part.Id, obj.Geometry, _stamp, out var fingerprint))
            {
               return null;
            }
            var value = parts[part.Id];
            var low = Vector(value.GetProperty("min"));
            var high = Vector(value.GetProperty("max"));
            GeometryTarget target;
            if (value.TryGetProperty("light", out var light))
            {
               // A light edit is allowed only on a door Leaf that has a stored light.
               if (doorSettings is null || part.Role != "Leaf" || part.Light is null)
               {
                  return null;
               }
               ArchitecturalFillLight editedLight = new(
                  light.GetProperty("left").GetDouble(), light.GetProperty("right").GetDouble(),
                  light.GetProperty("bottom").GetDouble(), light.GetProperty("top").GetDouble());
               // If the edited light edges match the stored light within 1e-8 (both are in the
               // placement's coordinates, like the part bounds), the leaf is only transformed;
               // otherwise the leaf is rebuilt around the new light.
               target = Math.Abs(part.Light.Left - editedLight.Left) < 1e-8 &&
                        Math.Abs(part.Light.Right - editedLight.Right) < 1e-8 &&
                        Math.Abs(part.Light.Bottom - editedLight.Bottom) < 1e-8 &&
                        Math.Abs(part.Light.Top - editedLight.Top) < 1e-8
                  ? new ArchitecturalFillPartTarget(PartTransform(placement, origin, part.Min, part.Max, low, high,
                     source.ToleranceMetres))
                  : new ArchitecturalLeafTarget(placement, placement with { OriginMetres = origin },
                     part.Min, part.Max, part.Light, low, high, editedLight);
            }
            else if (part.Light is null)
            {
               // A plain part is mapped from its stored min/max box to the edited low/high box
               // around the new origin.
               target = new ArchitecturalFillPartTarget(PartTransform(placement, origin, part.Min, part.Max, low, high,
                  source.ToleranceMetres));
            }
            else
            {
               // A part with a stored light but no light in the row is rejected.
               return null;
            }
            var candidate = RhinoGeometryAdapter.PrepareCandidate(fingerprint, descriptor, target, _scale,
               _tolerance * _scale, _budget).Candidate;
            if (candidate is null)
            {
               return null;
            }
            OwnedNativeGeometry<GeometryBase>? owned = null;
            ObjectAttributes? captured = null;
            try
            {
               // The geometry copy is charged against _budget; on failure the candidate made above
               // is disposed here, since no Prepared owns it yet.
               if (!_budget.TryCapture(() => obj.Geometry.Duplicate(), RhinoGeometryAdapter.Measure(obj.Geometry),
                     RhinoGeometryAdapter.Measure, out owned))
               {
                  candidate.Dispose();
                  return null;
               }
               captured = obj.Attributes.Duplicate();
               var attributes = RhinoEditableSourceReader.AttributesJson(captured);
               // Attribute JSON longer than 65536 characters is rejected.
               if (attributes.Length > 65536)
               {
                  candidate.Dispose();
                  return null;
               }
               var roleState = roles[part.Role];
               // Only the owner part carries the row's semantic state; the root is cloned because
               // the parsed document is disposed at the end of this scope.
               using var document = JsonDocument.Parse(JsonSerializer.Serialize(new
               {
                  appearance = roleState,
                  semantic = part.Id == owner ? row.State.GetProperty("semantic") : (JsonElement?)null
               }));
               var prepared = new Prepared(part.Id, document.RootElement.Clone(), owned, captured, attributes,
                  candidate, target, RhinoEditableSourceReader.ReadAppearance(obj, _document, ComponentIndex.Unset));
               if (part.Id == owner)
               {
                  // Window or door settings travel only on the owner part.
                  prepared.WindowSettings = windowSettings;
                  prepared.DoorSettings = doorSettings;
               }
               prepared.WindowRole = part.Role;
               values.Add(prepared);
               // Ownership passes to prepared, so clearing these locals keeps the inner finally
               // from disposing them.
               owned = null;
               captured = null;
            }
            finally
            {
               owned?.Dispose();
               captured?.Dispose();
            }
         }
         var result = values;
         values = [];
         return result;
      }
      finally
      {
         foreach (var value in values)
         {
            value.Dispose();
         }
      }
   }
}
