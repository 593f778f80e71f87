/*
 * Connects a Rhino export to an application page in an embedded browser using JSON messages sent
 * through a caller-supplied post delegate. Navigation callbacks record the page's owner,
 * navigation id and verified address, and each navigation bumps a generation counter. A "hello"
 * handshake creates a channel id, and every later message must echo that channel and generation.
 * DeliverAsync then streams the exported IFC file in acknowledged chunks. Bind requests send the
 * mapped occurrences in the same way and create a ReverseSyncOperation, which ReceiveReverseAsync
 * then drives. Only one request/reply exchange can be open at a time, and Invalidate tears down
 * all per-source state while the page connection stays in place.
 */
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using BrasaVan.Integration.Compatibility;
using BrasaVan.Integration.ReverseSync;
using Models = BrasaVan.Integration.Models;

namespace RhinoIfcViewer;

/// <summary>
/// Not thread-safe: callers must serialize calls, because shared fields such as _reply, _sending
/// and _binding are read and written without locks.
/// </summary>
internal sealed class RhinoSourceBridge : IDisposable
{
    /// <summary>
    /// Takes the serialized JSON, a callback that re-checks at send time whether the message is
    /// still valid, and a token, and reports whether the message was posted.
    /// </summary>
    private readonly Func<string, Func<bool>, CancellationToken, Task<bool>> _post;
    private readonly bool _loopback;
    private object? _owner;
    /// <summary>
    /// Id of the navigation started most recently; NavigationCompleted ignores completions for any
    /// other id.
    /// </summary>
    private ulong _navigation;
    /// <summary>
    /// Incremented on every navigation start, stamped on every outgoing message and required on
    /// incoming ones, so traffic from an earlier page load is dropped.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Null until a matching navigation completes successfully on an accepted application address;
    /// while it is null, PostAsync and DocumentCurrent refuse all traffic.
    /// </summary>
    private string? _address;
    /// <summary>
    /// Random id created on the first "hello" after a navigation and cleared by the next
    /// NavigationStarting.
    /// </summary>
    private string? _channel;
    private bool _disposed;
    /// <summary>
    /// Set while DeliverAsync runs, so a second delivery is refused instead of interleaving chunks.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Set while BindAsync runs, so further bind and capability messages are ignored until it
    /// finishes.
    /// </summary>
    private bool _binding;
    /// <summary>
    /// Completed by "source-ready" and replaced on each navigation; DeliverAsync waits on it before
    /// sending.
    /// </summary>
    private TaskCompletionSource<bool> _ready = NewSignal();
    /// <summary>
    /// Root of every delivery, binding and post token; Invalidate cancels it and replaces it with a
    /// fresh source.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Pending reply for the single active exchange, completed by ReceiveAsync when _matches
    /// accepts an incoming message.
    /// </summary>
    private TaskCompletionSource<JsonElement>? _reply;
    private Func<JsonElement, bool>? _matches;
    private Models.ExportIdentityReceipt? _receipt;
    private ExportRevisionStamp _stamp;
    private Func<bool>? _sourceCurrent;
    /// <summary>
    /// Zero until the page sends "source-accepted"; bind and capability messages are refused while
    /// it is not positive.
    /// </summary>
    private long _sourceGeneration;
    private string? _session;
    /// <summary>
    /// Session ids announced by the capability messages; a bind-request uses them and then clears
    /// them.
    /// </summary>
    private string? _wallCapabilitySession;
    private string? _floorCapabilitySession;
    private string? _ceilingCapabilitySession;
    private string? _roofCapabilitySession;
    private string? _wallOpeningCapabilitySession;
    private string? _windowCapabilitySession;
    private string? _doorCapabilitySession;
    private string? _stairCapabilitySession;
    private string? _rampCapabilitySession;
    /// <summary>
    /// Passed as null by the public constructor, in which case BindAsync falls back to a writer
    /// that always returns a "rejected" outcome.
    /// </summary>
    private readonly Func<ReverseDeltaBatch, ReverseCommitGuard, Task<ReverseWriteOutcome>>? _reverseWriter;
    private readonly Func<Models.ExportIdentityReceipt, ExportRevisionStamp, Func<bool>, INativeReverseBinding>? _nativeFactory;
    private INativeReverseBinding? _nativeBinding;
    private ReverseSyncOperation? _reverse;
    /// <summary>
    /// Binding id waiting for "bind-accepted"; ReceiveAsync promotes it to BindingId only if the
    /// accepted id matches.
    /// </summary>
    private string? _pendingBindingId;
    internal string? BindingId { get; private set; }

