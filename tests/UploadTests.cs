/*
 * Runs whole upload jobs against the in-process StandInServer, which is built once with 200 ms
 * backend steps. Jobs run either through CliTests.RunAsync or by constructing UploadClient
 * directly with a line callback and Intercept handlers. Intercept wraps a real HttpClientHandler
 * and hands each request to a lambda together with a send continuation, so a test can change a
 * request, replace or fake a response, or cancel mid-transfer. Going by which requests each
 * handler sees, UploadClient's third argument carries the Upload Manager calls (session, renew)
 * and uploadHandler the tus calls. The scenarios cover resume, release, a corrupt entry, a lost
 * creation response, token renewal, retry classification and offset checks.
 */
using System.Net;
using System.Security.Cryptography;
using Ralvozo.StandIn;
using Ralvozo.Upload.Cli;
using Xunit;

namespace Ralvozo.Upload.Tests;

/// <summary>Upload jobs against the stand-in in stubs/, started once on a free loopback port.</summary>
public class UploadTests
{
    /// <summary>
    /// Lazy over a Task starts the server only once for the whole class. Port 0 lets Kestrel pick a
    /// free port, and app.Urls.Single() reads the bound URL only after StartAsync. Four 200 ms
    /// backend steps put "tested" about 800 ms after the last byte.
    /// </summary>
    private static readonly Lazy<Task<string>> StandIn = new(async () =>
    {
        // test.runsettings points SSL_CERT_FILE at this file.
        var app = StandInServer.Build(0, Path.Combine(AppContext.BaseDirectory, "stand-in.pem"), TimeSpan.FromMilliseconds(200));
        await app.StartAsync();
        return app.Urls.Single();
    });
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp directory, and
    /// WriteZip's fixed "Game.zip" name never hits an existing file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private static async Task<string[]> ArgsAsync(string zip, params string[] extra)
    {
        var url = await StandIn.Value;
        return ["--project-id", "6f1d2c3b-4a5e-4f60-8a7b-9c0d1e2f3a4b", "--file", zip, "--token", "arc_api_test-token",
            "--manager-url", url, "--upload-url", url, "--retry-timeout", "10", "--timeout", "60", .. extra];
    }

    /// <summary>
    /// Random bytes for a 3 MiB entry, plus ZIP headers, make the file slightly over 3 MiB. With
    /// --chunk-mib 1 that is three full PATCHes and a short fourth one.
    /// </summary>
    private string Package() => CliTests.WriteZip(_dir, "Game.zip", ("Game/Content.pak", RandomNumberGenerator.GetBytes(3 * PackageValidation.MiB)));

    [Fact]
    public async Task NewUploadSendsChunksAndWaitsForBackendTests()
    {
        var (code, output, error) = await CliTests.RunAsync(await ArgsAsync(Package(), "--chunk-mib", "1"));
        Assert.True(code == 0, error);
        Assert.Contains("Transfer: 100.0%", output);
        // The trailing newline pins the end of the line, so "Backend tests succeeded; release
        // requested." from a release job would not match.
        Assert.Contains("Backend tests succeeded.\n", output);
        Assert.Contains(" is ready.", output);
    }

    [Fact]
    public async Task InterruptedUploadResumesFromServerOffset()
    {
        var args = await ArgsAsync(Package(), "--chunk-mib", "1");
        using var stop = new CancellationTokenSource();
        int patches = 0;
        string? id = null;
        // Cancelling only after the second PATCH response has arrived leaves the server holding
        // exactly 2 × 1,048,576 = 2,097,152 bytes.
        var stopAfterTwoChunks = new Intercept(async (request, send) =>
        {
            var response = await send();
            if (request.Method == HttpMethod.Patch && ++patches == 2) stop.Cancel();
            return response;
        });
        // The callback keeps the first "Upload ID: " line, and [11..] drops that 11-character
        // prefix. ??= stops later lines from overwriting it.
        using (var client = new UploadClient(CliArguments.Parse(args), line => id ??= line.StartsWith("Upload ID: ") ? line[11..] : null, uploadHandler: stopAfterTwoChunks))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.RunAsync(stop.Token));

        // A fresh run with --resume-upload-id asks the server for its offset, so progress starts
        // at 2,097,152 of the slightly-over-3-MiB file, printed as 66.7%.
        var (code, output, error) = await CliTests.RunAsync([.. args, "--resume-upload-id", id!]);
        Assert.True(code == 0, error);
        Assert.Contains("Transfer: 66.7% (2,097,152/", output);
        Assert.Contains("Backend tests succeeded.", output);

