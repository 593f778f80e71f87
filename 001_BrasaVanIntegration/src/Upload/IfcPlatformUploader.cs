using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Integration.Compatibility;
using Polly;

namespace BrasaVan.Integration.Upload
{
    /// <summary>
    /// Uploads Industry Foundation Classes (IFC) model files to the BrasaVan Platform over an
    /// authenticated multipart HTTPS POST.
    /// </summary>
    /// <remarks>
    /// Callers supply a platform Uniform Resource Identifier (URI), an <see cref="IIngestTokenProvider"/>,
    /// and an absolute file path. The uploader independently normalizes the effective endpoint origin,
    /// validates that the platform origin uses HTTPS, and never submits caller-provided multipart
    /// metadata. The uploader keeps a context-owned HTTP connection lease for its whole lifetime so
    /// the default resilience policy can use one connection for timeout retries; if retries are
    /// disabled or the attempt fails, disposing the uploader promptly releases that lease. Disposing
    /// the uploader does not cancel an upload already running on another thread.
    /// </remarks>
    public sealed class IfcPlatformUploader : IIfcPlatformUploader, IDisposable
    {
        /// <summary>
        /// Upper bound for a single send attempt. Each attempt uses the smaller of this and the
        /// remaining total budget: 50 s left gives 30 s, and 12 s left gives 12 s.
        /// </summary>
        internal static readonly TimeSpan DefaultSendAttemptTimeout = TimeSpan.FromSeconds(30);

        private const string FilePartName = "file";
        private const string ExpectedMediaType = "application/json";
        private readonly UploadTransportFactory _transportFactory;
        private readonly Uri _platformOrigin;
        private readonly Uri _uploadEndpoint;
        private readonly IIngestTokenProvider _tokenProvider;
        private readonly TimeSpan _uploadTimeout;
        private readonly TimeSpan _sendAttemptTimeout;
        private readonly Action<IfcUploadRetryDiagnostic> _retryDiagnosticObserver;
        private readonly Func<IDisposable> _responseParsingScopeFactory;
        private bool _isDisposed;

        /// <summary>
        /// Creates an uploader with its context-owned HTTP transport composition root and default timeout.
        /// </summary>
        /// <param name="platformOrigin">The platform Uniform Resource Identifier (URI). Use an HTTPS
        /// origin; the uploader targets <c>/api/integrations/ifc</c>.</param>
        /// <param name="tokenProvider">Resolves the current ingest token for each upload.</param>
        /// <returns>A new <see cref="IfcPlatformUploader"/> instance.</returns>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="platformOrigin"/> or
        /// <paramref name="tokenProvider"/> is <c>null</c>.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the platform origin is not absolute or
        /// does not use HTTPS.</exception>
        /// <exception cref="IfcUploadException">Thrown when the transport composition root cannot be created.</exception>
        public static IfcPlatformUploader Create(Uri platformOrigin, IIngestTokenProvider tokenProvider)
        {
            if (platformOrigin is null)
            {
                throw new ArgumentNullException(nameof(platformOrigin));
            }

            if (tokenProvider is null)
            {
                throw new ArgumentNullException(nameof(tokenProvider));
            }

            // The origin is normalized here and validated again by the private constructor, so
            // every construction path enforces the same HTTPS rule.
            var normalizedOrigin = IfcUploadPolicy.ValidateOrigin(platformOrigin);
            return new IfcPlatformUploader(
                new UploadTransportFactory(),
                normalizedOrigin,
                tokenProvider,
                IfcUploadPolicy.DefaultUploadTimeout);
        }