    /// <summary>
    /// Creates a non-loopback bridge with no reverse writer, so reverse writes succeed only through
    /// a native binding from nativeFactory.
    /// </summary>
    internal RhinoSourceBridge(
        Func<string, Func<bool>, CancellationToken, Task<bool>> post,
        Func<Models.ExportIdentityReceipt, ExportRevisionStamp, Func<bool>, INativeReverseBinding>? nativeFactory = null)
        : this(post, loopback: false, null, nativeFactory) { }

    private RhinoSourceBridge(
        Func<string, Func<bool>, CancellationToken, Task<bool>> post,
        bool loopback,
        Func<ReverseDeltaBatch, ReverseCommitGuard, Task<ReverseWriteOutcome>>? reverseWriter,
        Func<Models.ExportIdentityReceipt, ExportRevisionStamp, Func<bool>, INativeReverseBinding>? nativeFactory)
    {
        // A null post delegate throws here, so every later call can invoke _post without a check.
        _post = post ?? throw new ArgumentNullException(nameof(post));
        _loopback = loopback;
        _reverseWriter = reverseWriter;
        _nativeFactory = nativeFactory;
    }

    /// <summary>
    /// The address must be absolute, with no user info or fragment. Loopback mode accepts only http
    /// on localhost port 3000. Otherwise only https on the configured platform's host and port is
    /// accepted.
    /// </summary>
    internal static bool IsApplicationAddress(string? address, bool loopback) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.UserInfo.Length == 0 &&
        uri.Fragment.Length == 0 &&
        (loopback
            ? uri is { Scheme: "http", Host: "localhost", Port: 3000 }
            : uri.Scheme == "https" && Uri.Compare(uri, new Uri(BrasaVanConfig.PlatformUrl), UriComponents.SchemeAndServer,
                UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0);

    internal void NavigationStarting(object owner, ulong navigation)
    {
        // Invalidate runs while the old address and channel are still set, so its "invalidated"
        // post is attempted against the page being left.
        Invalidate();
        _owner = owner;
        _navigation = navigation;
        _address = null;
        _channel = null;
        _generation++;
        // Any DeliverAsync still waiting on the old signal is cancelled, and its catch block then
        // invalidates the bridge.
        _ready.TrySetCanceled();
        _ready = NewSignal();
    }

    internal void NavigationCompleted(object owner, ulong navigation, string? address, bool success)
    {
        // The address is recorded only for the owner and navigation id of the latest
        // NavigationStarting, and only when the navigation succeeded and IsApplicationAddress
        // accepts it.
        if (!_disposed && owner == _owner && navigation == _navigation && success && IsApplicationAddress(address, _loopback))
            _address = address;
    }

    internal void SourceAddressChanged(object owner, string? address, bool newDocument)
    {
        // Only same-document changes after a verified navigation can update the address; a change
        // with newDocument set is ignored here and leaves the address unchanged.
        if (!_disposed && !newDocument && _address is not null && owner == _owner &&
            IsApplicationAddress(address, _loopback))
        {
            _address = address;
        }
    }

    internal async Task ReceiveAsync(object owner, string? eventSource, string? currentSource, string json)
    {
        // The null-forgiving sources are compared with the non-null recorded address, so a null
        // source fails DocumentCurrent and the message is dropped.
        if (!DocumentCurrent(owner, eventSource!, currentSource!) ||
            !ReverseSyncProtocol.TryParse(json, out var message))
        {
            return;
        }
        var kind = message.GetProperty("kind").GetString();
        if (kind == "hello")
        {
            // The channel is created once per navigation, so a repeated hello gets the same
            // channel back. The reply still counts as requiring a source, but that check passes
            // while no source has been delivered.
            _channel ??= Guid.NewGuid().ToString("N");
            await PostAsync(new Dictionary<string, object?>
            {
                ["kind"] = "hello",
                ["delivery"] = "local"
            }, _lifetime.Token, requireSource: true);
            return;
        }
        // Every message after hello must carry the current channel and generation; anything else,
        // including messages sent before the handshake, is dropped.
        if (_channel is null ||
            message.GetProperty("channel").GetString() != _channel ||
            message.GetProperty("generation").GetInt64() != _generation)
        {
            return;
        }
        if (kind == "source-ready")
        {
            // Releases a DeliverAsync waiting on _ready; completing an already-completed signal
            // has no effect.
            _ready.TrySetResult(true);
            return;
        }
        if (kind!.StartsWith("reverse-", StringComparison.Ordinal))
        {
            await ReceiveReverseAsync(message);
        }
        else if (kind == "source-rejected")
        {
            // Invalidate cancels the lifetime and the pending reply, so an in-flight delivery or
            // binding stops with an OperationCanceledException.
            Invalidate();
        }
        else if (kind == "unbind")
        {
            // Only the active session can unbind; the receipt is kept, so a later bind-request for
            // the same source can still succeed.
            if (message.GetProperty("sessionId").GetString() == _session)
            {
                _reverse?.Invalidate();
                _nativeBinding?.Dispose();
                _nativeBinding = null;
                BindingId = null;
                _session = null;
            }
        }
        else if (kind is "bind-request" or "wall-capability" or "roof-capability"
            or "door-capability" or "ramp-capability" or "floor-capability" or "stair-capability"
            or "ceiling-capability" or "wall-opening-capability" or "window-capability")
        {
            // Bind and capability messages must name the delivered export id, its SHA-256 digest
            // and the accepted source generation, and must not arrive during another binding.
            if (_binding || _receipt is null || _sourceGeneration <= 0 || !SourceCurrent() ||
                message.GetProperty("exportId").GetString() != _receipt.ExportId.ToString("D") ||
                message.GetProperty("sourceDigest").GetString() != _receipt.ExportedByteSha256 ||
                message.GetProperty("sourceGeneration").GetInt64() != _sourceGeneration)
            {
                return;
            }
            var session = message.GetProperty("sessionId").GetString()!;
            // A capability message only records its session and sends no reply; it takes effect
            // only if a later bind-request arrives with the same session.
            if (kind == "wall-capability") _wallCapabilitySession = session;
            else if (kind == "floor-capability") _floorCapabilitySession = session;
            else if (kind == "ceiling-capability") _ceilingCapabilitySession = session;
            else if (kind == "roof-capability") _roofCapabilitySession = session;
            else if (kind == "wall-opening-capability") _wallOpeningCapabilitySession = session;
            else if (kind == "window-capability") _windowCapabilitySession = session;
            else if (kind == "door-capability") _doorCapabilitySession = session;
            else if (kind == "ramp-capability") _rampCapabilitySession = session;
            else if (kind == "stair-capability") _stairCapabilitySession = session;
            else
            {
                // A lane is enabled only when a native factory exists and that capability was
                // announced under this bind-request's session. Wall openings also need walls,
                // windows need wall openings, and doors need windows. For example, wall, opening
                // and door announcements without a window announcement leave doors false.
                var architecturalWalls = _nativeFactory is not null && _wallCapabilitySession == session;
                var architecturalFloors = _nativeFactory is not null && _floorCapabilitySession == session;
                var architecturalCeilings = _nativeFactory is not null && _ceilingCapabilitySession == session;
                var architecturalRoofs = _nativeFactory is not null && _roofCapabilitySession == session;
                var architecturalWallOpenings = architecturalWalls && _wallOpeningCapabilitySession == session;
                bool architecturalWindows = architecturalWallOpenings && _windowCapabilitySession == session;
                bool architecturalDoors = architecturalWindows && _doorCapabilitySession == session;
                bool architecturalRamps = _nativeFactory is not null && _rampCapabilitySession == session;
                // All capability sessions are cleared before binding, so the next bind-request
                // needs fresh announcements.
                _rampCapabilitySession = null;
                bool architecturalStairs = _nativeFactory is not null && _stairCapabilitySession == session;
                _stairCapabilitySession = null;
                _doorCapabilitySession = null;
                _windowCapabilitySession = null;
                _wallCapabilitySession = null;
                _floorCapabilitySession = null;
                _ceilingCapabilitySession = null;
                _roofCapabilitySession = null;
                _wallOpeningCapabilitySession = null;
                await BindAsync(session,
                    architecturalWalls, architecturalFloors, architecturalCeilings, architecturalRoofs, architecturalWallOpenings, architecturalWindows, architecturalDoors, architecturalStairs, architecturalRamps);
            }
        }
        else if (_reply is { } reply && _matches?.Invoke(message) == true)
        {
            // The accepted generation must then be echoed by later bind and capability messages.
            if (kind == "source-accepted")
                _sourceGeneration = message.GetProperty("sourceGeneration").GetInt64();
            // BindingId can be set here before BindAsync resumes, because the bind-accepted reply
            // arrives while BindAsync is still awaiting it.
            if (kind == "bind-accepted" && SourceCurrent() &&
                _pendingBindingId is { } pending &&
                message.GetProperty("bindingId").GetString() == pending)
            {
                BindingId = pending;
            }
            // The exchange slot is cleared before the reply completes, so the awaiting code can
            // start its next exchange immediately.
            _reply = null;
            _matches = null;
            reply.TrySetResult(message);
        }
    }

    /// <summary>
    /// Expected failures return false instead of throwing; true means the page accepted the file
    /// and the source is still current.
    /// </summary>
    internal async Task<bool> DeliverAsync(
        Models.ExportResult result,
        ExportRevisionStamp stamp,
        Func<bool> current,
        CancellationToken cancellationToken)
    {
        // A delivery is refused while one is already running, when the result has no identity
        // receipt, or when the caller says its export is already stale.
        if (_disposed || _sending || result.IdentityReceipt is not { } receipt || !current())
            return false;
        // A previous source is torn down before the linked token is created, because Invalidate
        // replaces _lifetime and would otherwise cancel this new delivery.
        if (_receipt is not null)
            Invalidate();
        _sending = true;
        // The linked token ends on caller cancellation, on invalidation, or after five minutes of
        // waiting for the page.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var token = timeout.Token;
        try
        {
            await _ready.Task.WaitAsync(token);
            // CancelAfter restarts the timer, so the transfer gets a fresh 120 seconds once the
            // page reports ready.
            timeout.CancelAfter(TimeSpan.FromSeconds(120));
            if (!current() || _channel is null)
                return false;
            using var stream = new FileStream(
                result.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true);
            // Empty files and files above the protocol limit are rejected before they are hashed.
            if (stream.Length is <= 0 or > ReverseSyncProtocol.SourceBytes)
                return false;
            // Hashing the file on disk and comparing it with the receipt ensures that only the
            // bytes the receipt describes are sent.
            var digest = await CryptographyCompatibility.Sha256HexAsync(stream, token);
            if (digest != receipt.ExportedByteSha256 || !current())
                return false;
            // Rewinds the stream after hashing so the chunk loop reads from the first byte.
            stream.Position = 0;
            _receipt = receipt;
            _stamp = stamp;
            _sourceCurrent = current;
            // Resetting the generation blocks bind requests until this transfer's
            // "source-accepted" arrives.
            _sourceGeneration = 0;
            BindingId = null;
            var transfer = Guid.NewGuid().ToString("N");
            // Ceiling division: with a chunk size of 4 and a 10-byte file, count is (10 + 3) / 4 =
            // 3, and the chunks are 4, 4 and 2 bytes.
            var count = (int)((stream.Length + ReverseSyncProtocol.ChunkBytes - 1) / ReverseSyncProtocol.ChunkBytes);
            if (!await PostAsync(new() {
                ["kind"] = "source-begin", ["transferId"] = transfer,
                ["exportId"] = receipt.ExportId.ToString("D"),
                ["fileName"] = "Rhino-export.ifc", ["byteLength"] = stream.Length,
                ["chunkCount"] = count, ["sourceDigest"] = digest
            }, token, requireSource: true))
                return false;
            var buffer = new byte[ReverseSyncProtocol.ChunkBytes];
            for (var index = 0; index < count; index++)
            {
                // Only the last chunk is shorter; in the example above, the third read takes 10 -
                // 8 = 2 bytes.
                var length = (int)Math.Min(buffer.Length, stream.Length - stream.Position);
                await StreamCompatibility.ReadExactlyAsync(stream, buffer, length, token);
                // Copied because a for-loop variable is one variable shared by every closure, so
                // the ack predicate must capture a fixed value.
                var expected = index;
                // Each chunk waits for an ack with the same transfer and index before the next one
                // is read, so only one chunk is in flight; a missing ack ends the transfer through
                // the 120-second timeout.
                await ExchangeAsync(new()
                {
                    ["kind"] = "source-chunk", ["transferId"] = transfer,
                    ["index"] = index, ["data"] = Convert.ToBase64String(buffer, 0, length)
                }, m => Kind(m, "source-ack") &&
                    m.GetProperty("transferId").GetString() == transfer &&
                    m.GetProperty("index").GetInt64() == expected, token);
            }
            // The matching "source-accepted" reply also stores the page's source generation in
            // ReceiveAsync.
            await ExchangeAsync(new() { ["kind"] = "source-end", ["transferId"] = transfer },
                m => Kind(m, "source-accepted") &&
                    m.GetProperty("transferId").GetString() == transfer &&
                    m.GetProperty("exportId").GetString() == receipt.ExportId.ToString("D") &&
                    m.GetProperty("sourceDigest").GetString() == digest, token);
            // The export may have changed while the file was being transferred, so acceptance
            // counts only if the source is still current.
            return SourceCurrent();
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or
            UnauthorizedAccessException or InvalidOperationException)
        {
            // Dispose has already invalidated the bridge and released its lifetime.
            if (!_disposed)
                Invalidate();
            // InvalidOperationException can come from ExchangeAsync when another exchange, such as
            // a binding, holds the reply slot.
            return false;
        }
        finally { _sending = false; }
    }

    /// <summary>
    /// Each flag enables one architectural lane; the affine and analytic lanes are always bound.
    /// </summary>
    private async Task BindAsync(string session, bool walls, bool floors, bool ceilings, bool roofs, bool wallOpenings, bool windows, bool doors, bool stairs, bool ramps)
    {
        // No rebinding while the current reverse operation is applying a change.
        if (_reverse?.IsApplying == true)
            return;
        _binding = true;
        // Bound to the lifetime only, so Invalidate or the 120-second limit ends the binding.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        var id = Guid.NewGuid().ToString("N");
        // Captured so the catch block can tell whether a newer delivery has replaced this receipt
        // in the meantime.
        var receipt = _receipt!;
        try
        {
            // Stair, door and window occurrences also need their source data. Occurrences in lanes
            // that are not enabled are left out.
            var sources = receipt.Occurrences
                .Where(value => value.Lane is "Affine" or "Analytic" ||
                    ((stairs && value.StairSource is not null && value.Lane == "ArchitecturalStairPart") ||
                    (doors && value.DoorSource is not null && value.Lane == "ArchitecturalDoor") ||
                    (windows && value.WindowSource is not null && value.Lane == "ArchitecturalWindow") ||
                    (walls && value.Lane == "ArchitecturalWall") ||
                    (floors && value.Lane == "ArchitecturalFloor") ||
                    (ceilings && value.Lane == "ArchitecturalCeiling") ||
                    (roofs && value.Lane == "ArchitecturalRoof") ||
                    (ramps && value.Lane == "ArchitecturalRamp")))
                .Select(value => new ReverseMappedSource(
                    value.GlobalId,
                    value.Lane switch
                    {
                        "Affine" => "affine",
                        "Analytic" => "prismatic",
                        "ArchitecturalStairPart" when stairs && value.StairSource is not null => "architectural-stair-part",
                        "ArchitecturalDoor" when doors && value.DoorSource is not null => "architectural-door",
                        "ArchitecturalWall" when doors &&
                            _receipt!.Occurrences.Any(row => row.DoorSource is not null) =>
                            "architectural-fill-wall",
                        "ArchitecturalWall" when windows &&
                            _receipt!.Occurrences.Any(row => row.WindowSource is not null) =>
                            "architectural-window-wall",
                        "ArchitecturalWall" when wallOpenings && value.HasHostOpenings =>
                            "architectural-wall-openings",
                        "ArchitecturalWall" => "architectural-wall",
                        "ArchitecturalWindow" when windows && value.WindowSource is not null => "architectural-window",
                        "ArchitecturalFloor" => "architectural-floor",
                        "ArchitecturalCeiling" => "architectural-ceiling",
                        "ArchitecturalRoof" => "architectural-roof",
                        "ArchitecturalRamp" => "architectural-ramp",
                        _ => throw new InvalidOperationException("Unmapped native source lane.")
                    },
                    value.DefinitionSha256))
                .ToArray();
            // Nothing is sent when no sources remain, when there are more than the protocol
            // allows, or when a GlobalId repeats (compared by ordinal); in that case the session
            // is not adopted.
            if (sources.Length == 0 || sources.Length > ReverseSyncProtocol.BindingSources ||
                sources.Select(value => value.GlobalId).Distinct(StringComparer.Ordinal).Count() != sources.Length)
                return;
            // Recorded before posting so an unbind for this session works during the binding as
            // well.
            _session = session;
            BindingId = null;
            // The fallback host stamp hashes the four revision-stamp fields joined by colons; a
            // native binding replaces it with its own stamp.
            var hostStamp = CryptographyCompatibility.Sha256Hex(Encoding.UTF8.GetBytes(
                $"{_stamp.DocumentSerial}:{_stamp.DocumentLifetime}:{_stamp.Revision}:{_stamp.CoordinatorGeneration}"));
            _nativeBinding?.Dispose();
            _nativeBinding = null;
            var sourceDocumentGeneration = _generation;
            // The currency callback ties the native binding to this navigation generation, this
            // receipt instance and this session; any navigation, invalidation or session change
            // makes it stale.
            _nativeBinding = _nativeFactory?.Invoke(receipt, _stamp,
                () => !_disposed && _generation == sourceDocumentGeneration &&
                    ReferenceEquals(_receipt, receipt) && _session == session);
            if (_nativeBinding is { } nativeBinding)
            {
                // A native binding that is already stale ends the bind before anything is posted.
                if (!nativeBinding.IsCurrent)
                    return;
                hostStamp = nativeBinding.HostStamp;
            }
            // Ceiling division again: with 100 sources per chunk, 250 sources give 3 chunks of
            // 100, 100 and 50.
            var count = (sources.Length + ReverseSyncProtocol.BindingChunkSources - 1) / ReverseSyncProtocol.BindingChunkSources;
            if (!await PostAsync(new()
            {
                ["kind"] = "bind-begin", ["bindingId"] = id,
                ["exportId"] = receipt.ExportId.ToString("D"),
                ["sourceDigest"] = receipt.ExportedByteSha256,
                ["sourceGeneration"] = _sourceGeneration, ["sessionId"] = session,
                ["hostStamp"] = hostStamp, ["sourceCount"] = sources.Length, ["chunkCount"] = count
            }, timeout.Token, requireSource: true))
                return;
            for (var index = 0; index < count; index++)
            {
                var expected = index;
                // Only the GlobalId, the mapped lane name and the descriptor digest of each source
                // are sent.
                var chunk = sources.Skip(index * ReverseSyncProtocol.BindingChunkSources).Take(ReverseSyncProtocol.BindingChunkSources)
                    .Select(value => new { value.GlobalId, value.Lane, value.SourceDescriptorDigest })
                    .ToArray();
                await ExchangeAsync(new()
                {
                    ["kind"] = "bind-chunk", ["bindingId"] = id,
                    ["index"] = index, ["sources"] = chunk
                }, message => Kind(message, "bind-ack") &&
                    message.GetProperty("bindingId").GetString() == id &&
                    message.GetProperty("index").GetInt64() == expected,
                timeout.Token);
            }
            // The previous operation is disposed before being replaced, so only one operation ever
            // answers reverse messages.
            _reverse?.Dispose();
            var binding = new ReverseBinding(
                id,
                receipt.ExportId.ToString("D"),
                receipt.ExportedByteSha256,
                session,
                _sourceGeneration,
                hostStamp,
                0,
                Array.AsReadOnly(sources));
            // Published before bind-end so ReceiveAsync can set BindingId when "bind-accepted"
            // arrives.
            _pendingBindingId = id;
            // Without an injected writer, every write returns a "rejected" outcome with no ids and
            // the current host stamp.
            var reverseWriter = _reverseWriter ?? ((_, _) =>
                Task.FromResult(new ReverseWriteOutcome(
                    "rejected",
                    Array.Empty<string>(),
                    hostStamp)));
            // The predicate requires BindingId to equal this id, so the operation stays inactive
            // until bind-accepted promotes the pending id.
            _reverse = new(binding,
                () => SourceCurrent() && _session == session && BindingId == id,
                _nativeBinding is null
                    ? reverseWriter
                    : _nativeBinding.ApplyAsync);
            await ExchangeAsync(new() { ["kind"] = "bind-end", ["bindingId"] = id },
                message => Kind(message, "bind-accepted") &&
                    message.GetProperty("bindingId").GetString() == id &&
                    message.GetProperty("sessionId").GetString() == session,
                timeout.Token);
            // Checked again after the await, because an unbind or invalidation may have changed
            // the session meanwhile.
            if (SourceCurrent() && _session == session)
                BindingId = id;
        }
        catch (Exception exception) when (exception is OperationCanceledException or
            InvalidOperationException)
        {
            // A failed bind invalidates only its own source and leaves a newer delivered source
            // alone.
            if (ReferenceEquals(_receipt, receipt))
                Invalidate();
        }
        finally { _binding = false; _pendingBindingId = null; }
    }

    /// <summary>
    /// Cancelling the lifetime ends every delivery, binding and post that uses it, and the pending
    /// exchange is cancelled as well. The channel, address and generation are kept, so the page
    /// stays connected and can receive a new source.
    /// </summary>
    internal void Invalidate()
    {
        _nativeBinding?.Dispose();
        _nativeBinding = null;
        _reverse?.Invalidate();
        _pendingBindingId = null;
        _lifetime.Cancel();
        _lifetime.Dispose();
        _lifetime = new CancellationTokenSource();
        _reply?.TrySetCanceled();
        _reply = null;
        _matches = null;
        _receipt = null;
        _sourceCurrent = null;
        _sourceGeneration = 0;
        _session = null;
        _wallCapabilitySession = null;
        _floorCapabilitySession = null;
        _ceilingCapabilitySession = null;
        _roofCapabilitySession = null;
        _wallOpeningCapabilitySession = null;
        _windowCapabilitySession = null;
        _doorCapabilitySession = null;
        _stairCapabilitySession = null;
        _rampCapabilitySession = null;
        BindingId = null;
        // Fire-and-forget notice sent on the fresh lifetime; after Dispose it is skipped.
        if (!_disposed && _channel is not null)
            _ = PostAsync(new() { ["kind"] = "invalidated" }, _lifetime.Token, requireSource: true);
    }

    private async Task ReceiveReverseAsync(JsonElement message)
    {
        // State is captured before any await so the reply is posted only if the same operation,
        // navigation, channel and session are still in place.
        var operation = _reverse;
        var generation = _generation;
        var channel = _channel;
        var session = _session;
        var kind = message.GetProperty("kind").GetString()!;
        var id = message.GetProperty("requestId").GetString()!;
        var digest = message.GetProperty("payloadDigest").GetString()!;
        var reply = new Dictionary<string, object?>
        {
            ["requestId"] = id,
            ["payloadDigest"] = digest
        };
        // Status queries need only an existing operation, while every other reverse message also
        // needs an active binding and a current source.
        if (operation is null || (kind != "reverse-status" && (BindingId is null || !SourceCurrent())))
        {
            reply["kind"] = "reverse-rejected";
            reply["code"] = "RHINO_NOT_BOUND";
        }
        else if (kind is "reverse-apply" or "reverse-status")
        {
            ReverseApplyResult? result = kind == "reverse-apply"
                ? await operation.ApplyAsync(id, digest, _lifetime.Token)
                : null;
            var status = operation.GetStatus(id, digest);
            // A result stored in the operation's status takes precedence over the value ApplyAsync
            // returned.
            result = status.Result ?? result;
            if (result is not null)
            {
                reply = new Dictionary<string, object?>
                {
                    ["kind"] = "reverse-result",
                    ["result"] = JsonSerializer.SerializeToElement(result,
                        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
                };
            }
            else
            {
                reply["kind"] = "reverse-status-result";
                // Any state other than pending is reported as "unknown".
                reply["state"] = status.State == "pending" ? "pending" : "unknown";
                reply["hostCurrent"] = status.HostCurrent;
            }
        }
        else if (kind == "reverse-cancel")
        {
            // Cancellation sends no reply.
            operation.Cancel(id, digest);
            return;
        }
        else
        {
            // Staging runs begin, then chunks, then end, and the operation decides whether each
            // step is valid; unknown reverse kinds are rejected.
            var accepted = kind switch
            {
                "reverse-begin" => operation.Begin(new(
                    id, digest, message.GetProperty("byteLength").GetInt32(),
                    message.GetProperty("chunkCount").GetInt32())),
                "reverse-chunk" => operation.Append(
                    id, digest, message.GetProperty("index").GetInt32(),
                    Convert.FromBase64String(message.GetProperty("data").GetString()!)),
                "reverse-end" => operation.Complete(id, digest),
                _ => false
            };
            reply["kind"] = accepted ? "reverse-ack" : "reverse-rejected";
            if (accepted)
            {
                // The ack index is -1 for begin, the staged chunk count for end, and the chunk's
                // own index for a chunk.
                reply["index"] = kind == "reverse-begin" ? -1
                    : kind == "reverse-end" ? operation.StagedChunkCount
                    : message.GetProperty("index").GetInt32();
            }
            else
            {
                reply["code"] = "RHINO_INVALID_STAGE";
            }
        }
        // Dropped if a rebind, navigation or unbind happened during the awaited apply.
        if (ReferenceEquals(_reverse, operation) && _generation == generation && _channel == channel
            && _session == session)
        {
            // Posted without the source check so that status answers can still be sent after the
            // source has gone stale.
            await PostAsync(reply, _lifetime.Token, requireSource: false);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
            return;
        _disposed = true;
        // Runs with _disposed already set, so no "invalidated" notice is posted; the lifetime that
        // Invalidate re-created is then cancelled and disposed.
        Invalidate();
        _lifetime.Cancel();
        _lifetime.Dispose();
        _ready.TrySetCanceled();
        _owner = null;
    }

    private async Task<JsonElement> ExchangeAsync(Dictionary<string, object?> payload,
        Func<JsonElement, bool> matches, CancellationToken token)
    {
        // Callers must finish one exchange before starting the next; this exception is caught by
        // DeliverAsync and BindAsync.
        if (_reply is not null)
            throw new InvalidOperationException("Source exchange already active.");
        // Registered before posting so a reply that arrives quickly is not lost.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _reply = reply;
        _matches = matches;
        try
        {
            if (!await PostAsync(payload, token, requireSource: true))
                throw new OperationCanceledException(token);
            return await reply.Task.WaitAsync(token);
        }
        finally
        {
            // Cleared only if the slot still holds this exchange, so a newer exchange is never
            // removed.
            if (ReferenceEquals(_reply, reply))
            {
                _reply = null;
                _matches = null;
            }
        }
    }

    private async Task<bool> PostAsync(Dictionary<string, object?> payload,
        CancellationToken token, bool requireSource = true)
    {
        // Snapshots are taken before the first await and checked again by the send-time callback.
        var owner = _owner;
        var address = _address;
        var channel = _channel;
        var generation = _generation;
        if (owner is null || address is null || channel is null || token.IsCancellationRequested)
            return false;
        // Adds the envelope fields to the caller's dictionary; a message over the protocol size
        // limit is not sent.
        payload["version"] = 1;
        payload["channel"] = channel;
        payload["generation"] = generation;
        var json = JsonSerializer.Serialize(payload);
        if (Encoding.UTF8.GetByteCount(json) > ReverseSyncProtocol.MessageBytes)
            return false;
        try
        {
            // The callback refuses the send if the token was cancelled, the page or generation
            // changed, or (when required) the source became stale; the source check is skipped
            // while no source has been delivered.
            return await _post(json, () => !token.IsCancellationRequested &&
                DocumentCurrent(owner, address, address) && _generation == generation &&
                _channel == channel && (!requireSource || _sourceCurrent is null || SourceCurrent()), token);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Both the event source and the current source must equal the address recorded from the
    /// verified navigation.
    /// </summary>
    private bool DocumentCurrent(object owner, string eventSource, string currentSource) =>
        !_disposed && _address is not null && owner == _owner &&
        eventSource == _address && currentSource == _address && IsApplicationAddress(currentSource, _loopback);

    /// <summary>
    /// A native binding's currency overrides the delivery callback whenever a native binding
    /// exists.
    /// </summary>
    private bool SourceCurrent() =>
        !_disposed && _receipt is not null &&
        (_nativeBinding?.IsCurrent ?? _sourceCurrent?.Invoke() == true);

    /// <summary>
    /// Returns false when there is no native binding.
    /// </summary>
    internal bool OwnsNativeRevision(uint serial) =>
        _nativeBinding?.OwnsRevision(serial) == true;

    private static bool Kind(JsonElement message, string kind) => message.GetProperty("kind").GetString() == kind;
    /// <summary>
    /// Continuations run asynchronously, so completing the signal inside ReceiveAsync does not run
    /// the waiting delivery inline.
    /// </summary>
    private static TaskCompletionSource<bool> NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
