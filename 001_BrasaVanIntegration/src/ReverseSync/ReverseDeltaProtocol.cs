/*
 * Validates one staged reverse-sync batch of UTF-8 JSON against a ReverseBinding and turns it into
 * a ReverseDeltaBatch. TryRead checks the batch envelope against the binding. It then checks each
 * occurrence against the lane that binding gives its GlobalId, and Geometry passes the geometry
 * object to a lane-specific checker. The checkers share small predicates such as Exact, Scalar,
 * Vector and Positive, and these run in short-circuit order so that every GetProperty or GetDouble
 * call only reaches a field already known to exist with the right kind. Any failed rule makes
 * TryRead return false, and the batch stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.Models;
using Xbim.Ifc4.UtilityResource;

namespace BrasaVan.Integration.ReverseSync
{
    /// <summary>Canonical reverse transport, limits, and validation.</summary>
    public static class ReverseDeltaProtocol
    {
        /// <summary>
        /// Size cap in bytes, 8 MiB. TryRead rejects a longer array before decoding any of it.
        /// </summary>
        public const int BatchBytes = 8388608;
        /// <summary>
        /// Most chunks one batch arrives in: BatchBytes / ReverseSyncProtocol.ChunkBytes.
        /// </summary>
        public const int Chunks = 64;
        /// <summary>
        /// In this class it caps the number of entries in a semantic's typeGlobalIds array.
        /// </summary>
        public const int Occurrences = 1000;

        /// <summary>
        /// Reads a staged batch: strict UTF-8 JSON of at most BatchBytes,
        /// {"version":1,"requestId","bindingId","hostStamp","throughRevision","occurrences":[…]}, where the
        /// binding id and host stamp are the binding's and throughRevision is past its acknowledged revision.
        /// Each occurrence is {"globalId","lane","impact":{"geometry","appearance"},"geometry","semantic",
        /// "appearance"}: a bound GlobalId, once, under its bound lane, with geometry valid for that lane, a null
        /// or valid semantic, and an appearance exactly when impact.appearance is set; its State is the whole
        /// object. A batch without occurrences is metadata only. The batch carries the binding instance given.
        /// </summary>
        public static bool TryRead(byte[] utf8Json, ReverseBinding binding, out ReverseDeltaBatch batch)
        {
            // Set first so every false return leaves the out value null.
            batch = null;
            // A null binding makes binding?.Sources null, so a missing binding fails here instead
            // of throwing later.
            if (utf8Json == null || utf8Json.Length > BatchBytes || binding?.Sources == null) return false;
            try
            {
                // throwOnInvalidBytes is true, so malformed UTF-8 throws DecoderFallbackException
                // instead of being replaced. The catch below turns that into false.
                string json = new UTF8Encoding(false, true).GetString(utf8Json);
                // Nesting deeper than 8 levels throws JsonException. The deepest valid shape used
                // here is root, occurrences array, occurrence, geometry, axes, then a vector.
                using (JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 }))
                {
                    // Exact runs first so that each later GetProperty finds its key.
                    // throughRevision must be strictly past the acknowledged revision. With
                    // AcknowledgedRevision 41 it must lie in 42 through 2^53 − 1. requestId is 1
                    // to 80 letters, digits or hyphens.
                    JsonElement root = document.RootElement;
                    if (!Exact(root, "version,requestId,bindingId,hostStamp,throughRevision,occurrences")
                        || !Integer(root, "version", 1, 1)
                        || !Scalar(root, "requestId", "^[A-Za-z0-9-]{1,80}\\z")
                        || !Matches(root, "bindingId", binding.BindingId)
                        || !Matches(root, "hostStamp", binding.HostStamp)
                        || !Integer(root, "throughRevision", binding.AcknowledgedRevision + 1)
                        || root.GetProperty("occurrences").ValueKind != JsonValueKind.Array)
                    {
                        // An envelope failure rejects the whole batch, including any occurrences.
                        return false;
                    }
                    // Maps each bound GlobalId to its lane with ordinal comparison. An occurrence
                    // whose GlobalId is missing from this map fails.
                    Dictionary<string, string> lanes = binding.Sources.ToDictionary(source => source.GlobalId, source => source.Lane, StringComparer.Ordinal);
                    List<ReverseOccurrence> occurrences = new List<ReverseOccurrence>();
                    // Tracks GlobalIds already accepted in this batch so a repeat fails.
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    // The loop stops at the first bad occurrence. A single invalid entry makes the
                    // whole batch invalid, not just that entry.
                    foreach (JsonElement occurrence in root.GetProperty("occurrences").EnumerateArray())
                    {
                        // The GlobalId must be 22 characters whose first character is 0 to 3, the
                        // IFC compressed form.
                        if (!Exact(occurrence, "globalId,lane,impact,geometry,semantic,appearance")
                            || !Scalar(occurrence, "globalId", "^[0-3][A-Za-z0-9_$]{21}\\z")) return false;
                        string globalId = occurrence.GetProperty("globalId").GetString();
                        JsonElement impact = occurrence.GetProperty("impact");
                        JsonElement semantic = occurrence.GetProperty("semantic");
                        JsonElement appearance = occurrence.GetProperty("appearance");
                        // The impact object's shape and boolean kinds are checked before the
                        // GetBoolean call below, which would otherwise throw an exception the
                        // catch does not handle. The appearance must be a valid object when
                        // impact.appearance is true and JSON null when it is false. The value of
                        // impact.geometry is only type-checked, and geometry is validated in
                        // either case.
                        if (!seen.Add(globalId)
                            || !lanes.TryGetValue(globalId, out string lane)
                            || !Matches(occurrence, "lane", lane)
                            || !Exact(impact, "geometry,appearance")
                            || !Boolean(impact, "geometry")
                            || !Boolean(impact, "appearance")
                            || !Geometry(occurrence.GetProperty("geometry"), lane)
                            || (semantic.ValueKind != JsonValueKind.Null && !Semantic(semantic))
                            || !(impact.GetProperty("appearance").GetBoolean()
                                ? Appearance(appearance)
                                : appearance.ValueKind == JsonValueKind.Null)) return false;
                        // Clone gives an element that stays valid after the using block disposes
                        // the JsonDocument it came from.
                        occurrences.Add(new ReverseOccurrence(globalId, occurrence.Clone()));
                    }
                    // GetInt64 cannot fail here because Integer already accepted the value. An
                    // empty occurrences list marks the batch as metadata only.
                    batch = new ReverseDeltaBatch(root.GetProperty("requestId").GetString(), binding,
                        root.GetProperty("throughRevision").GetInt64(), occurrences.Count == 0, occurrences.AsReadOnly());
                    return true;
                }
            }
            catch (Exception exception) when (exception is JsonException or DecoderFallbackException or RegexMatchTimeoutException)
            {
                // Only parse, decode and regex-timeout failures become false. Other exception
                // types still propagate to the caller.
                return false;
            }
        }

        /// <summary>
        /// True only when value is an object whose property names, sorted ordinally, equal the
        /// comma-separated list exactly. A missing, extra or repeated name fails. For example,
        /// {"a":1,"a":2} against "a" fails the distinct-count test even though the sorted sets
        /// match.
        /// </summary>
        internal static bool Exact(JsonElement value, string fields)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();
            return actual.Length == actual.Distinct(StringComparer.Ordinal).Count()
                && actual.OrderBy(b => b, StringComparer.Ordinal)
                    .SequenceEqual(fields.Split(',').OrderBy(c => c, StringComparer.Ordinal));
        }

        /// <summary>
        /// Requires a JSON string equal to expected under ordinal ==. A JSON null never matches,
        /// and neither does a null expected value.
        /// </summary>
        private static bool Matches(JsonElement value, string key, string expected)
        {
            return value.GetProperty(key).ValueKind == JsonValueKind.String
                && value.GetProperty(key).GetString() == expected;
        }

        /// <summary>
        /// Strings longer than 128 characters fail before the regex runs. The 50 ms timeout throws
        /// RegexMatchTimeoutException, which TryRead turns into false.
        /// </summary>
        private static bool Scalar(JsonElement value, string key, string pattern)
        {
            if (value.GetProperty(key).ValueKind == JsonValueKind.String)
            {
                string text = value.GetProperty(key).GetString();
                return text != null && text.Length <= 128
                    && Regex.IsMatch(text, pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
            }
            return false;
        }

        /// <summary>
        /// The default maximum is 2^53 − 1, the largest integer a double holds exactly. A
        /// fractional or out-of-range number fails TryGetInt64 or the bounds.
        /// </summary>
        private static bool Integer(
            JsonElement value,
            string key,
            long minimum,
            long maximum = 9007199254740991)
        {
            return value.GetProperty(key).ValueKind == JsonValueKind.Number
                && value.GetProperty(key).TryGetInt64(out long number)
                && number >= minimum
                && number <= maximum;
        }

        /// <summary>
        /// Accepts only JSON true or false. Strings such as "true" and JSON null fail.
        /// </summary>
        private static bool Boolean(JsonElement value, string key)
        {
            JsonValueKind kind = value.GetProperty(key).ValueKind;
            return kind == JsonValueKind.True || kind == JsonValueKind.False;
        }

        /// <summary>
        /// Exactly three finite numbers, as used for origins, sizes, scales and axes.
        /// </summary>
        private static bool Vector(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.Array
                && value.GetArrayLength() == 3
                && value.EnumerateArray().All(Finite);
        }

        /// <summary>
        /// A number that cannot be read as a double, or that NumericCompatibility.IsFinite rejects,
        /// fails.
        /// </summary>
        private static bool Finite(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.Number
                && value.TryGetDouble(out double number)
                && NumericCompatibility.IsFinite(number);
        }

        /// <summary>
        /// Any string up to 1024 characters passes, the empty string included.
        /// </summary>
        private static bool Text(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.String && value.GetString().Length <= 1024;
        }

        /// <summary>
        /// Expects colorHex as # plus six hex digits, transparency between 0 and 1 inclusive, and a
        /// string materialName. materialClass may be JSON null or a string. For example,
        /// {"colorHex":"#A0B0C0","transparency":0.25,"materialName":"Oak","materialClass":null}
        /// passes.
        /// </summary>
        private static bool Appearance(JsonElement value)
        {
            return Exact(value, "colorHex,transparency,materialName,materialClass")
                && Scalar(value, "colorHex", "^#[a-fA-F0-9]{6}\\z")
                && Finite(value.GetProperty("transparency"))
                && value.GetProperty("transparency").GetDouble() >= 0
                && value.GetProperty("transparency").GetDouble() <= 1
                && Text(value.GetProperty("materialName"))
                && (value.GetProperty("materialClass").ValueKind == JsonValueKind.Null
                    || Text(value.GetProperty("materialClass")));
        }

        /// <summary>
        /// The name may be any string up to 1024 characters. typeGlobalIds may be empty and may
        /// hold at most Occurrences entries, each in the 22-character GlobalId form. Repeated ids
        /// are not rejected here.
        /// </summary>
        private static bool Semantic(JsonElement value)
        {
            return Exact(value, "name,typeGlobalIds,noNativeEffect") && Text(value.GetProperty("name"))
                && Boolean(value, "noNativeEffect")
                && value.GetProperty("typeGlobalIds").ValueKind == JsonValueKind.Array
                && value.GetProperty("typeGlobalIds").GetArrayLength() <= Occurrences
                && value.GetProperty("typeGlobalIds").EnumerateArray().All(id => id.ValueKind == JsonValueKind.String
                    && Regex.IsMatch(id.GetString(), "^[0-3][A-Za-z0-9_$]{21}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)));
        }

        /// <summary>
        /// Chooses a checker by the bound lane's exact string. Most architectural lanes use a kind
        /// of lane + "-v1". Any lane not listed here, other than affine and prismatic, makes the
        /// occurrence invalid.
        /// </summary>
        private static bool Geometry(JsonElement value, string lane)
        {
            if (lane == "architectural-stair-part") return StairGeometry(value);
            if (lane == "architectural-door") return DoorGeometry(value);
            if (lane == "architectural-window") return WindowGeometry(value);
            if (lane == "architectural-wall"
                || lane == "architectural-wall-openings"
                || lane == "architectural-window-wall"
                || lane == "architectural-fill-wall") return WallGeometry(value, lane);
            if (lane == "architectural-floor"
                || lane == "architectural-ceiling"
                || lane == "architectural-roof") return PanelGeometry(value, lane + "-v1");
            if (lane == "architectural-ramp") return RampGeometry(value);
            // The affine shape expects three finite, non-negative sizes and a finite anchorWorldZ.
            if (lane == "affine")
            {
                return Exact(value, "kind,sizes,anchorWorldZ")
                    && Matches(value, "kind", "source-affine-v1")
                    && Vector(value.GetProperty("sizes"))
                    && value.GetProperty("sizes").EnumerateArray()
                        .All(number => number.GetDouble() >= 0)
                    && Finite(value.GetProperty("anchorWorldZ"));
            }
            // From here on only the prismatic lane remains. Its category is one of four IFC
            // element names, and its sweep must be strictly positive.
            if (lane != "prismatic") return false;
            if (!Exact(value, "kind,category,profile,origin,axes,sweepM")
                || !Matches(value, "kind", "prismatic-v1")
                || !Scalar(value, "category", "^Ifc(Wall|Column|Beam|Slab)\\z")
                || !Vector(value.GetProperty("origin"))
                || !Finite(value.GetProperty("sweepM"))
                || !(value.GetProperty("sweepM").GetDouble() > 0))
            {
                return false;
            }
            // The three axes, together with the origin, must form a frame that
            // SourceAffine.ValidFrame accepts. ReadVector is only reached after Vector has checked
            // every element.
            JsonElement axes = value.GetProperty("axes");
            if (axes.ValueKind != JsonValueKind.Array
                || axes.GetArrayLength() != 3
                || !axes.EnumerateArray().All(Vector)
                || !SourceAffine.ValidFrame(new SourceFrame(
                    ReadVector(value.GetProperty("origin")),
                    ReadVector(axes[0]),
                    ReadVector(axes[1]),
                    ReadVector(axes[2]))))
            {
                return false;
            }
            // profile is read before Exact checks it because its kind chooses which field list
            // Exact must then match.
            JsonElement profile = value.GetProperty("profile");
            if (profile.ValueKind != JsonValueKind.Object
                || !profile.TryGetProperty("kind", out JsonElement kind)
                || kind.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            // An unknown profile kind leaves contract null, so the profile fails.
            string contract = kind.GetString() == "rectangle"
                ? "kind,widthM,depthM"
                : kind.GetString() == "i-shape" || kind.GetString() == "u-channel"
                    ? "kind,widthM,depthM,webThicknessM,flangeThicknessM,filletRadiusM"
                    : kind.GetString() == "c-channel"
                        ? "kind,widthM,depthM,wallThicknessM,lipLengthM,filletRadiusM,outerFilletRadiusM"
                        : null;
            // Each numeric field besides kind must be finite. Names containing "Radius" may be
            // zero, and all other fields must be strictly positive. So an i-shape with
            // filletRadiusM 0 passes, while webThicknessM 0 fails.
            return contract != null && Exact(profile, contract)
                && profile.EnumerateObject().Where(property => property.Name != "kind")
                    .All(property => Finite(property.Value)
                        && (property.Name.IndexOf("Radius", StringComparison.Ordinal) >= 0
                            ? property.Value.GetDouble() >= 0
                            : property.Value.GetDouble() > 0));
        }

        /// <summary>
        /// Builds the expected field list from what is present and what the lane requires, then
        /// lets one Exact call reject anything extra or missing. The wall-openings lane requires a
        /// non-empty openings array. The window-wall and fill-wall lanes allow it to be empty and
        /// add a cuts array, named windowCuts or fillCuts, whose entries carry centerM.
        /// </summary>
        private static bool WallGeometry(JsonElement value, string lane)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,origin,lengthM,heightM,layers";
            // type is optional, but if present it must be valid. Only then is it added to the list
            // Exact enforces.
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            JsonElement openings = default;
            if (lane == "architectural-wall-openings"
                || lane == "architectural-window-wall"
                || lane == "architectural-fill-wall")
            {
                if (!value.TryGetProperty("openings", out openings)
                    || !ValidOpenings(
                        openings,
                        lane == "architectural-window-wall" || lane == "architectural-fill-wall"))
                {
                    return false;
                }
                contract += ",openings";
            }
            // The cuts array may be empty, and its entries must each have centerM.
            if (lane == "architectural-window-wall" || lane == "architectural-fill-wall")
            {
                string cuts = lane == "architectural-fill-wall" ? "fillCuts" : "windowCuts";
                if (!value.TryGetProperty(cuts, out JsonElement providedCuts)
                    || !ValidOpenings(providedCuts, true, true))
                {
                    return false;
                }
                contract += "," + cuts;
            }
            // layerFinishes is only added to the contract here. Its contents are checked last,
            // once the layers are known to be valid.
            if (value.TryGetProperty("layerFinishes", out JsonElement providedLayerFinishes))
            {
                contract += ",layerFinishes";
            }
            // kind must be the lane name plus "-v1", for example "architectural-wall-v1" for the
            // architectural-wall lane.
            if (!Exact(value, contract)
                || !Matches(value, "kind", lane + "-v1")
                || !Vector(value.GetProperty("origin"))
                || !Positive(value.GetProperty("lengthM"))
                || !Positive(value.GetProperty("heightM"))
                || !ValidLayers(value.GetProperty("layers")))
            {
                return false;
            }
            // ValidLayers has already confirmed that layers is an array, so GetArrayLength cannot
            // throw. finishes must have exactly one entry per layer.
            return !value.TryGetProperty("layerFinishes", out JsonElement finishes)
                || ValidLayerFinishes(finishes, value.GetProperty("layers").GetArrayLength());
        }

        /// <summary>
        /// Duplicate openings are detected by the Guid that ReadIfcId decodes, not by the GlobalId
        /// text. An id that decodes to Guid.Empty fails. The `is var openingId` pattern always
        /// matches and only names the decoded value for the next checks. Width and height must be
        /// positive.
        /// </summary>
        private static bool ValidOpenings(JsonElement openings, bool allowEmpty = false, bool centres = false)
        {
            // No more than MaximumOpenings (64) entries. An empty array is allowed only when the caller
            // says so. Cuts also carry centerM, which may be any finite value; sill must be zero
            // or more.
            if (openings.ValueKind != JsonValueKind.Array
                || openings.GetArrayLength() > ArchitecturalWallConstruction.MaximumOpenings
                || (!allowEmpty && openings.GetArrayLength() == 0))
            {
                return false;
            }
            // Shared by the lambda below. All stops at the first failing opening, so the set only
            // ever holds ids from openings before it.
            HashSet<Guid> seen = new HashSet<Guid>();
            return openings.EnumerateArray().All(opening =>
                Exact(opening, centres
                    ? "globalId,widthM,heightM,sillM,centerM"
                    : "globalId,widthM,heightM,sillM")
                && (!centres || Finite(opening.GetProperty("centerM")))
                && Scalar(opening, "globalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                && ReadIfcId(opening.GetProperty("globalId")) is var openingId
                && openingId != Guid.Empty
                && seen.Add(openingId)
                && Positive(opening.GetProperty("widthM"))
                && Positive(opening.GetProperty("heightM"))
                && Finite(opening.GetProperty("sillM"))
                && opening.GetProperty("sillM").GetDouble() >= 0);
        }

        /// <summary>
        /// A stair part names its assembly and storey by GlobalId and needs a finite origin and
        /// shift. Every scale component must be strictly positive. appearance and typeAppearance
        /// are both required.
        /// </summary>
        private static bool StairGeometry(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,assemblyGlobalId,storeyGlobalId,origin,scale,shift,risers,"
                + "treads,riserM,treadM,appearance,typeAppearance";
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            if (!Exact(value, contract)
                || !Matches(value, "kind", "architectural-stair-part-v1")
                || !Scalar(value, "assemblyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Scalar(value, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Vector(value.GetProperty("origin"))
                || !Vector(value.GetProperty("scale"))
                || !Vector(value.GetProperty("shift"))
                || !value.GetProperty("scale").EnumerateArray().All(Positive)
                || !Appearance(value.GetProperty("appearance"))
                || !Appearance(value.GetProperty("typeAppearance")))
            {
                return false;
            }
            string[] counts = { "risers", "treads" };
            string[] sizes = { "riserM", "treadM" };
            // Because && binds tighter than ||, this reads as "all four null" or "both counts
            // valid and both sizes positive". For example, risers 12, treads 11, riserM 0.175 and
            // treadM 0.28 pass, while null risers together with numeric treads fail both branches.
            return counts.Concat(sizes).All(key => value.GetProperty(key).ValueKind == JsonValueKind.Null)
                || counts.All(key => value.GetProperty(key).ValueKind == JsonValueKind.Number && value.GetProperty(key).TryGetInt32(out int number) && number >= 2 && number <= 513)
                && sizes.All(key => Positive(value.GetProperty(key)));
        }

        /// <summary>
        /// operation must be an integer from 0 to 2. The door is placed in a host and a storey
        /// given by GlobalId, and its width and height must be positive.
        /// </summary>
        private static bool DoorGeometry(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,origin,hostGlobalId,storeyGlobalId,widthM,heightM,parts,roles,operation";
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            if (!Exact(value, contract)
                || !Matches(value, "kind", "architectural-door-v1")
                || !Vector(value.GetProperty("origin"))
                || !Scalar(value, "hostGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Scalar(value, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Positive(value.GetProperty("widthM"))
                || !Positive(value.GetProperty("heightM"))
                || value.GetProperty("operation").ValueKind != JsonValueKind.Number
                || !value.GetProperty("operation").TryGetInt32(out int operation)
                || operation < 0
                || operation > 2)
            {
                return false;
            }
            JsonElement roles = value.GetProperty("roles");
            JsonElement parts = value.GetProperty("parts");
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            HashSet<Guid> ids = new HashSet<Guid>();
            // From 2 to 4 roles are allowed, with distinct names drawn from Frame, Leaf, Glazing
            // and Hardware. Frame and Leaf are required. Each role has its own appearance and
            // typeAppearance.
            if (roles.ValueKind != JsonValueKind.Array
                || roles.GetArrayLength() < 2
                || roles.GetArrayLength() > 4
                || !roles.EnumerateArray().All(role =>
                    Exact(role, "role,appearance,typeAppearance")
                    && Scalar(role, "role", "^(Frame|Leaf|Glazing|Hardware)\\z")
                    && names.Add(role.GetProperty("role").GetString())
                    && Appearance(role.GetProperty("appearance"))
                    && Appearance(role.GetProperty("typeAppearance")))
                || !names.Contains("Frame")
                || !names.Contains("Leaf"))
            {
                return false;
            }
            // Between 1 and ArchitecturalDoor.MaximumParts parts are allowed. Each id is a
            // 36-character string that parses in the hyphenated "D" Guid form, is not empty, and
            // is not repeated. Each max must exceed min on all three axes.
            return parts.ValueKind == JsonValueKind.Array
                && parts.GetArrayLength() > 0
                && parts.GetArrayLength() <= ArchitecturalDoor.MaximumParts
                && parts.EnumerateArray().All(part =>
                {
                    if (part.ValueKind != JsonValueKind.Object) return false;
                    // The optional light field switches the expected field list. The empty block
                    // lets the lambda continue only when every id and box check passes.
                    bool light = part.TryGetProperty("light", out JsonElement providedLight);
                    if (Exact(part, light ? "id,min,max,light" : "id,min,max")
                        && Scalar(part, "id", "^[a-fA-F0-9-]{36}\\z"))
                    {
                        JsonElement partId = part.GetProperty("id");
                        if (Guid.TryParseExact(partId.GetString(), "D", out Guid id)
                            && id != Guid.Empty
                            && ids.Add(id)
                            && Vector(part.GetProperty("min"))
                            && Vector(part.GetProperty("max"))
                            && Enumerable.Range(0, 3).All(axis => part.GetProperty("max")[axis].GetDouble()
                                > part.GetProperty("min")[axis].GetDouble())) { }
                        else return false;
                    }
                    else return false;
                    // A light is a rectangle strictly inside the part's x range (index 0) and z
                    // range (index 2), with positive width and height. For example, min [0,0,0]
                    // and max [0.9,0.05,2.1] accept a light with left 0.1, right 0.8, bottom 1.0
                    // and top 2.0.
                    if (!light) return true;
                    return Exact(providedLight, "left,right,bottom,top")
                        && providedLight.EnumerateObject().All(property => Finite(property.Value))
                        && providedLight.GetProperty("left").GetDouble()
                            > part.GetProperty("min")[0].GetDouble()
                        && providedLight.GetProperty("right").GetDouble()
                            < part.GetProperty("max")[0].GetDouble()
                        && providedLight.GetProperty("bottom").GetDouble()
                            > part.GetProperty("min")[2].GetDouble()
                        && providedLight.GetProperty("top").GetDouble()
                            < part.GetProperty("max")[2].GetDouble()
                        && providedLight.GetProperty("right").GetDouble()
                            > providedLight.GetProperty("left").GetDouble()
                        && providedLight.GetProperty("top").GetDouble()
                            > providedLight.GetProperty("bottom").GetDouble();
                });
        }

        /// <summary>
        /// Like the door but without roles or operation. Its four appearances, for frame, glazing
        /// and their type counterparts, are fixed fields, and parts have no light.
        /// </summary>
        private static bool WindowGeometry(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,origin,hostGlobalId,storeyGlobalId,widthM,heightM,parts,frame,glazing,typeFrame,typeGlazing";
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            if (!Exact(value, contract)
                || !Matches(value, "kind", "architectural-window-v1")
                || !Vector(value.GetProperty("origin"))
                || !Scalar(value, "hostGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Scalar(value, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || !Positive(value.GetProperty("widthM"))
                || !Positive(value.GetProperty("heightM"))
                || !Appearance(value.GetProperty("frame"))
                || !Appearance(value.GetProperty("glazing"))
                || !Appearance(value.GetProperty("typeFrame"))
                || !Appearance(value.GetProperty("typeGlazing")))
            {
                return false;
            }
            // Parts follow the same id and box rules as door parts, capped at
            // ArchitecturalWindow.MaximumParts.
            JsonElement parts = value.GetProperty("parts");
            HashSet<Guid> seen = new HashSet<Guid>();
            return parts.ValueKind == JsonValueKind.Array
                && parts.GetArrayLength() > 0
                && parts.GetArrayLength() <= ArchitecturalWindow.MaximumParts
                && parts.EnumerateArray().All(part =>
                    Exact(part, "id,min,max")
                    && Scalar(part, "id", "^[a-fA-F0-9-]{36}\\z")
                    && Guid.TryParseExact(part.GetProperty("id").GetString(), "D", out Guid id)
                    && id != Guid.Empty
                    && seen.Add(id)
                    && Vector(part.GetProperty("min"))
                    && Vector(part.GetProperty("max"))
                    && Enumerable.Range(0, 3).All(axis => part.GetProperty("max")[axis].GetDouble() > part.GetProperty("min")[axis].GetDouble()));
        }

        /// <summary>
        /// Needs a storey, a positive width and valid layers. The optional assemblies array, if
        /// present, adds to the contract.
        /// </summary>
        private static bool RampGeometry(JsonElement value)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,origin,storeyGlobalId,layers,widthM";
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            // If present, assemblies must hold 1 to 16 entries, each with its own origin and
            // storey. GlobalIds must be distinct by ordinal text comparison, not by decoded Guid
            // as in ValidOpenings.
            if (value.TryGetProperty("assemblies", out JsonElement assemblies))
            {
                if (assemblies.ValueKind != JsonValueKind.Array
                    || assemblies.GetArrayLength() < 1
                    || assemblies.GetArrayLength() > 16)
                {
                    return false;
                }
                HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonElement assembly in assemblies.EnumerateArray())
                {
                    if (!Exact(assembly, "globalId,typeGlobalId,origin,storeyGlobalId")
                        || !Scalar(assembly, "globalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                        || !ids.Add(assembly.GetProperty("globalId").GetString())
                        || !Scalar(assembly, "typeGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                        || !Scalar(assembly, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                        || !Vector(assembly.GetProperty("origin")))
                    {
                        return false;
                    }
                }
                contract += ",assemblies";
            }
            return Exact(value, contract)
                && Matches(value, "kind", "architectural-ramp-v1")
                && Vector(value.GetProperty("origin"))
                && Scalar(value, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z") && ValidLayers(value.GetProperty("layers"))
                && Positive(value.GetProperty("widthM"));
        }

        /// <summary>
        /// kind is the lane name plus "-v1", and it is used both as the required kind value and to
        /// decide whether assembly is allowed.
        /// </summary>
        private static bool PanelGeometry(JsonElement value, string kind)
        {
            if (value.ValueKind != JsonValueKind.Object) return false;
            string contract = "kind,origin,storeyGlobalId,layers";
            if (value.TryGetProperty("type", out JsonElement providedType))
            {
                if (!ValidType(providedType)) return false;
                contract += ",type";
            }
            // Only roof panels may carry an assembly of globalId and typeGlobalId. On a floor or
            // ceiling panel its presence alone fails.
            if (value.TryGetProperty("assembly", out JsonElement assembly))
            {
                if (kind != "architectural-roof-v1"
                    || !Exact(assembly, "globalId,typeGlobalId")
                    || !Scalar(assembly, "globalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                    || !Scalar(assembly, "typeGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z"))
                {
                    return false;
                }
                contract += ",assembly";
            }
            if (value.TryGetProperty("layerFinishes", out JsonElement providedLayerFinishes))
            {
                contract += ",layerFinishes";
            }
            // The layerFinishes check runs after ValidLayers in the same && chain, so the layers
            // array is known to be valid before its length is read.
            return Exact(value, contract)
                && Matches(value, "kind", kind)
                && Vector(value.GetProperty("origin"))
                && Scalar(value, "storeyGlobalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                && ValidLayers(value.GetProperty("layers"))
                && (!value.TryGetProperty("layerFinishes", out JsonElement finishes)
                    || ValidLayerFinishes(finishes, value.GetProperty("layers").GetArrayLength()));
        }

        /// <summary>
        /// Needs one entry per layer, with at least one entry not null. Each non-null entry is a
        /// colorHex and a transparency in [0,1]. With three layers,
        /// [null,{"colorHex":"#C0C0C0","transparency":0},null] passes, while [null,null,null]
        /// fails.
        /// </summary>
        private static bool ValidLayerFinishes(JsonElement value, int count)
        {
            return value.ValueKind == JsonValueKind.Array
                && value.GetArrayLength() == count
                && value.EnumerateArray().Any(finish => finish.ValueKind != JsonValueKind.Null)
                && value.EnumerateArray().All(finish => finish.ValueKind == JsonValueKind.Null
                    || (Exact(finish, "colorHex,transparency")
                        && Scalar(finish, "colorHex", "^#[a-fA-F0-9]{6}\\z")
                        && Finite(finish.GetProperty("transparency"))
                        && finish.GetProperty("transparency").GetDouble() >= 0
                        && finish.GetProperty("transparency").GetDouble() <= 1));
        }

        /// <summary>
        /// Allows 1 to ArchitecturalLayer.MaximumLayers layers. Each has a non-blank materialName
        /// of at most 128 characters and a positive thickness. The total thickness must also be
        /// finite, because two values of 1e308 each pass alone but sum to infinity.
        /// </summary>
        private static bool ValidLayers(JsonElement layers)
        {
            return layers.ValueKind == JsonValueKind.Array
                && layers.GetArrayLength() > 0
                && layers.GetArrayLength() <= ArchitecturalLayer.MaximumLayers
                && layers.EnumerateArray().All(layer =>
                    Exact(layer, "materialName,thicknessM")
                    && layer.GetProperty("materialName").ValueKind == JsonValueKind.String
                    && layer.GetProperty("materialName").GetString() is string name
                    && name.Length > 0
                    && name.Length <= 128
                    && !string.IsNullOrWhiteSpace(name)
                    && Positive(layer.GetProperty("thicknessM")))
                && NumericCompatibility.IsFinite(layers.EnumerateArray()
                    .Sum(layer => layer.GetProperty("thicknessM").GetDouble()));
        }

        /// <summary>
        /// The globalId must match the 22-character form and must not decode to Guid.Empty. The
        /// name must be non-blank and at most 128 characters.
        /// </summary>
        private static bool ValidType(JsonElement value)
        {
            if (!Exact(value, "globalId,name")
                || !Scalar(value, "globalId", "^[0-3][A-Za-z0-9_$]{21}\\z")
                || ReadTypeId(value) == Guid.Empty)
            {
                return false;
            }
            return value.GetProperty("name").ValueKind == JsonValueKind.String
                && value.GetProperty("name").GetString() is string name
                && name.Length > 0
                && name.Length <= 128
                && !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Expects an object with a globalId string property and returns the Guid that ReadIfcId
        /// decodes from it.
        /// </summary>
        public static Guid ReadTypeId(JsonElement value)
        {
            return ReadIfcId(value.GetProperty("globalId"));
        }

        /// <summary>
        /// Decodes the 22-character IFC GlobalId text into a Guid with Xbim's IfcGloballyUniqueId.
        /// In this class it is only called after the pattern check has confirmed the string form.
        /// </summary>
        public static Guid ReadIfcId(JsonElement value)
        {
            return IfcGloballyUniqueId.ConvertFromBase64(value.GetString());
        }

        /// <summary>
        /// Finite and strictly greater than zero, so 0 and negative values fail.
        /// </summary>
        private static bool Positive(JsonElement value)
        {
            return Finite(value) && value.GetDouble() > 0;
        }

        /// <summary>
        /// Does no checking of its own. Callers must first pass Vector so that all three indexes
        /// exist and hold numbers.
        /// </summary>
        private static Vertex3 ReadVector(JsonElement value)
        {
            return new Vertex3(
                value[0].GetDouble(),
                value[1].GetDouble(),
                value[2].GetDouble());
        }
    }
}