        /// <summary>
        /// Creates an uploader that keeps the transport invariant gate and bounded generated parser
        /// inside the same root activation scope as HTTP delegate creation.
        /// </summary>
        /// <param name="platformOrigin">The platform origin to validate.</param>
        /// <param name="tokenProvider">The bearer-token provider.</param>
        /// <param name="responseParsingScopeFactory">
        /// Host-owned activation-neutralization scope factory. A null factory is rejected.
        /// </param>
        /// <returns>A new uploader instance.</returns>
        public static IfcPlatformUploader Create(
            Uri platformOrigin,
            IIngestTokenProvider tokenProvider,
            Func<IDisposable> responseParsingScopeFactory)
        {
            // The scope factory is checked first, so when several arguments are null this one is
            // reported.
            if (responseParsingScopeFactory is null)
            {
                throw new ArgumentNullException(nameof(responseParsingScopeFactory));
            }

            if (platformOrigin is null)
            {
                throw new ArgumentNullException(nameof(platformOrigin));
            }

            if (tokenProvider is null)
            {
                throw new ArgumentNullException(nameof(tokenProvider));
            }

            var transportFactory = new UploadTransportFactory();
            var normalizedOrigin = IfcUploadPolicy.ValidateOrigin(platformOrigin);
            return new IfcPlatformUploader(
                transportFactory,
                normalizedOrigin,
                tokenProvider,
                IfcUploadPolicy.DefaultUploadTimeout,
                responseParsingScopeFactory: responseParsingScopeFactory);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IfcPlatformUploader"/> class.
        /// </summary>
        /// <param name="http">The injected HTTP client used to submit the upload request.</param>
        /// <param name="platformOrigin">
        /// The platform URI. Use an HTTPS origin. The uploader appends <c>/api/integrations/ifc</c>.
        /// The URI must be absolute and use <see cref="Uri.UriSchemeHttps"/>.
        /// </param>
        /// <param name="tokenProvider">Resolves the current ingest token for each upload.</param>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="http"/>, <paramref name="platformOrigin"/>, or
        /// <paramref name="tokenProvider"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="InvalidOperationException">
        /// Thrown when <paramref name="platformOrigin"/> is not an absolute HTTPS URI.
        /// </exception>
        internal IfcPlatformUploader(
            HttpClient http,
            Uri platformOrigin,
            IIngestTokenProvider tokenProvider,
            TimeSpan uploadTimeout)
            : this(new UploadTransportFactory(http), platformOrigin, tokenProvider, uploadTimeout)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IfcPlatformUploader"/> class with injected transport,
        /// origin, token provider, timeout, and per-send timeout values.
        /// </summary>
        /// <param name="http">Injected HTTP client used to submit the upload request.</param>
        /// <param name="platformOrigin">Platform base URI, which must be an absolute HTTPS URI.</param>
        /// <param name="tokenProvider">Provider that resolves the ingest token for each upload attempt.</param>
        /// <param name="uploadTimeout">Total timeout budget for one upload operation.</param>
        /// <param name="sendAttemptTimeout">Timeout budget for one send attempt.</param>
        internal IfcPlatformUploader(
            HttpClient http,
            Uri platformOrigin,
            IIngestTokenProvider tokenProvider,
            TimeSpan uploadTimeout,
            TimeSpan sendAttemptTimeout,
            Action<IfcUploadRetryDiagnostic> retryDiagnosticObserver)
            : this(
                new UploadTransportFactory(http),
                platformOrigin,
                tokenProvider,
                uploadTimeout,
                sendAttemptTimeout,
                retryDiagnosticObserver)
        {
        }

        /// <summary>
        /// All public and internal constructors end here. The transport factory is used as given,
        /// and a null per-send timeout falls back to DefaultSendAttemptTimeout.
        /// </summary>
        private IfcPlatformUploader(
            UploadTransportFactory transportFactory,
            Uri platformOrigin,
            IIngestTokenProvider tokenProvider,
            TimeSpan uploadTimeout,
            TimeSpan? sendAttemptTimeout = null,
            Action<IfcUploadRetryDiagnostic> retryDiagnosticObserver = null,
            Func<IDisposable> responseParsingScopeFactory = null)
        {
            _transportFactory = transportFactory;
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            // Validated again even when Create already did so, because the internal constructors
            // take a raw origin.
            _platformOrigin = IfcUploadPolicy.ValidateOrigin(platformOrigin);
            _uploadTimeout = uploadTimeout;
            _sendAttemptTimeout = sendAttemptTimeout ?? DefaultSendAttemptTimeout;
            _retryDiagnosticObserver = retryDiagnosticObserver;
            _responseParsingScopeFactory = responseParsingScopeFactory;

            _uploadEndpoint = new Uri(
                _platformOrigin,
                "/api/integrations/ifc");
        }

        /// <summary>
        /// Uploads the IFC file at <paramref name="filePath"/> to the BrasaVan Platform.
        /// </summary>
        public async Task<IfcUploadResult> UploadAsync(
            string filePath,
            System.Threading.CancellationToken cancellationToken)
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(IfcPlatformUploader));
            }

