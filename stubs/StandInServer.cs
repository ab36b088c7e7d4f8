// Stand-in for the Ralvozo Upload Manager (HTTPS JSON API) and the UUA tus server, which can't be
// reached here. Written from the calls that src/ makes; state lives in memory, and the backend steps
// (av-scanning, clean, testing, tested) are simulated, with the testing step reading every ZIP entry.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralvozo.StandIn;

public static class StandInServer
{
    /// <summary>
    /// Listens on 127.0.0.1:port (0 picks a free port) with a new self-signed certificate for
    /// localhost and 127.0.0.1, whose PEM is written to certificatePath for SSL_CERT_FILE. Each
    /// backend step after the last byte takes one step.
    /// </summary>
    public static WebApplication Build(int port, string certificatePath, TimeSpan step)
    {
        var certificate = CreateCertificate();
        File.WriteAllText(certificatePath, certificate.ExportCertificatePem());
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var uploads = new ConcurrentDictionary<string, Upload>();

        // Upload Manager calls need an API token; tus calls are checked against the upload's token.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/tus")
                || context.Request.Headers.Authorization.ToString().StartsWith("Bearer arc_api_", StringComparison.Ordinal))
                await next(context);
            else context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        });

        app.MapPost("/v1/tus/session", (SessionRequest request) =>
        {
            var upload = new Upload(request.projectId, request.id, request.filename, request.size);
            return uploads.TryAdd(request.id, upload)
                ? Results.Ok(upload.Session())
                : Results.Conflict(new { message = "An upload with this ID exists" });
        });
        app.MapGet("/upload/{id}", (string id) =>
            uploads.TryGetValue(id, out var upload) ? Results.Ok(upload.Record()) : Results.NotFound());
        app.MapPost("/v1/tus/session/{id}/renew", (string id) =>
        {
            if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound();
            upload.Token = NewToken();
            return Results.Ok(upload.Session());
        });
        app.MapPost("/v1/tus/session/{id}/resumed", (string id) =>
            uploads.ContainsKey(id) ? Results.NoContent() : Results.NotFound());
        app.MapPatch("/v1/release/{id}", (string id) =>
        {
            if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound();
            if (upload.Status is not ("tested" or "test-bypassed"))
                return Results.Conflict(new { message = "Release needs status tested or test-bypassed" });
            upload.Status = "releasing";
            _ = Task.Delay(step).ContinueWith(_ => upload.Status = "released");
            return Results.NoContent();
        });

        app.MapPost("/tus/files/", (HttpRequest request) =>
        {
            var token = request.Headers["X-Tus-Token"].ToString();
            var upload = uploads.Values.FirstOrDefault(u => u.Token == token);
            if (upload is null) return Results.Unauthorized();
            if (request.Headers["Upload-Length"] != upload.Size.ToString() || !request.Headers.ContainsKey("Upload-Metadata"))
                return Results.BadRequest();
            upload.Created = true;
            return Results.Created("/tus/files/" + upload.Id, null);
        });
        // A tus 1.0 HEAD response also carries Cache-Control: no-store. This stub sets only
        // Upload-Length and Upload-Offset.
        app.MapMethods("/tus/files/{id}", ["HEAD"], (string id, HttpContext context) =>
        {
            if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound();
            if (context.Request.Headers["X-Tus-Token"] != upload.Token) return Results.Unauthorized();
            if (!upload.Created) return Results.NotFound();
            context.Response.Headers["Upload-Length"] = upload.Size.ToString();
            context.Response.Headers["Upload-Offset"] = upload.Data.Length.ToString();
            return Results.Ok();
        });
        // Unlike a tus 1.0 server, this stub does not check that the PATCH Content-Type is
        // application/offset+octet-stream (a tus server answers 415 otherwise). Like the other tus
        // routes here, it sends no Tus-Resumable header, which tus 1.0 puts on every response
        // except OPTIONS.
        app.MapPatch("/tus/files/{id}", async (string id, HttpContext context) =>
        {
            if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound();
            if (context.Request.Headers["X-Tus-Token"] != upload.Token) return Results.Unauthorized();
            if (!upload.Created) return Results.NotFound();
            if (context.Request.Headers["Upload-Offset"] != upload.Data.Length.ToString()) return Results.Conflict();
            await context.Request.Body.CopyToAsync(upload.Data);
            upload.Status = "uploading";
            if (upload.Data.Length == upload.Size)
            {
                upload.Status = "uploaded";
                _ = Task.Run(() => upload.RunBackendAsync(step));
            }
            context.Response.Headers["Upload-Offset"] = upload.Data.Length.ToString();
            return Results.NoContent();
        });
        return app;
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private sealed record SessionRequest(string projectId, string id, string filename, long size);

    private sealed class Upload(string projectId, string id, string filename, long size)
    {
        public string Id => id;
        public long Size => size;
        public string Token = NewToken();
        public string Status = "created";
        public string Reason = "";
        public bool Created;
        public readonly MemoryStream Data = new();

        public object Session() => new { uploadId = id, token = Token, expiresAt = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds() };

        public object Record() => new
        {
            ProjectId = projectId, S3Key = id + "/" + filename, Status,
            Tus = new { protocol = "tus", size, filename, state = Data.Length == size ? "complete" : "open", reason = Reason }
        };

        public async Task RunBackendAsync(TimeSpan step)
        {
            foreach (var next in new[] { "av-scanning", "clean", "testing" })
            {
                await Task.Delay(step);
                Status = next;
            }
            await Task.Delay(step);
            Reason = TestPackage(Data.ToArray());
            Status = Reason.Length == 0 ? "tested" : "test-failed";
        }

        /// <summary>Reads every entry to its end and checks its CRC-32; returns why the package fails, or "".</summary>
        private static string TestPackage(byte[] package)
        {
            string entryName = "";
            try
            {
                using var archive = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
                foreach (var entry in archive.Entries)
                {
                    entryName = entry.FullName;
                    var crc = new Crc32();
                    using (var stream = entry.Open()) crc.Append(stream);
                    if (crc.GetCurrentHashAsUInt32() != entry.Crc32) return entryName + ": CRC mismatch";
                }
                return "";
            }
            catch (InvalidDataException ex) { return $"{entryName}: {ex.Message}"; }
        }
    }
}