        (code, output, _) = await CliTests.RunAsync([.. args, "--resume-upload-id", id!]);
        Assert.Equal(0, code);
        Assert.Contains("Upload already stored/processing", output);
        Assert.DoesNotContain("Transfer:", output);
    }

    [Fact]
    public async Task ReleaseWaitsForTestsAndRequestsRelease()
    {
        var (code, output, error) = await CliTests.RunAsync(await ArgsAsync(Package(), "--release"));
        Assert.True(code == 0, error);
        Assert.Contains("Release requested; distribution proceeds asynchronously", output);
        Assert.Contains("Backend tests succeeded; release requested.", output);
        Assert.Contains(" is ready on project default branch.", output);
    }

    [Fact]
    public async Task CorruptEntryEndsInTestFailed()
    {
        var zip = CliTests.WriteZip(_dir, "Corrupt.zip", ("Game/Content.pak", Enumerable.Repeat((byte)'A', 5000).ToArray()));
        var bytes = File.ReadAllBytes(zip);
        bytes[bytes.AsSpan().IndexOf("AAAA"u8) + 100] = (byte)'B';
        File.WriteAllBytes(zip, bytes);

        var (code, _, error) = await CliTests.RunAsync(await ArgsAsync(zip));
        Assert.Equal(1, code);
        Assert.Contains("Backend reported failed status: test-failed (reason: Game/Content.pak: CRC mismatch)", error);
    }

    [Fact]
    public async Task SessionConflictAfterLostResponseReconciles()
    {
        var lost = false;
        var loseFirstCreation = new Intercept(async (request, send) =>
        {
            var response = await send();
            if (lost || request.RequestUri!.AbsolutePath != "/v1/tus/session") return response;
            lost = true;
            // The real response is replaced, so it is disposed here.
            response.Dispose();
            return new HttpResponseMessage(HttpStatusCode.BadGateway);
        });
        var lines = new List<string>();
        using var client = new UploadClient(CliArguments.Parse(await ArgsAsync(Package())), lines.Add, loseFirstCreation);
        var id = await client.RunAsync(CancellationToken.None);
        Assert.Contains("Creation acknowledgement uncertain; reconciling existing upload", lines);
        Assert.Contains(lines, line => line.StartsWith("Upload stored") && line.EndsWith(id));
    }

    [Fact]
    public async Task TusUnauthorizedRenewsTokenOnlyOnce()
    {
        var args = await ArgsAsync(Package());
        // In pass one, only the first tus request carries a stale token, so one renewal lets the
        // job finish. In pass two, every tus request is stale, the single renewal does not help,
        // and the job fails with HTTP 401. Both passes expect exactly one renewal.
        foreach (var alwaysRejected in new[] { false, true })
        {
            int renewals = 0, tusRequests = 0;
            var countRenewals = new Intercept((request, send) =>
            {
                if (request.RequestUri!.AbsolutePath.EndsWith("/renew")) renewals++;
                return send();
            });
            var staleToken = new Intercept((request, send) =>
            {
                if (alwaysRejected || tusRequests++ == 0)
                {
                    request.Headers.Remove("X-Tus-Token");
                    request.Headers.Add("X-Tus-Token", "stale-token-00000000000000");
                }
                return send();
            });
            using var client = new UploadClient(CliArguments.Parse(args), _ => { }, countRenewals, staleToken);
            if (alwaysRejected)
                Assert.Contains("HTTP 401", (await Assert.ThrowsAsync<CliException>(() => client.RunAsync(CancellationToken.None))).Message);
            else await client.RunAsync(CancellationToken.None);
            Assert.Equal(1, renewals);
        }
    }

    [Fact]
    public async Task OnlyTransientHttpFailuresAreRetried()
    {
        var args = await ArgsAsync(Package());
        foreach (var status in new[] { HttpStatusCode.ServiceUnavailable, HttpStatusCode.Found })
        {
            int failures = 0;
            // Only the first Upload Manager call, session creation, is faked, and it never reaches
            // the server. 503 must be retried and logged as restored. For 302, failures staying at
            // 1 proves no second attempt was made.
            var failFirstCall = new Intercept((request, send) =>
                failures++ == 0 ? Task.FromResult(new HttpResponseMessage(status)) : send());
            var lines = new List<string>();
            using var client = new UploadClient(CliArguments.Parse(args), lines.Add, failFirstCall);
            if (status == HttpStatusCode.Found)
            {
                var error = await Assert.ThrowsAsync<CliException>(() => client.RunAsync(CancellationToken.None));
                Assert.Contains("HTTP 302 redirect refused", error.Message);
                Assert.Equal(1, failures);
            }
            else
            {
                await client.RunAsync(CancellationToken.None);
                Assert.Contains("create tus session: connection restored", lines);
            }
        }
    }

    [Fact]
    public async Task PatchOffsetMismatchStopsTransfer()
    {
        var args = await ArgsAsync(Package());
        foreach (var (conflict, message) in new[] { (true, "Tus offset mismatch"), (false, "Tus PATCH returned unexpected offset") })
        {
            var wrongOffset = new Intercept(async (request, send) =>
            {
                if (request.Method != HttpMethod.Patch) return await send();
                if (conflict) return new HttpResponseMessage(HttpStatusCode.Conflict);
                var response = await send();
                response.Headers.Remove("Upload-Offset");
                response.Headers.Add("Upload-Offset", "1");
                return response;
            });
            using var client = new UploadClient(CliArguments.Parse(args), _ => { }, uploadHandler: wrongOffset);
            Assert.Contains(message, (await Assert.ThrowsAsync<CliException>(() => client.RunAsync(CancellationToken.None))).Message);
        }
    }

    /// <summary>
    /// Each test builds its own handler chain. The lambda decides whether and when to call the send
    /// thunk, which forwards through the real HttpClientHandler with the caller's cancellation
    /// token.
    /// </summary>
    private sealed class Intercept(Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>> handle)
        : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => handle(request, () => base.SendAsync(request, ct));
    }
}