            // Cancellation is honoured before the token provider or the file system is touched.
            cancellationToken.ThrowIfCancellationRequested();

            // The token is resolved per upload and validated before any file checks, so a missing
            // token is reported ahead of a bad path. Only the validated value is used afterwards.
            var bearerToken = _tokenProvider.GetToken();
            bearerToken = IfcUploadPolicy.RequireToken(bearerToken);

            // Relative paths are rejected so the file that is read never depends on the current
            // directory.
            if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathRooted(filePath))
            {
                throw new IfcUploadException(IfcUploadFailureKind.InvalidFile);
            }

            // GetExtension returns only the last extension, compared case-insensitively. model.IFC
            // passes, while model.ifc.bak and a name with no extension fail.
            var extension = Path.GetExtension(filePath);
            if (!string.Equals(extension, ".ifc", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".ifczip", StringComparison.OrdinalIgnoreCase))
            {
                throw new IfcUploadException(IfcUploadFailureKind.InvalidFile);
            }

            FileStream probe;
            try
            {
                // This handle is only used to read the length, hence the one-byte buffer.
                // FileShare.Read makes the open fail while another process holds the file for
                // writing, and that surfaces as FileUnavailable.
                probe = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1,
                    FileOptions.Asynchronous);
            }
            catch (FileNotFoundException)
            {
                // All open failures collapse into one kind whose message carries no path or system
                // detail.
                throw new IfcUploadException(IfcUploadFailureKind.FileUnavailable);
            }
            catch (DirectoryNotFoundException)
            {
                throw new IfcUploadException(IfcUploadFailureKind.FileUnavailable);
            }
            catch (UnauthorizedAccessException)
            {
                throw new IfcUploadException(IfcUploadFailureKind.FileUnavailable);
            }
            catch (IOException)
            {
                throw new IfcUploadException(IfcUploadFailureKind.FileUnavailable);
            }

            // The probe stays open for the whole upload. Its FileShare.Read keeps other processes
            // from opening the file for writing, so the length checked below still holds while
            // each attempt reopens the file.
            using (probe)
            {
                var fileLength = probe.Length;

                // An empty file is treated as an invalid file, not a size violation, and is
                // rejected before the size policy runs.
                if (fileLength == 0)
                {
                    throw new IfcUploadException(IfcUploadFailureKind.InvalidFile);
                }

                if (!IfcUploadPolicy.IsAllowedLength(fileLength))
                {
                    throw new IfcUploadException(IfcUploadFailureKind.FileTooLarge);
                }

                // Stopwatch timestamps are monotonic, so wall-clock changes during the upload
                // neither extend nor shorten the budget.
                var operationStarted = Stopwatch.GetTimestamp();
                // Clamped at zero. With a 60 s budget and 45 s elapsed it returns 15 s; after 70 s
                // it returns zero, never a negative span.
                TimeSpan remainingUploadBudget()
                {
                    var remainingTimeoutBudget = _uploadTimeout -
                        MonotonicClock.GetElapsedTime(operationStarted);
                    return remainingTimeoutBudget > TimeSpan.Zero
                        ? remainingTimeoutBudget
                        : TimeSpan.Zero;
                }

                // Kept separate from the caller's token so the catch filters can tell the overall
                // deadline apart from caller cancellation.
                var totalTimeoutCts = new CancellationTokenSource();
                try
                {
                    totalTimeoutCts.CancelAfter(_uploadTimeout);
                    // One token for the retry loop and the body reads. It fires on either the
                    // caller's cancellation or the overall deadline.
                    using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, totalTimeoutCts.Token);

                    // Acquired per upload and released in the finally below on every outcome,
                    // including success.
                    var transport = _transportFactory.Acquire();
                    try
                    {
                        // Built per upload around the budget delegate, so the policy can consult
                        // the time actually left.
                        var policy = new IfcUploadRetryPolicy(
                            remainingUploadBudget,
                            null,
                            _retryDiagnosticObserver).Create();
                        HttpResponseMessage response;
                        try
                        {
                            // The budget is recomputed inside the lambda, so every attempt,
                            // including retries, gets only the time left at its start. The caller
                            // and deadline tokens are passed separately so an attempt can classify
                            // its own cancellation.
                            response = await policy.ExecuteAsync(
                                (context, token) => SendAttemptAsync(
                                    transport.Client,
                                    filePath,
                                    bearerToken,
                                    remainingUploadBudget(),
                                    token,
                                    cancellationToken,
                                    totalTimeoutCts.Token),
                                new Context(),
                                operationCts.Token)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            // Retryable failures must never mask cancellation requested by the caller.
                            throw new OperationCanceledException(cancellationToken);
                        }
                        catch (OperationCanceledException) when (totalTimeoutCts.IsCancellationRequested)
                        {
                            // HttpClient may convert user cancellation to TaskCanceledException. The
                            // total budget maps the same translated failure to Timeout.
                            throw new IfcUploadException(IfcUploadFailureKind.Timeout);
                        }
                        catch (IfcUploadAttemptTimeoutException)
                        {
                            // A per-attempt timeout that escapes the policy is reported as an
                            // overall timeout.
                            throw new IfcUploadException(IfcUploadFailureKind.Timeout);
                        }
                        catch (HttpRequestException)
                        {
                            // Transport failures are reported by kind only, and the inner
                            // exception is not attached.
                            throw new IfcUploadException(IfcUploadFailureKind.Transport);
                        }
                        catch (IOException)
                        {
                            throw new IfcUploadException(IfcUploadFailureKind.Transport);
                        }

                        // Headers-only completion keeps the body open on the connection until this
                        // response is disposed.
                        using (response)
                        {
                            var statusCode = (int)response.StatusCode;

                            // Only 200 counts as success. Any other code, including 201 or 204,
                            // becomes a failure that carries the status code.
                            if (statusCode != 200)
                            {
                                // For example, 503 maps to ServerUnavailable, while 403 or 404
                                // fall to UnexpectedStatus.
                                var failureKind = statusCode switch
                                {
                                    400 => IfcUploadFailureKind.BadRequest,
                                    401 => IfcUploadFailureKind.Unauthorized,
                                    413 => IfcUploadFailureKind.FileTooLarge,
                                    429 => IfcUploadFailureKind.RateLimited,
                                    >= 500 and <= 599 => IfcUploadFailureKind.ServerUnavailable,
                                    _ => IfcUploadFailureKind.UnexpectedStatus
                                };
                                throw new IfcUploadException(failureKind, statusCode);
                            }

                            // MediaType excludes parameters, so application/json; charset=utf-8
                            // passes. A missing Content-Type yields null and fails.
                            var mediaType = response.Content.Headers.ContentType?.MediaType;
                            if (!string.Equals(mediaType, ExpectedMediaType, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IfcUploadException(
                                    IfcUploadFailureKind.InvalidResponse,
                                    httpStatusCode: null,
                                    responseFailure: IfcUploadResponseFailure.ContentType);
                            }

                            // The declared length is checked only when it is sent. Without it, as
                            // with chunked responses, the read loop below enforces the same
                            // bounds.
                            if (response.Content.Headers.ContentLength is { } contentLength)
                            {
                                if (contentLength > IfcUploadPolicy.MaxResponseBytes || contentLength == 0)
                                {
                                    throw new IfcUploadException(
                                        IfcUploadFailureKind.InvalidResponse,
                                        httpStatusCode: null,
                                        responseFailure: contentLength == 0
                                            ? IfcUploadResponseFailure.EmptyBody
                                            : IfcUploadResponseFailure.BodyTooLarge);
                                }
                            }

                            Stream responseStream;
                            try
                            {
                                responseStream = await StreamCompatibility
                                    .OpenResponseStreamAsync(response.Content, operationCts.Token)
                                    .ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                // A caller-owned cancellation observed while opening/reading the body
                                // is terminal; it must not collapse into a retryable transport failure.
                                throw new OperationCanceledException(cancellationToken);
                            }
                            catch (OperationCanceledException) when (totalTimeoutCts.IsCancellationRequested)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Timeout);
                            }
                            catch (HttpRequestException)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Transport);
                            }
                            catch (IOException)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Transport);
                            }

                            using var contentStream = responseStream;

                            // The buffer is one byte larger than the 16384-byte limit, so an
                            // oversized body is detected without reading the rest: 16385 bytes
                            // read means too large.
                            var buffer = new byte[IfcUploadPolicy.MaxResponseBytes + 1];
                            var totalBytesRead = 0;
                            try
                            {
                                // Stops at end of stream or when the buffer is full, so at most
                                // 16385 bytes are ever read, whatever the server sends.
                                while (totalBytesRead < buffer.Length)
                                {
                                    var bytesRead = await StreamCompatibility.ReadAsync(
                                            contentStream,
                                            buffer,
                                            totalBytesRead,
                                            buffer.Length - totalBytesRead,
                                            operationCts.Token)
                                        .ConfigureAwait(false);
                                    if (bytesRead == 0)
                                    {
                                        break;
                                    }

                                    totalBytesRead += bytesRead;
                                }
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                throw new OperationCanceledException(cancellationToken);
                            }
                            catch (OperationCanceledException) when (totalTimeoutCts.IsCancellationRequested)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Timeout);
                            }
                            catch (HttpRequestException)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Transport);
                            }
                            catch (IOException)
                            {
                                throw new IfcUploadException(IfcUploadFailureKind.Transport);
                            }

                            // Repeats the bounds on the bytes actually received, since
                            // Content-Length may be absent. Anything from 1 to 16384 bytes passes.
                            if (totalBytesRead == 0 || totalBytesRead > IfcUploadPolicy.MaxResponseBytes)
                            {
                                throw new IfcUploadException(
                                    IfcUploadFailureKind.InvalidResponse,
                                    httpStatusCode: null,
                                    responseFailure: totalBytesRead == 0
                                        ? IfcUploadResponseFailure.EmptyBody
                                        : IfcUploadResponseFailure.BodyTooLarge);
                            }

                            // Only the counted bytes are parsed, never the spare byte or the
                            // unused buffer tail.
                            return ParseResponse(buffer, totalBytesRead);
                        }
                    }
                    finally
                    {
                        transport?.Dispose();
                    }
                }
                finally
                {
                    totalTimeoutCts?.Dispose();
                }
            }
        }

        /// <summary>
        /// Wraps parsing in an optional host-supplied scope. A factory that throws or returns null
        /// becomes Configuration, and the original exception is hidden.
        /// </summary>
        private IfcUploadResult ParseResponse(byte[] buffer, int count)
        {
            IDisposable responseParsingScope = null;
            if (_responseParsingScopeFactory != null)
            {
                try
                {
                    responseParsingScope = _responseParsingScopeFactory();
                    if (responseParsingScope is null)
                    {
                        throw new InvalidOperationException();
                    }
                }
                catch
                {
                    throw new IfcUploadException(IfcUploadFailureKind.Configuration);
                }
            }

            // Records whether parsing finished. A failing scope disposal then replaces a
            // successful result with Configuration, but never hides a parse failure.
            var parseSucceeded = false;
            try
            {
                var result = ParseResponseCore(buffer, count);
                parseSucceeded = true;
                return result;
            }
            finally
            {
                if (responseParsingScope != null)
                {
                    try
                    {
                        responseParsingScope.Dispose();
                    }
                    catch
                    {
                        if (parseSucceeded)
                        {
                            throw new IfcUploadException(IfcUploadFailureKind.Configuration);
                        }

                        // Preserve the terminal parser failure; never expose cleanup details.
                    }
                }
            }
        }

        /// <summary>
        /// NoInlining keeps the parse as its own call frame between scope creation and disposal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IfcUploadResult ParseResponseCore(byte[] buffer, int count)
        {
            // The platform origin is passed with the bytes for use by response validation.
            return IfcUploadPolicy.ParseResponse(
                new ReadOnlyMemory<byte>(buffer, 0, count),
                _platformOrigin);
        }

        /// <summary>
        /// One send attempt. Each call reopens the file and builds a new request, so every retry
        /// sends the whole file from the start.
        /// </summary>
        private async Task<HttpResponseMessage> SendAttemptAsync(
            HttpClient http,
            string filePath,
            string bearerToken,
            TimeSpan remainingBudget,
            CancellationToken operationToken,
            CancellationToken callerToken,
            CancellationToken totalTimeoutToken)
        {
            // A retry that would start after the budget is spent fails as Timeout without sending
            // anything.
            if (remainingBudget <= TimeSpan.Zero || totalTimeoutToken.IsCancellationRequested)
            {
                throw new IfcUploadException(IfcUploadFailureKind.Timeout);
            }

            var attemptBudget = remainingBudget < _sendAttemptTimeout
                ? remainingBudget
                : _sendAttemptTimeout;

            // FileShare.Read here is compatible with the read-only probe still open in
            // UploadAsync.
            using var attemptStream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            using var streamContent = new StreamContent(attemptStream);
            // The part is labelled octet-stream for both .ifc and .ifczip files.
            streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var multipart = new MultipartFormDataContent();
            // Only the file name is sent, never the directory part of the local path.
            multipart.Add(streamContent, FilePartName, Path.GetFileName(filePath));

            using var request = new HttpRequestMessage(HttpMethod.Post, _uploadEndpoint);
            // Attached to every attempt, using the token validated once per upload.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            request.Content = multipart;

            // A separate source for the per-attempt limit lets the filters below recognise this
            // timeout as distinct from the caller and deadline cancellations.
            using var attemptTimeoutCts = new CancellationTokenSource();
            attemptTimeoutCts.CancelAfter(attemptBudget);
            using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(
                operationToken,
                attemptTimeoutCts.Token);

            try
            {
                var response = await http.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        sendCts.Token)
                    .ConfigureAwait(false);

                if (sendCts.IsCancellationRequested)
                {
                    // A late transport-loop response must not bypass the non-reentrant adapter state.
                    response.Dispose();
                    // This cancellation goes through the same filters as a send-time cancellation:
                    // caller first, then deadline, then attempt timeout.
                    sendCts.Token.ThrowIfCancellationRequested();
                }

                return response;
            }
            catch (Exception) when (callerToken.IsCancellationRequested)
            {
                // The caller's cancellation is authoritative. This covers both TaskCanceledException,
                // which derives from OperationCanceledException, and raw transport cancellation faults.
                throw new OperationCanceledException(callerToken);
            }
            catch (Exception) when (totalTimeoutToken.IsCancellationRequested)
            {
                // The overall upload deadline must not re-enter the retry policy. HttpClient can
                // translate its internal linked send token into TaskCanceledException on net48, and
                // the transport-loop completion or pipeline outer linked token may not be raw
                // OperationCanceledException. Reclassification happens only after caller cancellation
                // has been excluded, so per-send cancellation remains retryable.
                throw new OperationCanceledException(totalTimeoutToken);
            }
            catch (Exception) when (attemptTimeoutCts.IsCancellationRequested)
            {
                // Reached only when neither the caller nor the deadline cancelled. This is the
                // per-attempt timeout that stays open to retry.
                throw new IfcUploadAttemptTimeoutException();
            }
            catch (IOException)
            {
                throw new IfcUploadException(IfcUploadFailureKind.Transport);
            }
            // Any other exception propagates unchanged (not wrapped)
        }

        /// <summary>
        /// Releases all resources used by this uploader.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // Set before disposal so repeated calls release the transport factory only once.
            _isDisposed = true;

            _transportFactory.Dispose();
        }
    }
}
