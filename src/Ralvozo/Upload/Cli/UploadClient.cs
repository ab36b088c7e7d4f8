/*
 * Uploads a ZIP package to a tus endpoint after registering it with an upload manager service,
 * then waits for the backend to confirm storage and, if asked, requests a release. RunAsync
 * validates the file, creates or reloads the manager record, obtains a tus session token, and
 * hands off to TransferAsync. TransferAsync finds or creates the tus resource with HEAD or POST
 * and sends the file in sequential PATCH chunks. Two HttpClient instances are kept: one carries
 * the bearer token for manager JSON calls, and the other sends tus requests with a per-session
 * token that is renewed when near expiry or rejected. Most network steps run through
 * RetryTransientAsync, which retries only transient exceptions with capped exponential backoff,
 * and the polling loops extend their deadlines by any outage time it reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Ralvozo.Upload.Cli;

/// <summary>
/// Holds per-run state (the cached tus session and progress timing), so an instance's fields belong
/// to one upload run. RunAsync is the entry point, and WaitForTerminalAsync can be called on its
/// own with an upload ID.
/// </summary>
internal sealed class UploadClient : IDisposable
{
    private readonly CliOptions _options;
    private readonly HttpClient _manager;
    private readonly HttpClient _uua;
    private readonly Action<string> _print;

    /// <summary>
    /// Cached tus token. It is set by CreateSessionReconciledAsync or by renewal, and cleared to
    /// null after a first 401/403 so that the next attempt fetches a new one.
    /// </summary>
    private TusSession? _session;
    /// <summary>
    /// Milliseconds on _speedTimer's clock at which the last progress line was printed, used to
    /// throttle output to about once a second.
    /// </summary>
    private long _lastProgressTimestamp;
    /// <summary>
    /// Offset at which this run's PATCH loop began, so the reported speed counts only bytes sent by
    /// this process and not bytes an earlier run already stored.
    /// </summary>
    private long _transferStartOffset;
    private readonly Stopwatch _speedTimer = Stopwatch.StartNew();
    /// <summary>
    /// Statuses meaning the bytes are already in storage, so no transfer is needed. Some names also
    /// appear in FailedStatuses (infected, av-scanning-failed, test-failed, release-failed). Both
    /// places that read this set check FailedStatuses first, so those names count as failures.
    /// </summary>
    private static readonly HashSet<string> StoredStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "uploaded","av-scanning","av-scanning-failed","clean","infected",
        "testing","tested","test-bypassed","test-failed","releasing","released","release-failed"
    };
    /// <summary>
    /// Any of these ends the run with an error, whether it is seen on the initial record, while
    /// waiting for storage, during terminal polling or before release.
    /// </summary>
    private static readonly HashSet<string> FailedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "error","failed","infected","av-scanning-failed","test-failed","missing","deleted",
        "release-failed","stale"
    };
    /// <summary>
    /// HTTP statuses that EnsureSuccessAsync raises as transient: 408, 425, 500, 502, 503 and 504.
    /// Every other failing code is raised as non-transient.
    /// </summary>
    private static readonly HashSet<HttpStatusCode> Retryable =
    [
        HttpStatusCode.RequestTimeout, (HttpStatusCode)425, HttpStatusCode.InternalServerError,
        HttpStatusCode.BadGateway, HttpStatusCode.ServiceUnavailable, HttpStatusCode.GatewayTimeout
    ];

    /// <summary>
    /// The optional handlers replace the default HttpClientHandler for each client, so tests or
    /// callers can supply their own transport. print defaults to Console.WriteLine.
    /// </summary>
    internal UploadClient(CliOptions options, Action<string>? print = null,
        HttpMessageHandler? managerHandler = null, HttpMessageHandler? uploadHandler = null)
    {
        _options = options;
        _print = print ?? Console.WriteLine;
        _manager = NewClient(managerHandler);
        // Only the manager client carries the bearer token. Tus calls authenticate with the
        // session token header added in TusRequestAsync, so the bearer token is not sent to the
        // upload host.
        _manager.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.Token);
        _uua = NewClient(uploadHandler);
    }

    private static HttpClient NewClient(HttpMessageHandler? handler)
    {
        var client = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false, // tus URLs and bearer tokens must never be replayed cross-origin
            UseCookies = false
        })
        {
            // The timeout is infinite because each request sets its own budget with a linked
            // CancellationTokenSource: 30 s for manager calls and most tus calls, and 180 s for
            // PATCH.
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ralvozo-upload/4.0-tus");
        return client;
    }

    /// <summary>
    /// Disposes both clients. This also disposes their handlers, including any injected ones.
    /// </summary>
    public void Dispose()
    {
        _manager.Dispose();
        _uua.Dispose();
    }

    internal async Task<string> RunAsync(CancellationToken ct)
    {
        // Validate returns the size that every later check compares against. The last-write time
        // captured here is rechecked when TransferAsync opens the file, so an edit made in between
        // aborts the run.
        long size = PackageValidation.Validate(_options.FilePath);
        string filename = Path.GetFileName(_options.FilePath);
        // Without a resume ID, a fresh hyphenated GUID becomes the upload ID used in the S3 key,
        // the manager paths and the tus URL.
        string id = _options.ResumeUploadId ?? Guid.NewGuid().ToString("D");
        var initialModification = File.GetLastWriteTimeUtc(_options.FilePath);
        _print($"Upload ID: {id}");
        _print($"Package: {filename} ({size:N0} bytes); tus PATCH size {_options.ChunkMiB} MiB");

        JsonElement record;
        // A resume only reads the existing record. A new upload first creates the tus session on
        // the manager, then reads the record back to confirm the manager stored what was sent.
        if (_options.ResumeUploadId is not null)
        {
            record = await RetryTransientAsync(() => GetUploadAsync(id, ct), "check existing upload", ct);
            ValidateRecord(record, id, filename, size);
        }
        else
        {
            await CreateSessionReconciledAsync(id, filename, size, ct);
            record = await RetryTransientAsync(() => GetUploadAsync(id, ct), "verify upload record", ct);
            ValidateRecord(record, id, filename, size);
        }

        // A missing or non-string Status becomes an empty string. That value is in neither set, so
        // it leads to a transfer attempt.
        string status = Prop(record, "Status").ToLowerInvariant();
        if (FailedStatuses.Contains(status))
            throw new CliException("Upload has failed backend status: " + status + BackendReason(record), false);

        // Any status outside both sets means bytes may still be missing, so the transfer runs and
        // storage is then awaited.
        if (!StoredStatuses.Contains(status))
        {
            // A new uploader session gets its tus URL/token from a fresh, empty upload. Once
            // that file has any bytes, it is strictly a resume: use only the renewal endpoint.
            _session ??= await RetryTransientAsync(() => RenewAsync(id, ct), "renew tus session", ct);
            // explicitlyResumed follows whether the user gave a resume ID. When it is set,
            // FindOrCreateAsync refuses to create a new tus file or to resume an empty one.
            await TransferAsync(id, size, initialModification,
                explicitlyResumed: _options.ResumeUploadId is not null, ct);
            _print("File safely received by Ralvozo staging. The client may now disconnect.");
            _print("Waiting for MinIO storage verification...");
            status = await WaitForStorageAsync(id, ct);
        }
        else _print($"Upload already stored/processing (status: {status})");

        _print($"Upload stored (status: {status}); upload ID: {id}");
        // Release starts from whichever status this path produced: the stored status returned by
        // WaitForStorageAsync, or the one already on the record.
        if (_options.Release) await ReleaseAsync(id, status, ct);
        return id;
    }

    /// <summary>
    /// Appends the backend's Tus.reason text to error messages. A missing Tus object or an empty
    /// reason adds nothing.
    /// </summary>
    private static string BackendReason(JsonElement record)
    {
        return record.TryGetProperty("Tus", out var tus) && Prop(tus, "reason").Length > 0
            ? $" (reason: {Prop(tus, "reason")})" : "";
    }

    /// <summary>
    /// Returns an empty string when obj is not an object, the property is absent, or the value is
    /// not a JSON string. For example, a numeric Status of 3 reads as "".
    /// </summary>
    private static string Prop(JsonElement obj, string field)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";
    }

    /// <summary>
    /// Returns null unless the property is a JSON number that fits in a long, so 1.5 or 1e30 yield
    /// null. A comparison such as NumberProp(...) != size then counts as a mismatch.
    /// </summary>
    private static long? NumberProp(JsonElement obj, string field)
    {
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(field, out var v)
               && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    }

    private Uri ManagerUrl(string path) => new(_options.ManagerBase, path);
    /// <summary>
    /// EscapeDataString keeps the ID as a single path segment. CreateTusAsync compares the server's
    /// Location against this same path.
    /// </summary>
    private Uri TusUrl(string id) => new(_options.UploadBase, "tus/files/" + Uri.EscapeDataString(id));
    private Uri TusCreationUrl => new(_options.UploadBase, "tus/files/");

    /// <summary>
    /// Rejects a record from another project or another file. The S3Key must be exactly
    /// id/filename, so ID abc with pkg.zip gives abc/pkg.zip. The Tus object must also declare
    /// protocol tus with the same size and filename.
    /// </summary>
    private void ValidateRecord(JsonElement record, string id, string filename, long size)
    {
        if (Prop(record, "ProjectId") != _options.ProjectId || Prop(record, "S3Key") != id + "/" + filename)
            throw new CliException("Upload record does not match project ID or ZIP filename");
        if (!record.TryGetProperty("Tus", out var tus) || Prop(tus, "protocol") != "tus"
            || NumberProp(tus, "size") != size || Prop(tus, "filename") != filename)
            throw new CliException("This record is not a matching tus upload. Legacy chunk uploads cannot resume via tus.");
    }

    /// <summary>
    /// Sends one manager request with a 30-second budget linked to ct and returns the top-level
    /// JSON object. A 204 returns default(JsonElement), whose kind is Undefined, so Prop and
    /// NumberProp read it as empty. The catch filter lets the caller's own cancellation propagate
    /// unchanged, while the local timeout becomes a transient error.
    /// </summary>
    private async Task<JsonElement> ManagerJsonAsync(HttpMethod method, string path, object? payload, CancellationToken ct)
    {
        string action = $"Upload Manager {method.Method} {path}";
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var request = new HttpRequestMessage(method, ManagerUrl(path));
            if (payload is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // ResponseHeadersRead returns before the body arrives, so the body read below still
            // runs under the same timeout token.
            using var response = await _manager.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            await EnsureSuccessAsync(response, action, timeout.Token);
            if (response.StatusCode == HttpStatusCode.NoContent) return default;
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var json = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
            // Clone copies the root out of the JsonDocument, which is disposed when this method
            // returns. A top-level array or scalar is rejected.
            return json.RootElement.ValueKind == JsonValueKind.Object
                ? json.RootElement.Clone()
                : throw new CliException($"{action}: unexpected JSON document", true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new CliException($"{action}: timed out", true); }
        catch (HttpRequestException) { throw new CliException($"{action}: network failure", true); }
        catch (IOException) { throw new CliException($"{action}: interrupted response", true); }
        catch (JsonException) { throw new CliException($"{action}: invalid JSON response", true); }
    }

    /// <summary>
    /// Turns a non-success response into a CliException. A 3xx is refused outright because
    /// redirects are not followed. Otherwise the body's message or error field is added, with the
    /// bearer token replaced by [REDACTED] and the text cut to 180 characters. An unreadable or
    /// non-JSON body leaves the detail empty. The HTTP code stays on the exception, which
    /// CreateSessionReconciledAsync uses to spot 409.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage res, string action, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        var code = (int)res.StatusCode;
        if (code is >= 300 and < 400) throw new CliException($"{action}: HTTP {code} redirect refused", httpStatus: code);
        string detail = "";
        try
        {
            string body = await res.Content.ReadAsStringAsync(ct);
            if (body.Length > 0)
            {
                using var json = JsonDocument.Parse(body);
                detail = Prop(json.RootElement, "message");
                if (detail.Length == 0) detail = Prop(json.RootElement, "error");
                detail = detail.Replace(_options.Token, "[REDACTED]", StringComparison.Ordinal);
                if (detail.Length > 180) detail = detail[..180];
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        throw new CliException($"{action}: HTTP {code}{(detail.Length > 0 ? ": " + detail : "")}",
            Retryable.Contains(res.StatusCode), code);
    }

    private Task<JsonElement> GetUploadAsync(string id, CancellationToken ct)
        => ManagerJsonAsync(HttpMethod.Get, "upload/" + id, null, ct);

    /// <summary>
    /// Accepts a session only if it names the expected upload, has a token of at least 20
    /// characters, and has an expiresAt in Unix seconds that lies in the future. A missing
    /// expiresAt becomes 0 and fails.
    /// </summary>
    private static TusSession ParseSession(JsonElement json, string expectedId)
    {
        string uploadId = Prop(json, "uploadId");
        string token = Prop(json, "token");
        long expires = NumberProp(json, "expiresAt") ?? 0;
        if (uploadId != expectedId || token.Length < 20
            || expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new CliException("Upload Manager returned an invalid tus session");
        return new TusSession(uploadId, token, expires);
    }

    /// <summary>
    /// Renews the tus token for an existing upload. It is used for resumes, for 409 reconciliation,
    /// and whenever the cached token is near expiry or was rejected.
    /// </summary>
    private async Task<TusSession> RenewAsync(string id, CancellationToken ct)
        => ParseSession(await ManagerJsonAsync(HttpMethod.Post, "v1/tus/session/" + id + "/renew", null, ct), id);

    /// <summary>
    /// Creates the manager record and tus session in one POST, retried on transient failure. A 409
    /// is treated as the record already existing: the stored record is checked to be this same
    /// upload, and its session is renewed instead of failing.
    /// </summary>
    private async Task CreateSessionReconciledAsync(string id, string filename, long size, CancellationToken ct)
    {
        _session = await RetryTransientAsync(async () =>
        {
            try
            {
                return ParseSession(await ManagerJsonAsync(HttpMethod.Post, "v1/tus/session",
                    new { projectId = _options.ProjectId, id, filename, size }, ct), id);
            }
            catch (CliException ex) when (ex.HttpStatus == 409)
            {
                _print("Creation acknowledgement uncertain; reconciling existing upload");
                var existing = await GetUploadAsync(id, ct);
                ValidateRecord(existing, id, filename, size);
                return await RenewAsync(id, ct);
            }
        }, "create tus session", ct);
    }

    /// <summary>
    /// Reuses the cached session only for the same upload ID and only while more than 60 s remain.
    /// With now = 1000, an ExpiresAt of 1061 is reused but 1060 triggers renewal, so a token does
    /// not expire mid-request.
    /// </summary>
    private async Task<TusSession> ValidSessionAsync(string id, CancellationToken ct)
    {
        if (_session?.UploadId == id && _session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60)
            return _session;
        _session = await RetryTransientAsync(() => RenewAsync(id, ct), "renew tus token", ct);
        return _session;
    }

    /// <summary>
    /// Sends one tus request with the session token and protocol headers. A first 401 or 403 drops
    /// the cached session and repeats the request once with a renewed token. On the second pass any
    /// response, including another 401/403, is returned for the caller to check and dispose.
    /// content is a factory because disposing a request also disposes its content, so each pass
    /// needs new content.
    /// </summary>
    private async Task<HttpResponseMessage> TusRequestAsync(
        string id, HttpMethod method, Uri uri, Func<HttpContent?>? content, long? offset,
        CancellationToken ct, long? createSize = null, string? createFilename = null)
    {
        string action = $"UUA {method.Method} {uri.AbsolutePath}";
        for (int authAttempt = 0; authAttempt < 2; authAttempt++)
        {
            var session = await ValidSessionAsync(id, ct);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The PATCH budget must cover one complete chunk at 1 Mbit/s plus headroom. A
            // shorter budget cancels a merely slow connection and turns it into a retry storm.
            timeout.CancelAfter(TimeSpan.FromSeconds(method == HttpMethod.Patch ? 180 : 30));
            try
            {
                using var request = new HttpRequestMessage(method, uri);
                // 1.0.0 is the tus protocol version header expected on tus requests.
                request.Headers.TryAddWithoutValidation("Tus-Resumable", "1.0.0");
                request.Headers.TryAddWithoutValidation("X-Tus-Token", session.Token);
                // Upload-Offset is sent only when the caller supplies one, which here is the PATCH
                // loop. HEAD and creation pass null.
                if (offset is not null) request.Headers.TryAddWithoutValidation("Upload-Offset", offset.Value.ToString(CultureInfo.InvariantCulture));
                if (createSize is not null && createFilename is not null)
                {
                    // filetype remains inside the latest 2048-byte Upload Manager validation window.
                    request.Headers.TryAddWithoutValidation("Upload-Length", createSize.Value.ToString(CultureInfo.InvariantCulture));
                    // Upload-Metadata uses the tus format of key, space and base64 value, with
                    // pairs separated by commas, so the filename may hold any UTF-8 text.
                    request.Headers.TryAddWithoutValidation("Upload-Metadata",
                        "filename " + Convert.ToBase64String(Encoding.UTF8.GetBytes(createFilename))
                        + ",filetype " + Convert.ToBase64String(Encoding.UTF8.GetBytes("application/zip")));
                }
                if (content is not null) request.Content = content();
                var response = await _uua.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if ((response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) && authAttempt == 0)
                {
                    response.Dispose();
                    _session = null;
                    continue;
                }
                return response;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new CliException($"{action}: timed out", true); }
            catch (HttpRequestException) { throw new CliException($"{action}: network failure", true); }
            catch (IOException) { throw new CliException($"{action}: interrupted request", true); }
        }
        throw new CliException($"{action}: authorization failed");
    }

    /// <summary>
    /// Parses the first header value as a non-negative integer. NumberStyles.None rejects signs,
    /// spaces and separators, so "-5" or " 5" yield null, as does an absent header.
    /// </summary>
    private static long? HeaderLong(HttpResponseMessage res, string header)
    {
        if (!res.Headers.TryGetValues(header, out var values)) return null;
        return long.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out long value) ? value : null;
    }

    /// <summary>
    /// Reads the server's offset for this upload. 404 and 410 mean no tus file exists and return
    /// null. Any other answer must report an Upload-Length equal to the local size and an offset
    /// from 0 to size inclusive.
    /// </summary>
    private async Task<long?> HeadAsync(string id, long size, CancellationToken ct)
    {
        using var res = await TusRequestAsync(id, HttpMethod.Head, TusUrl(id), null, null, ct);
        if (res.StatusCode == HttpStatusCode.NotFound || res.StatusCode == HttpStatusCode.Gone) return null;
        await EnsureSuccessAsync(res, "tus HEAD", ct);
        long? length = HeaderLong(res, "Upload-Length"), offset = HeaderLong(res, "Upload-Offset");
        if (length != size || offset is null || offset < 0 || offset > size)
            throw new CliException("Tus HEAD length/offset mismatch; cannot safely resume");
        return offset;
    }

    /// <summary>
    /// Creates the tus resource with an empty body, passing size and filename so TusRequestAsync
    /// adds Upload-Length and Upload-Metadata. Only 201 is accepted. The Location must resolve to
    /// TusUrl(id)'s path on the upload host, which ties the new resource to the chosen ID.
    /// </summary>
    private async Task CreateTusAsync(string id, long size, string filename, CancellationToken ct)
    {
        using var res = await TusRequestAsync(id, HttpMethod.Post, TusCreationUrl, () => new ByteArrayContent([]),
            null, ct, size, filename);
        if (res.StatusCode != HttpStatusCode.Created)
        {
            // EnsureSuccessAsync throws for error codes. A different success code such as 200
            // passes it and reaches the 201 error below.
            await EnsureSuccessAsync(res, "tus create", ct);
            throw new CliException($"Tus creation returned {(int)res.StatusCode}, expected 201");
        }
        string? location = res.Headers.Location?.ToString();
        if (string.IsNullOrEmpty(location)) throw new CliException("Tus creation missing Location header", true);
        var resolved = new Uri(TusCreationUrl, location);
        if (resolved.AbsolutePath != TusUrl(id).AbsolutePath || (resolved.IsAbsoluteUri && resolved.Host != _options.UploadBase.Host))
            throw new CliException("Tus creation returned an unexpected resource URL");
    }

    /// <summary>
    /// Returns the offset to start sending from: the HEAD offset for an existing file, or 0 after
    /// creating one. An explicit resume never creates a tus file. It also refuses an existing file
    /// at offset 0, since that cannot be told apart from a creation whose response was lost.
    /// </summary>
    private async Task<long> FindOrCreateAsync(string id, long size, string filename, bool explicitResume, CancellationToken ct)
    {
        var head = await RetryTransientAsync(() => HeadAsync(id, size, ct), "inspect tus HEAD", ct);
        if (head is null)
        {
            if (explicitResume) throw new CliException("Upload-Manager has no current tus file/session for this explicit resume attempt; HEAD 404/410 cannot start a second URL");
            await CreateTusAsync(id, size, filename, ct);
            return 0;
        }
        if (explicitResume && head.Value <= 0) throw new CliException("Explicit resume refused: empty tus file may be a lost-creation-response race", true);
        return head.Value;
    }

    /// <summary>
    /// Sends the file from the server's offset to the end in sequential PATCH chunks. It first
    /// reports the attempt and offset to the manager, then opens the file allowing other writers
    /// and deleters. Length and last-write time are rechecked against RunAsync's values, so content
    /// changed after validation is not mixed into the upload.
    /// </summary>
    private async Task TransferAsync(string id, long size, DateTime originalModified, bool explicitlyResumed, CancellationToken ct)
    {
        // New uploads always report the fixed attempt ID create, while each resume run gets a
        // distinct ID.
        string attemptId = _options.ResumeUploadId is null ? "create" : "resume:" + Guid.NewGuid().ToString("D");
        long offset = await FindOrCreateAsync(id, size, Path.GetFileName(_options.FilePath), explicitlyResumed, ct);
        await RetryTransientAsync(() => ManagerJsonAsync(HttpMethod.Post,
            "v1/tus/session/" + id + "/resumed", new { attemptId, offset }, ct), "mark tus session resumed", ct);
        await using var input = File.Open(_options.FilePath, new FileStreamOptions
        {
            Access = FileAccess.Read,
            Share = FileShare.ReadWrite | FileShare.Delete,
            Options = FileOptions.Asynchronous
        });
        if (input.Length != size || File.GetLastWriteTimeUtc(_options.FilePath) != originalModified)
            throw new CliException("Package changed while opening; restart upload with stable content");
        // Reading starts at the server's offset, so bytes already stored are skipped. For example,
        // offset 16,777,216 with 8 MiB chunks resumes at the third chunk.
        input.Position = offset;
        _transferStartOffset = offset;
        _speedTimer.Restart();
        ReportProgress(offset, size, force: true);
        while (offset < size)
        {
            ct.ThrowIfCancellationRequested();
            // The last chunk is shortened to what remains, so a 20 MiB file with 8 MiB chunks
            // sends 8, 8 and 4 MiB.
            int count = (int)Math.Min(_options.ChunkSize, size - offset);
            var data = new byte[count];
            // ReadAsync may return fewer bytes than requested, so the loop keeps filling the
            // buffer. A result of 0 means the file is shorter than the validated size.
            for (int total = 0; total < count;)
            {
                int n = await input.ReadAsync(data.AsMemory(total, count - total), ct);
                if (n <= 0) throw new CliException("File ended before declared upload size");
                total += n;
            }
            // current is a fixed copy of the offset for the retry lambda. data is the same buffer
            // on every retry, so a retried PATCH resends identical bytes at the same offset.
            long current = offset;
            var response = await RetryTransientAsync(() =>
                TusRequestAsync(id, HttpMethod.Patch, TusUrl(id),
                    () => new ByteArrayContent(data)
                    {
                        Headers = { ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/offset+octet-stream") }
                    }, current, ct), "PATCH tus chunk", ct);
            using (response)
            {
                // 409 means the server's offset differs from the local one, and 410 means the
                // resource is gone. Both end the transfer at once.
                if (response.StatusCode == HttpStatusCode.Conflict)
                    throw new CliException("Tus offset mismatch; restart/resume will reconcile with HEAD");
                if (response.StatusCode == HttpStatusCode.Gone) throw new CliException("Upload not found or expired; create a new upload");
                await EnsureSuccessAsync(response, "tus PATCH", ct);
                long? accepted = HeaderLong(response, "Upload-Offset");
                // The server must acknowledge exactly this chunk. Offset 8,388,608 plus 4,194,304
                // bytes must return 12,582,912, and a missing or different header ends the
                // transfer.
                if (accepted != offset + count) throw new CliException("Tus PATCH returned unexpected offset");
                offset = accepted.Value;
                ReportProgress(offset, size);
            }
        }
    }

    /// <summary>
    /// Prints progress at most once per second, except when forced or at completion. The rate
    /// counts bytes sent since this run's start offset, divided by time since _speedTimer was
    /// restarted, so 50,000,000 bytes in 40 s gives 10.0 Mbit/s. The 0.001 s floor avoids dividing
    /// by zero on the forced first line.
    /// </summary>
    private void ReportProgress(long offset, long size, bool force = false)
    {
        long now = _speedTimer.ElapsedMilliseconds;
        if (!force && now - _lastProgressTimestamp < 1000 && offset != size) return;
        double elapsedSeconds = Math.Max(0.001, now / 1000.0);
        double megabitsPerSecond = (offset - _transferStartOffset) * 8.0 / elapsedSeconds / 1_000_000.0;
        _print($"Transfer: {offset * 100.0 / size:F1}% ({offset:N0}/{size:N0} bytes, " +
               $"average {megabitsPerSecond:F1} Mbit/s)");
        _lastProgressTimestamp = now;
    }

    /// <summary>
    /// Polls the record every 2 seconds until its status is a stored one, then returns that status.
    /// A failed status, or a tus state of invalid or expired, aborts. Each outage that
    /// RetryTransientAsync recovers from is added to the deadline, so manager downtime does not use
    /// up the TimeoutSeconds budget. A line is printed only when the status or tus state changes.
    /// </summary>
    private async Task<string> WaitForStorageAsync(string id, CancellationToken ct)
    {
        var startedAt = DateTimeOffset.UtcNow;
        var until = startedAt.AddSeconds(_options.TimeoutSeconds);
        string previous = "";
        while (DateTimeOffset.UtcNow < until)
        {
            var record = await RetryTransientAsync(() => GetUploadAsync(id, ct), "poll stored status", ct,
                recovered: downtime => until += downtime);
            string status = Prop(record, "Status").ToLowerInvariant();
            string tusState = record.TryGetProperty("Tus", out var tus) ? Prop(tus, "state") : "";
            if (FailedStatuses.Contains(status) || tusState is "invalid" or "expired")
                throw new CliException($"Backend reported failed upload: {status} / {tusState}{BackendReason(record)}");
            if (StoredStatuses.Contains(status)) return status;
            string current = status + " / tus " + tusState;
            if (current != previous) { _print("Backend: " + current); previous = current; }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        throw new CliException("Transfer complete but storage confirmation timed out; inspect upload " + id + ". You may close this CLI; backend transfer continues independently.");
    }

    /// <summary>
    /// Polls until the backend tests pass (tested or test-bypassed) or a release is under way, with
    /// the deadline extended by each outage as in WaitForStorageAsync.
    /// </summary>
    internal async Task<UploadResult> WaitForTerminalAsync(string id, int timeoutSeconds, CancellationToken ct)
    {
        // Unlike WaitForStorageAsync, this loop ignores the tus state and prints a line only when
        // the status itself changes.
        var until = DateTimeOffset.UtcNow.AddSeconds(timeoutSeconds);
        string previous = "";
        while (DateTimeOffset.UtcNow < until)
        {
            var record = await RetryTransientAsync(() => GetUploadAsync(id, ct), "poll backend status", ct,
                recovered: downtime => until += downtime);
            string status = Prop(record, "Status").ToLowerInvariant();
            if (FailedStatuses.Contains(status))
                throw new CliException($"Backend reported failed status: {status}{BackendReason(record)}");
            if (status is "tested" or "test-bypassed" or "releasing" or "released") return new UploadResult(id);
            if (status != previous) { _print("Backend: " + status); previous = status; }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        throw new CliException("Backend tests did not finish before the timeout; inspect upload " + id + ".");
    }

    /// <summary>
    /// Starts from the status RunAsync already has and re-reads the record every 5 seconds while
    /// tests run. It stops when release is under way, the release request succeeds, a failed status
    /// appears, or the timeout passes.
    /// </summary>
    private async Task ReleaseAsync(string id, string initial, CancellationToken ct)
    {
        string status = initial;
        var until = DateTimeOffset.UtcNow.AddSeconds(_options.TimeoutSeconds);
        while (DateTimeOffset.UtcNow < until)
        {
            if (status is "released" or "releasing") { _print("Release already initiated (status: " + status + ")"); return; }
            if (FailedStatuses.Contains(status)) throw new CliException("Cannot release in status: " + status);
            if (status is "tested" or "test-bypassed")
                try
                {
                    // This call has no retry wrapper. An uncertain result is reconciled by
                    // re-reading the status, and the request is sent again on the next pass only
                    // if the status is still tested or test-bypassed.
                    await ManagerJsonAsync(HttpMethod.Patch, "v1/release/" + id, null, ct);
                    _print("Release requested; distribution proceeds asynchronously");
                    return;
                }
                catch (CliException ex) when (ex.IsTransient)
                {
                    _print("Release request response uncertain; checking current status");
                    var afterFailedRequest = await RetryTransientAsync(() => GetUploadAsync(id, ct), "reconcile release", ct,
                        recovered: downtime => until += downtime);
                    status = Prop(afterFailedRequest, "Status").ToLowerInvariant();
                    if (status is "released" or "releasing") return;
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                    continue;
                }
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
            var record = await RetryTransientAsync(() => GetUploadAsync(id, ct), "wait for tests", ct,
                recovered: downtime => until += downtime);
            status = Prop(record, "Status").ToLowerInvariant();
        }
        throw new CliException("Package stored, but testing did not complete before release timeout");
    }

    /// <summary>
    /// Runs the operation until it succeeds, retrying only CliExceptions whose IsTransient is set;
    /// other exceptions and cancellation propagate. The downtime stopwatch starts at the first
    /// failure and is never reset within the call, so RetryTimeoutSeconds bounds the total time
    /// since that failure. On success after failures, recovered receives that downtime.
    /// </summary>
    private async Task<T> RetryTransientAsync<T>(Func<Task<T>> operation, string action, CancellationToken ct,
        Action<TimeSpan>? recovered = null)
    {
        Stopwatch? downtime = null;
        int failures = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var result = await operation();
                if (downtime is not null)
                {
                    recovered?.Invoke(downtime.Elapsed);
                    _print(action + ": connection restored");
                }
                return result;
            }
            catch (CliException ex) when (ex.IsTransient)
            {
                downtime ??= Stopwatch.StartNew();
                failures++;
                if (downtime.Elapsed.TotalSeconds >= _options.RetryTimeoutSeconds)
                    throw new CliException($"{action}: unavailable for {_options.RetryTimeoutSeconds}s: {ex.Message}");
                TimeSpan delay = Backoff(failures);
                // Messages appear on the 1st, 5th, 10th, 15th failure and so on, which keeps long
                // outages from flooding the output.
                if (failures == 1 || failures % 5 == 0)
                    _print($"{action}: transient failure, retrying in {delay.TotalSeconds:0}s");
                await Task.Delay(delay, ct);
            }
        }
    }

    /// <summary>
    /// The delay is 1, 2, 4, 8 and 16 s for attempts 1 to 5, then 30 s from attempt 6 on, because
    /// 2^5 = 32 is capped at 30.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempt - 1, 5))));

    /// <summary>
    /// ExpiresAt is in Unix seconds, as checked by ParseSession and ValidSessionAsync.
    /// </summary>
    private sealed record TusSession(string UploadId, string Token, long ExpiresAt);
    internal sealed record UploadResult(string UploadId);
}
