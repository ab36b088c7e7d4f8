/*
 * Turns command-line arguments into a validated options record and checks the package ZIP locally.
 * Parse first collects raw flag and value pairs, then validates each option in turn, calling
 * PackageValidation.Validate on the file and SecureUrl on both service addresses, and fills
 * defaults for anything omitted. Every rejection is raised as a CliException whose message is
 * shown to the user as is.
 */
using System.Text.Json;

namespace Ralvozo.Upload.Cli;

internal sealed class CliException : Exception
{
    /// <summary>
    /// The runner in EntryPoint prints only Message and exits with code 1, so the text must be safe
    /// to show on a console.
    /// </summary>
    public CliException(string message, bool transient = false, int? httpStatus = null) : base(message) { IsTransient = transient; HttpStatus = httpStatus; }
    internal bool IsTransient { get; }
    internal int? HttpStatus { get; }
}

internal sealed record CliOptions(string Token, string ProjectId, string FilePath, Uri ManagerBase, Uri UploadBase, string? ResumeUploadId, int ChunkMiB, int TimeoutSeconds, int RetryTimeoutSeconds, bool Release)
{
    /// <summary>
    /// Converts the validated 1..16 MiB range to bytes; the default 16 gives 16,777,216, well
    /// inside int range.
    /// </summary>
    internal int ChunkSize => ChunkMiB * PackageValidation.MiB;
}

internal static class CliArguments
{
    internal const string Help = """
Ralvozo Upload CLI — upload a validated Unreal package ZIP.

Usage:
  ralvozo-upload --project-id UUID --file PACKAGE.zip --token arc_api_... [options]

Required:
  --project-id UUID       Destination project UUID
  --file PATH             Package .zip file (valid ZIP structure required)
  --token TOKEN           Ralvozo API token, passed only on command line

Optional:
  --env NAME              ragnarok (default)
  --release               Request release after backend tests succeed
  --resume-upload-id UUID Resume a previously started server-side upload
  --chunk-mib N           Tus PATCH size in MiB (1..16, default 16)
  --concurrency 1         Deprecated compatibility flag; tus is sequential
  --timeout SECONDS       Wait for backend processing (>=10, default 1800)
  --retry-timeout SEC     Maximum continuous network outage (>=10, default 1800)
  --manager-url HTTPS_URL Override upload-manager URL (advanced; pair with --upload-url)
  --upload-url HTTPS_URL  Override European UUA URL (advanced; pair with --manager-url)
  --help                   Show this help

Environment defaults: https://unreal-upload-manager.<env>.vendor.example
                      https://uua-<env>-demuc01.vendor.example

WARNING: CLI tokens may be visible to other users in OS process listings and shell history.
""";

