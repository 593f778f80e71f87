/*
 * Loads a per-major host table from a JSON resource embedded in the assembly and answers
 * minimum-version and runtime-label queries for majors 6 through 9. Embedded reads the resource
 * text and passes it to Parse. Parse reads the JSON through a quota-limited JSON-to-XML reader and
 * checks each field's JSON type, the schema version and that the hosts set is exactly 6–9. Any
 * error inside Parse, of whatever kind, becomes one ArgumentException, so callers see a single
 * failure for bad data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

namespace BrasaVan.Rhino.Installer.UI.Services
{
    /// <summary>
    /// Host support matrix embedded as an assembly resource.
    /// Malformed data blocks installation instead of enabling a host.
    /// </summary>
    internal sealed class HostMatrix
    {
        /// <summary>
        /// After a successful Parse this holds exactly the keys 6, 7, 8 and 9, and the private
        /// constructor leaves Parse as the only way to fill it.
        /// </summary>
        private readonly Dictionary<int, Entry> _hosts;

        private HostMatrix(Dictionary<int, Entry> hosts)
        {
            _hosts = hosts;
        }

        /// <summary>
        /// A missing resource raises DetectionFailed here, before Parse is ever reached.
        /// </summary>
        public static HostMatrix Embedded()
        {
            using Stream? stream =
                typeof(HostMatrix).Assembly.GetManifestResourceStream(
                    "BrasaVan.Rhino.Installer.HostMatrix.json")
                ?? throw new InstallerFailure(InstallerDiagnostic.DetectionFailed);
            using StreamReader reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }

        /// <summary>
        /// Returns null when the matrix gave a JSON null minimum for that major; a major outside
        /// 6–9 throws KeyNotFoundException from the dictionary.
        /// </summary>
        public Version Minimum(int major)
        {
            return _hosts[major].Minimum;
        }

        public string RuntimeLabel(int major)
        {
            if (_hosts[major].TargetFramework == "net48")
            {
                return ".NET Framework 4.8";
            }
            // net48 is handled above because this general rule would turn it into ".NET 48".
            // Example: "net7.0-windows" with channel "beta" becomes ".NET 7.0-windows", then ".NET
            // 7", then ".NET 7 (Beta)".
            return _hosts[major].TargetFramework.Replace("net", ".NET ").Replace(".0-windows", "") +
                (_hosts[major].Channel == "beta" ? " (Beta)" : "");
        }

        public static HostMatrix Parse(string json)
        {
            try
            {
                // Text over 32K characters is rejected before parsing, and the quotas below also
                // cap nesting depth at 8 and arrays at 128 items.
                if (json == null || json.Length > 32 * 1024)
                {
                    throw new FormatException();
                }
                XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
                {
                    MaxDepth = 8,
                    MaxStringContentLength = 32 * 1024,
                    MaxArrayLength = 128,
                    MaxBytesPerRead = 32 * 1024,
                    MaxNameTableCharCount = 32 * 1024
                };
                using XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    Encoding.UTF8.GetBytes(json), quotas);
                // The JSON reader maps each JSON value to an element whose type attribute names
                // its JSON kind (object, string, number, null and so on), which RequireType
                // checks.
                XElement root = XElement.Load(reader);
                RequireType(root, "object");
                XElement schema = Field(root, "schemaVersion");
                RequireType(schema, "number");
                // Compares the raw number text, so only a literal 1 passes and a value written as
                // 1.0 fails.
                if (schema.Value != "1")
                {
                    throw new FormatException();
                }
                XElement hosts = Field(root, "hosts");
                RequireType(hosts, "object");
                // Requiring exactly four members, together with the Field lookups of 6, 7, 8 and 9
                // below, means no extra, missing or repeated host key passes.
                if (hosts.Elements().Count() != 4)
                {
                    throw new FormatException();
                }

                Dictionary<int, Entry> parsed = new Dictionary<int, Entry>();
                foreach (int major in new int[] { 6, 7, 8, 9 })
                {
                    XElement host = Field(hosts, major.ToString(CultureInfo.InvariantCulture));
                    RequireType(host, "object");
                    XElement minimum = Field(host, "minimumHostVersion");
                    Version? minimumVersion;
                    // A JSON null minimum is accepted and stored as a null Version.
                    if ((string?)minimum.Attribute("type") == "null")
                    {
                        minimumVersion = null;
                    }
                    else
                    {
                        RequireType(minimum, "string");
                        minimumVersion = Version.Parse(minimum.Value);
                    }
                    if (minimumVersion != null &&
                        (minimumVersion.Major != major || minimumVersion.Revision < 0))
                    {
                        throw new FormatException();
                    }
                    // targetFramework and channel are optional and become empty strings when
                    // absent.
                    parsed.Add(
                        major,
                        new Entry(
                            minimumVersion,
                            OptionalString(host, "targetFramework"),
                            OptionalString(host, "channel")));
                }

                return new HostMatrix(parsed);
            }
            catch
            {
                // Every failure in the try block is collapsed into this one message, including
                // FormatException, InvalidOperationException from Single, Version.Parse errors and
                // quota errors.
                throw new ArgumentException("RHINO-INSTALL: INVALID_HOST_MATRIX");
            }
        }

        /// <summary>
        /// The JSON reader stores names that are not valid XML element names, such as "6", in an
        /// item attribute, so that attribute is checked before the element name. Single throws when
        /// the field is missing or repeated.
        /// </summary>
        private static XElement Field(XElement owner, string name)
        {
            return owner.Elements().Single(e =>
                ((string?)e.Attribute("item") ?? e.Name.LocalName) == name);
        }

        private static void RequireType(XElement node, string expected)
        {
            if ((string?)node.Attribute("type") != expected)
            {
                throw new FormatException();
            }
        }

        /// <summary>
        /// Unlike Field, this matches only the element name. It returns an empty string when the
        /// field is absent and still throws when the field is repeated or is not a string.
        /// </summary>
        private static string OptionalString(XElement node, string name)
        {
            XElement? value = node.Elements().SingleOrDefault(e => e.Name.LocalName == name);
            if (value == null)
            {
                return "";
            }
            RequireType(value, "string");
            return value.Value;
        }

        /// <summary>
        /// Immutable per-major record: Minimum may be null, and the two strings are empty when the
        /// JSON omits them.
        /// </summary>
        private sealed class Entry
        {
            public Entry(Version? minimum, string target, string channel)
            {
                Minimum = minimum;
                TargetFramework = target;
                Channel = channel;
            }

            public Version? Minimum { get; }
            public string TargetFramework { get; }
            public string Channel { get; }
        }
    }
}
