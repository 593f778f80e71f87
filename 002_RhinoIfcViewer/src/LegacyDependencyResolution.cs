/*
 * Controls how legacy dependency assemblies bind when the runtime cannot find them itself. An
 * AssemblyResolve handler is installed against this assembly's own directory. It maps a request
 * for a listed dependency at one specific older version to the single pinned version and key token
 * in that directory, after checking the files, any copies already loaded and the directory's
 * reparse points. A request from a pinned assembly is matched by the requester's name, while a
 * request with no requesting assembly is honored only inside a per-thread scope, which
 * LegacyBoundIfcWriter opens around each IFC write.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using BrasaVan.Integration.Export;
using BrasaVan.Integration.Models;

namespace RhinoIfcViewer
{
    /// <summary>
    /// Checks WebView2 assembly identities against one fixed version and key token. Every failure,
    /// including the one the checks raise themselves, is rethrown carrying only FailureMessage, so
    /// callers cannot tell which check failed.
    /// </summary>
    internal static class LegacyAssemblyBinding
    {
        internal const string FailureMessage = "Legacy browser assembly binding failed.";
        private static readonly Version WebView2Version = new Version(1, 0, 4191, 47);
        private static readonly byte[] WebView2Token = { 0x2A, 0x8A, 0xB4, 0x80, 0x44, 0xD2, 0x60, 0x1E };

        /// <summary>
        /// Reads the identity of the file at path without loading it. The identity is accepted only
        /// if simpleName is one of the two allowed names and the file has that name, exactly
        /// WebView2Version, a neutral culture and WebView2Token; a missing or unreadable file also
        /// ends in the failure exception.
        /// </summary>
        internal static AssemblyName ReadPinnedWebView2Identity(string path, string simpleName)
        {
            try
            {
                var name = AssemblyName.GetAssemblyName(path);
                // A null token becomes an empty array, so SequenceEqual compares it instead of
                // throwing.
                var token = name.GetPublicKeyToken() ?? Array.Empty<byte>();
                if ((simpleName != "Microsoft.Web.WebView2.Core" && simpleName != "Microsoft.Web.WebView2.WinForms") ||
                    name.Name != simpleName || name.Version != WebView2Version ||
                    !string.IsNullOrEmpty(name.CultureName) || !token.SequenceEqual(WebView2Token))
                    throw new InvalidOperationException();
                return name;
            }
            catch { throw new InvalidOperationException(FailureMessage); }
        }

        /// <summary>
        /// Confirms that a loaded assembly is the expected one: same name compared
        /// case-sensitively, same version, culture compared ignoring case, same key token, and a
        /// Location that resolves to the same full path as expectedPath. An empty Location makes
        /// GetFullPath throw, which also ends in the failure exception.
        /// </summary>
        internal static void RequireManagedAssembly(AssemblyName expected, Assembly actual, string expectedPath)
        {
            try
            {
                var name = actual.GetName();
                var token = name.GetPublicKeyToken() ?? Array.Empty<byte>();
                var expectedToken = expected.GetPublicKeyToken() ?? Array.Empty<byte>();
                if (name.Name != expected.Name || name.Version != expected.Version ||
                    !string.Equals(name.CultureName ?? "", expected.CultureName ?? "", StringComparison.OrdinalIgnoreCase) ||
                    !token.SequenceEqual(expectedToken) ||
                    !string.Equals(Path.GetFullPath(actual.Location), Path.GetFullPath(expectedPath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException();
            }
            catch { throw new InvalidOperationException(FailureMessage); }
        }
    }

    /// <summary>
    /// Resolves dependencies only from one owned directory, binding the requested versions onto the
    /// pinned versions until it is disposed.
    /// </summary>
    internal sealed class LegacyDependencyResolution : IDisposable
    {
        internal const string FailureMessage = "Legacy dependency binding failed.";
        private const string MicrosoftToken = "cc7b13ffcd2ddd51";
        private const string ExtensionsToken = "adb9793829ddae60";
        private const string SystemToken = "b03f5f7f11d50a3a";
        private const string XbimToken = "11e3655e576ec5a9";
        private const string AsyncInterfaces = "Microsoft.Bcl.AsyncInterfaces";
        private const string TimeProvider = "Microsoft.Bcl.TimeProvider";
        private const string DependencyInjection = "Microsoft.Extensions.DependencyInjection";
        private const string Abstractions = "Microsoft.Extensions.DependencyInjection.Abstractions";
        private const string Logging = "Microsoft.Extensions.Logging.Abstractions";
        private const string Options = "Microsoft.Extensions.Options";
        private const string Encodings = "System.Text.Encodings.Web";
        private const string Json = "System.Text.Json";
        private const string Tasks = "System.Threading.Tasks.Extensions";
        private const string Unsafe = "System.Runtime.CompilerServices.Unsafe";

        /// <summary>
        /// Each pin is the exact identity a file in the owned directory must carry. Names must be
        /// unique, because lookups use Single.
        /// </summary>
        private static readonly Pin[] Pins = new[] {
            new Pin("Esent.Interop","1.9.4.1","31bf3856ad364e35"), new Pin(AsyncInterfaces,"10.0.0.9",MicrosoftToken),
            new Pin(TimeProvider,"8.0.0.0",MicrosoftToken),
            new Pin(Abstractions,"10.0.0.9",ExtensionsToken), new Pin(DependencyInjection,"8.0.0.1",ExtensionsToken),
            new Pin(Logging,"8.0.0.3",ExtensionsToken), new Pin(Options,"10.0.0.9",ExtensionsToken),
            new Pin("Microsoft.Extensions.Primitives","10.0.0.9",ExtensionsToken), new Pin("Polly","8.0.0.0","c8a3ffc3f8f825cc"),
            new Pin("Polly.Core","8.0.0.0","c8a3ffc3f8f825cc"), new Pin("System.Buffers","4.0.5.0",MicrosoftToken),
            new Pin("System.ComponentModel.Annotations","4.2.1.0",SystemToken), new Pin("System.Memory","4.0.5.0",MicrosoftToken),
            new Pin("System.Numerics.Vectors","4.1.6.0",SystemToken), new Pin(Unsafe,"6.0.3.0",SystemToken),
            new Pin(Encodings,"8.0.0.0",MicrosoftToken), new Pin(Json,"8.0.0.6",MicrosoftToken),
            new Pin(Tasks,"4.2.4.0",MicrosoftToken), new Pin("Xbim.Common","6.0.0.0",XbimToken),
            new Pin("Xbim.Ifc","6.0.0.0",XbimToken), new Pin("Xbim.Ifc2x3","6.0.0.0",XbimToken),
            new Pin("Xbim.Ifc4","6.0.0.0",XbimToken), new Pin("Xbim.Ifc4x3","6.0.0.0",XbimToken),
            new Pin("Xbim.IO.Esent","6.0.0.0",XbimToken), new Pin("Xbim.IO.MemoryModel","6.0.0.0",XbimToken)
        };
        private static readonly Rule[] Rules = new[] {
            new Rule(AsyncInterfaces,"6.0.0.0",TimeProvider,"Polly.Core"),
            new Rule(AsyncInterfaces,"8.0.0.0",DependencyInjection,Json),
            new Rule(Tasks,"4.2.0.1",TimeProvider,DependencyInjection,"Polly","Polly.Core",Json),
            new Rule(Abstractions,"8.0.0.2",DependencyInjection,Logging),
            new Rule(Abstractions,"8.0.0.0","Xbim.Common","Xbim.IO.MemoryModel"),
            new Rule(Abstractions,"10.0.0.0","Xbim.Ifc","Xbim.IO.Esent"),
            new Rule("System.Buffers","4.0.3.0",Logging,Encodings,Json),
            new Rule("System.Memory","4.0.1.2",Logging,Encodings,Json,"Xbim.Common"),
            new Rule(Unsafe,"4.0.4.1","Polly.Core"), new Rule(Unsafe,"6.0.0.0",Encodings,Json),
            new Rule("System.Numerics.Vectors","4.1.4.0",Json),
            new Rule(DependencyInjection,"8.0.0.0","Xbim.Common"),
            new Rule(Logging,"8.0.0.0","Xbim.Common","Xbim.Ifc","Xbim.Ifc2x3","Xbim.Ifc4","Xbim.IO.Esent","Xbim.IO.MemoryModel"),
            new Rule(Options,"10.0.0.0","Xbim.IO.Esent")
        };
        /// <summary>
        /// These are indexes into Rules, used when the requesting assembly is unknown. Rules 0 and
        /// 8 appear in neither list, so they apply only to a known requester.
        /// </summary>
        private static readonly int[] ExportNullRules = { 1, 2, 3, 4, 5, 11, 12, 13 };
        private static readonly int[] ParsingNullRules = { 6, 7, 9, 10 };
        /// <summary>
        /// Each thread holds its own innermost open scope; null means no scope is open on that
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static ResolutionScope _scope;
        private readonly string _directory;
        private readonly Action<ResolveEventHandler> _unsubscribe;
        private readonly ResolveEventHandler _handler;
        /// <summary>
        /// Holds 0 while live and 1 after Dispose. It is an int so that Interlocked and Volatile
        /// work on it across threads.
        /// </summary>
        private int _disposed;

        private LegacyDependencyResolution(string directory, Action<ResolveEventHandler> unsubscribe)
        {
            _directory = directory;
            _unsubscribe = unsubscribe;
            // This one delegate is passed to both subscribe and unsubscribe.
            _handler = Resolve;
        }
        internal static LegacyDependencyResolution Install(string ownedDirectory)
        {
            return Install(ownedDirectory,
                handler => { AppDomain.CurrentDomain.AssemblyResolve += handler; },
                handler => { AppDomain.CurrentDomain.AssemblyResolve -= handler; });
        }
        /// <summary>
        /// The directory and callbacks are checked before construction, so resolution stays null if
        /// they fail. The handler is subscribed before the payload check, so a payload failure
        /// disposes the instance to unsubscribe it. Every error becomes the same FailureMessage
        /// exception.
        /// </summary>
        internal static LegacyDependencyResolution Install(string ownedDirectory,
            Action<ResolveEventHandler> subscribe, Action<ResolveEventHandler> unsubscribe)
        {
            LegacyDependencyResolution resolution = null;
            try {
                var directory = RequireDirectory(ownedDirectory);
                if (subscribe == null || unsubscribe == null) throw new InvalidOperationException();
                resolution = new LegacyDependencyResolution(directory, unsubscribe);
                subscribe(resolution._handler);
                resolution.RequirePinnedPayload();
                return resolution;
            }
            catch { resolution?.Dispose(); throw new InvalidOperationException(FailureMessage); }
        }
        public void Dispose()
        {
            // Only the first call unsubscribes; later or concurrent calls return at once. Errors
            // from unsubscribe are swallowed, so Dispose never throws.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            try { _unsubscribe(_handler); } catch {}
        }
        internal static IDisposable EnterExportScope() { return EnterScope(ScopeKind.Export); }
        internal static IDisposable EnterResponseParsingScope() { return EnterScope(ScopeKind.ResponseParsing); }
        /// <summary>
        /// Makes a new scope current on this thread, with the previous scope as its parent. Its
        /// directory is this assembly's own, which Install also requires, so IsActiveFor can match
        /// it against _directory.
        /// </summary>
        private static IDisposable EnterScope(ScopeKind kind)
        {
            return _scope = new ResolutionScope(Path.GetDirectoryName(
                typeof(LegacyDependencyResolution).Assembly.Location), kind, _scope);
        }
        /// <summary>
        /// Works in two phases. While a target is being chosen, any problem returns null and leaves
        /// the request to other handlers. Once a pinned target is chosen, any failed check throws.
        /// IsAuthorized is rechecked around the slow steps, because Dispose or a scope change may
        /// happen in between.
        /// </summary>
        private Assembly Resolve(object sender, ResolveEventArgs args)
        {
            if (Volatile.Read(ref _disposed) != 0) return null;
            ResolutionScope scope = null;
            // With a known requester, scope stays null and only disposal matters. With no
            // requester, the captured scope must still be this thread's current scope and still
            // active.
            bool IsAuthorized() {
                return Volatile.Read(ref _disposed) == 0 && (scope == null ||
                    (ReferenceEquals(scope, _scope) && scope.IsActiveFor(_directory)));
            }
            Pin target;
            try {
                var requested = new AssemblyName(args.Name);
                if (args.RequestingAssembly == null) {
                    scope = _scope;
                    if (scope == null || !scope.IsActiveFor(_directory) ||
                        !TryGetScopedBinding(scope.Kind, requested, out target)) return null;
                }
                else {
                    var requester = args.RequestingAssembly;
                    // Dynamic assemblies have no file location to verify, so they never get a
                    // binding.
                    if (requester.IsDynamic || !TryGetBinding(requester.GetName(),
                        requester.Location, requested, out target)) return null;
                }
            }
            catch { return null; }
            try {
                if (!IsAuthorized()) return null;
                var file = RequireFile(target.FileName);
                var payload = AssemblyName.GetAssemblyName(file);
                // Version is compared here, so the file on disk must be the pinned build itself
                // and not merely carry the requested name.
                if (!IdentityEquals(target.Identity, payload, true))
                    throw new InvalidOperationException();
                // A copy of a pinned name that is already loaded from elsewhere or at another
                // version stops the load before a second copy comes in.
                RequireLoadedPins();
                if (!IsAuthorized()) return null;
                var loaded = Assembly.LoadFrom(file);
                // Checks again after LoadFrom, since the loader may return an already loaded
                // assembly with another identity or path.
                LegacyAssemblyBinding.RequireManagedAssembly(target.Identity, loaded, file);
                if (!IsAuthorized()) throw new InvalidOperationException();
                return loaded;
            }
            catch { throw new InvalidOperationException(FailureMessage); }
        }
        /// <summary>
        /// Tries the kind's rules in list order. It returns the first rule whose requested version
        /// matches exactly and whose pin matches on name, culture, content type and token; the
        /// pin's own version is ignored because it differs from the one requested.
        /// </summary>
        private static bool TryGetScopedBinding(ScopeKind kind, AssemblyName requested, out Pin target)
        {
            target = null;
            int[] rules;
            if (kind == ScopeKind.Export) rules = ExportNullRules;
            else if (kind == ScopeKind.ResponseParsing) rules = ParsingNullRules;
            else return false;
            foreach (var index in rules) {
                var rule = Rules[index];
                // Single throws unless exactly one pin has the name; inside Resolve that reaches
                // the first catch and yields null.
                var pin = Pins.Single(candidate => candidate.Name == rule.TargetName);
                if (requested.Version != rule.RequestedVersion ||
                    !IdentityEquals(pin.Identity, requested, false)) continue;
                target = pin;
                return true;
            }
            return false;
        }
        /// <summary>
        /// The requester must itself be a pin, matched including its version, and loaded from its
        /// file in the owned directory. The path comparison ignores case but does not normalize, so
        /// an equivalent path spelled another way is refused. The first rule that names the
        /// requester and has the exact requested version wins.
        /// </summary>
        private bool TryGetBinding(AssemblyName requester, string requesterPath, AssemblyName requested, out Pin target)
        {
            target = null;
            var requestingPin = Pins.FirstOrDefault(pin => IdentityEquals(pin.Identity, requester, true));
            if (requestingPin == null || !string.Equals(requesterPath,
                Path.Combine(_directory, requestingPin.FileName), StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var rule in Rules) {
                if (!rule.RequesterNames.Contains(requestingPin.Name, StringComparer.Ordinal) ||
                    requested.Version != rule.RequestedVersion) continue;
                var pin = Pins.Single(candidate => candidate.Name == rule.TargetName);
                if (!IdentityEquals(pin.Identity, requested, false)) continue;
                target = pin;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Fails unless every pinned file exists with its exact pinned identity and every loaded
        /// assembly with a pinned name is that file.
        /// </summary>
        private void RequirePinnedPayload()
        {
            foreach (var pin in Pins) {
                var file = RequireFile(pin.FileName);
                if (!IdentityEquals(pin.Identity, AssemblyName.GetAssemblyName(file), true))
                    throw new InvalidOperationException();
            }
            RequireLoadedPins();
        }
        /// <summary>
        /// Matches loaded assemblies to pins by name, ignoring case; assemblies with no pinned name
        /// are skipped.
        /// </summary>
        private void RequireLoadedPins()
        {
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                var expected = Pins.FirstOrDefault(candidate => string.Equals(
                    candidate.Name, loaded.GetName().Name, StringComparison.OrdinalIgnoreCase));
                if (expected == null) continue;
                LegacyAssemblyBinding.RequireManagedAssembly(expected.Identity, loaded,
                    Path.Combine(_directory, expected.FileName));
            }
        }
        /// <summary>
        /// File.GetAttributes throws for a file that does not exist, so a missing file fails here
        /// as well as one with a reparse point in its path.
        /// </summary>
        private string RequireFile(string fileName)
        {
            var file = Path.Combine(_directory, fileName);
            RequireNoReparseAncestors(file);
            return file;
        }
        /// <summary>
        /// The directory must be rooted and already in full form apart from trailing separators, so
        /// a path with segments such as ".." is refused rather than normalized. It must also equal
        /// this assembly's own directory.
        /// </summary>
        private static string RequireDirectory(string directory)
        {
            if (directory == null || !Path.IsPathRooted(directory) ||
                !string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
            var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            var expected = Path.GetDirectoryName(typeof(LegacyDependencyResolution).Assembly.Location);
            if (!string.Equals(full, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException();
            RequireNoReparseAncestors(full);
            return full;
        }
        /// <summary>
        /// Walks from path up to the root, where GetDirectoryName returns null. Any symbolic link
        /// or junction met on the way throws.
        /// </summary>
        private static void RequireNoReparseAncestors(string path)
        {
            for (var current = path; current != null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException();
        }
        /// <summary>
        /// compareVersion is false when a requested version is matched against a pin that carries
        /// another version; the other fields must always agree.
        /// </summary>
        private static bool IdentityEquals(AssemblyName expected, AssemblyName actual, bool compareVersion = true)
        {
            return string.Equals(expected.Name, actual.Name, StringComparison.OrdinalIgnoreCase) &&
                (!compareVersion || expected.Version == actual.Version) &&
                expected.ContentType == actual.ContentType &&
                string.Equals(expected.CultureName ?? "", actual.CultureName ?? "", StringComparison.OrdinalIgnoreCase) &&
                (expected.GetPublicKeyToken() ?? Array.Empty<byte>()).SequenceEqual(actual.GetPublicKeyToken() ?? Array.Empty<byte>());
        }
        private sealed class Pin
        {
            internal Pin(string name, string version, string token) {
                Name = name;
                Identity = new AssemblyName(name + ", Version=" + version + ", Culture=neutral, PublicKeyToken=" + token);
            }
            internal string Name { get; }
            internal AssemblyName Identity { get; }
            /// <summary>
            /// Ties the pin to a file named after its simple name, in the owned directory.
            /// </summary>
            internal string FileName { get { return Name + ".dll"; } }
        }
        private sealed class Rule
        {
            internal Rule(string targetName, string requestedVersion, params string[] requesterNames) {
                TargetName = targetName;
                RequestedVersion = new Version(requestedVersion);
                RequesterNames = requesterNames;
            }
            internal string TargetName { get; }
            internal Version RequestedVersion { get; }
            internal string[] RequesterNames { get; }
        }
        private enum ScopeKind { Export, ResponseParsing }
        /// <summary>
        /// A scope belongs to the thread that created it and stays active until disposed. Parent
        /// links form a stack for each thread.
        /// </summary>
        private sealed class ResolutionScope : IDisposable
        {
            private readonly string _directory;
            private readonly ResolutionScope _parent;
            private readonly int _thread = Environment.CurrentManagedThreadId;
            private int _active = 1;
            internal ResolutionScope(string directory, ScopeKind kind, ResolutionScope parent) {
                _directory = directory; Kind = kind; _parent = parent;
            }
            internal ScopeKind Kind { get; }
            internal bool IsActiveFor(string directory) {
                return Volatile.Read(ref _active) != 0 && _thread == Environment.CurrentManagedThreadId &&
                    string.Equals(_directory, directory, StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Deactivates only once. If this scope is current on its own thread, the nearest
            /// still-active ancestor becomes current, skipping any disposed out of order. Disposing
            /// a scope that is not current only deactivates it, and a later walk skips it.
            /// </summary>
            public void Dispose() {
                if (Interlocked.Exchange(ref _active, 0) == 0) return;
                if (_thread != Environment.CurrentManagedThreadId ||
                    !ReferenceEquals(LegacyDependencyResolution._scope, this)) return;
                var restored = _parent;
                while (restored != null && Volatile.Read(ref restored._active) == 0) restored = restored._parent;
                LegacyDependencyResolution._scope = restored;
            }
        }
    }

    /// <summary>
    /// Wraps another IIfcWriter so its whole write runs inside an export scope.
    /// </summary>
    internal sealed class LegacyBoundIfcWriter : IIfcWriter
    {
        private readonly IIfcWriter _inner;
        internal LegacyBoundIfcWriter(IIfcWriter inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }
        public ExportResult Write(GeometrySnapshot snapshot, string finalPath, CancellationToken cancellationToken)
        {
            // The using disposes the scope even when the write throws, which restores the thread's
            // previous scope.
            using (LegacyDependencyResolution.EnterExportScope()) return WriteCore(snapshot, finalPath, cancellationToken);
        }
        /// <summary>
        /// NoInlining keeps WriteCore a separate method, so the assembly loads set off by compiling
        /// it happen after the scope is open rather than while Write itself is being compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ExportResult WriteCore(GeometrySnapshot snapshot, string finalPath, CancellationToken cancellationToken)
        {
            return _inner.Write(snapshot, finalPath, cancellationToken);
        }
    }
}