    internal static CliOptions Parse(string[] args)
    {
        var values = new Dictionary<string,string>(StringComparer.Ordinal);
        var flags = new HashSet<string>(StringComparer.Ordinal);
        // "--environment" is rewritten to "--env" first, so mixing both spellings counts as a
        // duplicate. "--release" is the only flag without a value. Any following argument that
        // starts with "--" is treated as a missing value, so no option value can begin with "--".
        // For example, "--token --file x" fails with "Missing value for --token".
        for (var i=0;i<args.Length;i++){ var a=args[i]=="--environment"?"--env":args[i]; if(a=="--release"){ if(!flags.Add(a)) throw new CliException("Duplicate option: --release"); continue; } if(a is not ("--token" or "--project-id" or "--upload-url" or "--file" or "--env" or "--resume-upload-id" or "--concurrency" or "--manager-url" or "--chunk-mib" or "--timeout" or "--retry-timeout")) throw new CliException("Unknown option: " + RedactUntrustedOption(a) + " (use --help)"); if(i+1>=args.Length || args[i+1].StartsWith("--",StringComparison.Ordinal)) throw new CliException("Missing value for " + a); if(!values.TryAdd(a, args[++i])) throw new CliException("Duplicate option: " + a); }
        // The prefix is eight characters, so the length check requires at least one character
        // after it.
        var token=Required(values,"--token"); if(!token.StartsWith("arc_api_",StringComparison.Ordinal)||token.Length<=8) throw new CliException("--token must be an Ralvozo API token starting with arc_api_");
        if(!Guid.TryParse(Required(values,"--project-id"), out var project)) throw new CliException("--project-id must be a valid UUID");
        // The file is checked while parsing, so a bad package fails before the upload client is
        // constructed; the returned length is discarded here.
        var file=Required(values,"--file"); PackageValidation.Validate(file);
        var env=values.GetValueOrDefault("--env","ragnarok"); if(env is not ("ragnarok"or"stormblast"or"naglfar")) throw new CliException("--env must be ragnarok, stormblast or naglfar (Area51 has not been migrated to tus)");
        var chunk=IntOption(values,"--chunk-mib",16); if(chunk is < 1 or > 16) throw new CliException("--chunk-mib must be between 1 and 16");
        // Only the value 1 is accepted; a non-numeric value fails inside IntOption first.
        if(values.ContainsKey("--concurrency") && IntOption(values,"--concurrency",1)!=1) throw new CliException("Tus is sequential; omit --concurrency or use --concurrency 1");
        var timeout=IntOption(values,"--timeout",1800); if(timeout<10) throw new CliException("--timeout must be at least 10 seconds"); var retry=IntOption(values,"--retry-timeout",1800); if(retry<10) throw new CliException("--retry-timeout must be at least 10 seconds");
        // Guid.TryParse accepts several layouts (for example braces), and re-formatting with "D"
        // yields the lowercase hyphenated form.
        var resume=values.GetValueOrDefault("--resume-upload-id"); if(resume!=null){ if(!Guid.TryParse(resume,out var resumeGuid)) throw new CliException("--resume-upload-id must be a valid UUID"); resume=resumeGuid.ToString("D"); }
        var managerText=values.GetValueOrDefault("--manager-url");
        var uploadText=values.GetValueOrDefault("--upload-url");
        // Overrides are all-or-nothing: giving just one URL throws instead of pairing it with an
        // environment default.
        if((managerText==null)!=(uploadText==null)) throw new CliException("Use --manager-url and --upload-url together to avoid mixing environments");
        // The project ID is normalized to the "D" form and the file path made absolute, so later
        // steps don't depend on the working directory.
        return new(token, project.ToString("D"), Path.GetFullPath(file),
            SecureUrl(managerText ?? $"https://unreal-upload-manager.{env}.vendor.example"),
            SecureUrl(uploadText ?? $"https://uua-{env}-demuc01.vendor.example"),
            resume, chunk, timeout, retry, flags.Contains("--release"));
    }
    /// <summary>
    /// Flags shorter than 60 characters are reported as flags; anything longer, or not starting
    /// with "--", is reported as an argument. The text itself is never included.
    /// </summary>
    private static string RedactUntrustedOption(string value)
    {
        // Never echo caller-provided argument values (especially token-looking
        // material) back to shell history or CI logs.
        return value.StartsWith("--", StringComparison.Ordinal) && value.Length < 60
            ? "[unrecognized flag]"
            : "[unrecognized argument]";
    }
    /// <summary>
    /// A whitespace-only value counts as missing.
    /// </summary>
    private static string Required(Dictionary<string,string> values,string key)=>values.TryGetValue(key,out var value) && !string.IsNullOrWhiteSpace(value) ? value : throw new CliException("Missing required " + key);
    /// <summary>
    /// An absent key yields the fallback; a present but non-numeric value throws rather than
    /// falling back.
    /// </summary>
    private static int IntOption(Dictionary<string,string> values,string key,int fallback)=>values.TryGetValue(key,out var v)? (int.TryParse(v,out var n)?n:throw new CliException(key+" must be a number")) : fallback;
    private static Uri SecureUrl(string address) { if(!Uri.TryCreate(address,UriKind.Absolute,out var u) || u.Scheme!=Uri.UriSchemeHttps || u.Host.Length==0 || u.UserInfo.Length>0 || u.Query.Length>0 || u.Fragment.Length>0) throw new CliException("Service URLs must be HTTPS URLs without credentials, query or fragment"); return new(u.AbsoluteUri.TrimEnd('/')+"/"); }
}

internal static class PackageValidation
{
    internal const int MiB = 1024 * 1024;
    internal static long Validate(string file)
    {
        // The extension check ignores case, so ".ZIP" passes.
        if(!File.Exists(file) || !string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase)) throw new CliException("--file must reference an existing .zip archive");
        var length=new FileInfo(file).Length; if(length==0) throw new CliException("ZIP package is empty");
        var fileName=Path.GetFileName(file);
        // The name must start with a letter or digit, followed by up to 254 allowed characters and
        // ".zip", giving at most 259 characters in all.
        if(!System.Text.RegularExpressions.Regex.IsMatch(fileName,@"^[A-Za-z0-9][A-Za-z0-9 ._()+-]{0,254}\.zip$",System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)) throw new CliException("ZIP filename contains characters not accepted by the upload service");
        try
        {
            // Directory entries have an empty Name, so an archive holding only folders is
            // rejected. A corrupt archive surfaces as InvalidDataException, which the catch turns
            // into a CliException.
            using var stream=File.OpenRead(file); using var archive=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Read,false); if(!archive.Entries.Any(entry=>!string.IsNullOrEmpty(entry.Name))) throw new CliException("ZIP archive contains no files");
        }
        catch(InvalidDataException){ throw new CliException("File is not a structurally valid ZIP archive"); }
        return length;
    }
}
