/*
 * Drives the command-line entry point in-process. RunAsync swaps Console.Out and Console.Error for
 * StringWriters, calls EntryPoint.RunAsync, and returns the exit code with both captured streams,
 * so tests assert on what a user would see. The Console writers are process-wide, so test
 * parallelization is turned off for the whole assembly; otherwise two concurrent runs would
 * capture each other's output. WriteZip builds archives with stored entries and is shared with
 * UploadTests. One test feeds argument and package errors that must fail with exit code 1, and
 * another points both service URLs at a closed port to exercise retrying.
 */
using System.IO.Compression;
using Ralvozo.Upload.Cli;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvozo.Upload.Tests;

public class CliTests
{
    /// <summary>
    /// The value contains "SECRET" so that every error case can assert the token is never echoed,
    /// and its arc_api_ prefix passes the token-format check.
    /// </summary>
    private const string Token = "arc_api_SECRET-token-value";
    private const string Project = "6f1d2c3b-4a5e-4f60-8a7b-9c0d1e2f3a4b";

    /// <summary>Runs the program as Program.Main does and returns its exit code, stdout and stderr.</summary>
    internal static async Task<(int Code, string Out, string Error)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        // The captured text is read only after the awaited run completes, so it holds everything
        // written. The finally block restores the real writers even when the run throws, so later
        // tests do not keep writing into these StringWriters.
        try { return (await EntryPoint.RunAsync(args), stdout.ToString(), stderr.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    /// <summary>
    /// ZipFile.Open in Create mode creates a new file and throws if the path already exists, so
    /// each call needs a fresh name or directory. An entry name ending in "/" becomes a directory
    /// entry, which is how the folders-only fixture is built.
    /// </summary>
    internal static string WriteZip(string directory, string name, params (string Entry, byte[] Data)[] entries)
    {
        var path = Path.Combine(directory, name);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, data) in entries)
        {
            // NoCompression stores the bytes verbatim, so CorruptEntryEndsInTestFailed can find
            // the entry's data in the file and flip one byte of it.
            using var stream = archive.CreateEntry(entry, CompressionLevel.NoCompression).Open();
            stream.Write(data);
        }
        return path;
    }

    [Fact]
    public async Task HelpPrintsUsageAndSucceeds()
    {
        var (code, output, _) = await RunAsync("--help");
        Assert.Equal(0, code);
        Assert.Contains(CliArguments.Help, output);
    }

    [Fact]
    public async Task BadInputFailsBeforeNetworkWithoutEchoingSecrets()
    {
        // The fixtures cover a zero-byte file, a text file named .zip, an archive holding only a
        // folder, a name starting with a dash, and a valid archive with a .tar extension.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var zip = WriteZip(dir, "Game.zip", ("Game/Content.pak", new byte[100]));
        var empty = Path.Combine(dir, "Empty.zip");
        File.WriteAllBytes(empty, []);
        var notZip = Path.Combine(dir, "Broken.zip");
        File.WriteAllText(notZip, "not a zip archive");
        var foldersOnly = WriteZip(dir, "Folders.zip", ("Game/", []));
        File.Copy(zip, Path.Combine(dir, "-bad name.zip"));
        File.Copy(zip, Path.Combine(dir, "Game.tar"));
        string[] Args(string? file = null, string token = Token, string project = Project)
            => ["--project-id", project, "--file", file ?? zip, "--token", token];
        var valid = Args();
        // Each case pairs arguments with a fragment expected on stderr. For the unknown-option
        // cases, the message shows a placeholder instead of the argument, which here embeds the
        // token.
        var cases = new (string[] Args, string Message)[]
        {
            ([.. valid, "--bogus-" + Token], "Unknown option: [unrecognized flag]"),
            ([.. valid, "stray-" + Token], "Unknown option: [unrecognized argument]"),
            ([.. valid, "--release", "--release"], "Duplicate option: --release"),
            ([.. valid, "--env", "naglfar", "--env", "naglfar"], "Duplicate option: --env"),
            ([.. valid, "--env"], "Missing value for --env"),
            (Args(token: "sk_" + Token), "--token must be an Ralvozo API token"),
            (Args(project: "project-1"), "--project-id must be a valid UUID"),
            ([.. valid, "--resume-upload-id", "resume-1"], "--resume-upload-id must be a valid UUID"),
            ([.. valid, "--env", "area51"], "--env must be ragnarok, stormblast or naglfar"),
            ([.. valid, "--chunk-mib", "17"], "--chunk-mib must be between 1 and 16"),
            ([.. valid, "--chunk-mib", "many"], "--chunk-mib must be a number"),
            ([.. valid, "--concurrency", "0"], "Tus is sequential"),
            ([.. valid, "--timeout", "9"], "--timeout must be at least 10 seconds"),
            ([.. valid, "--retry-timeout", "9"], "--retry-timeout must be at least 10 seconds"),
            ([.. valid, "--manager-url", "https://127.0.0.1:1/"], "Use --manager-url and --upload-url together"),
            ([.. valid, "--manager-url", "http://127.0.0.1:1/", "--upload-url", "https://127.0.0.1:1/"], "Service URLs must be HTTPS URLs"),
            (Args(file: Path.Combine(dir, "Missing.zip")), "--file must reference an existing .zip archive"),
            (Args(file: Path.Combine(dir, "Game.tar")), "--file must reference an existing .zip archive"),
            (Args(file: empty), "ZIP package is empty"),
            (Args(file: Path.Combine(dir, "-bad name.zip")), "ZIP filename contains characters not accepted"),
            (Args(file: notZip), "File is not a structurally valid ZIP archive"),
            (Args(file: foldersOnly), "ZIP archive contains no files"),
        };
        // Besides exit code 1, each case checks that "SECRET" appears in neither stream and that
        // no "Upload ID" line was printed, so no upload was started.
        foreach (var (args, message) in cases)
        {
            var (code, output, error) = await RunAsync(args);
            Assert.True(code == 1, $"exit {code} for: {message}");
            Assert.Contains(message, error);
            Assert.DoesNotContain("SECRET", error + output);
            Assert.DoesNotContain("Upload ID", output);
        }
    }

    [Fact]
    public async Task OutageIsRetriedUntilRetryTimeout()
    {
        // Binding port 0 yields a free port, and stopping the listener right away leaves nothing
        // listening there, so every connection to the URL is refused.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var url = $"https://127.0.0.1:{((System.Net.IPEndPoint)closed.LocalEndpoint).Port}/";
        closed.Stop();
        var zip = WriteZip(Directory.CreateTempSubdirectory().FullName, "Game.zip", ("Game/Content.pak", new byte[100]));
        // With --retry-timeout at 10 seconds, the expected output shows a first retry after 1
        // second and a final "unavailable for 10s" error, so this test takes about ten seconds.
        var (code, output, error) = await RunAsync("--project-id", Project, "--file", zip, "--token", Token,
            "--manager-url", url, "--upload-url", url, "--retry-timeout", "10");
        Assert.Equal(1, code);
        Assert.Contains("Destination: " + url, output);
        Assert.Contains("create tus session: transient failure, retrying in 1s", output);
        Assert.Contains("create tus session: unavailable for 10s", error);
    }
}
