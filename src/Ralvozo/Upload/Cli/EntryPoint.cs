/*
 * Runs the CLI end to end and maps every outcome to an exit code. A help request returns 0 before
 * any validation. Otherwise it parses options, runs the upload, waits for backend processing, and
 * returns 0. Ctrl+C gives 130 and any CliException gives 1.
 */
namespace Ralvozo.Upload.Cli;

internal static class EntryPoint
{
    internal static async Task<int> RunAsync(string[] args)
    {
        using var interrupted = new CancellationTokenSource();
        // Setting Cancel keeps the process alive, so the interrupt reaches the upload only through
        // the token and the catch below can print its message.
        ConsoleCancelEventHandler handler = (_, eventArgs) => { eventArgs.Cancel = true; interrupted.Cancel(); };
        Console.CancelKeyPress += handler;
        try
        {
            // "--help" wins anywhere in args, even in a value position.
            if (args.Contains("--help")) { Console.WriteLine(CliArguments.Help); return 0; }
            var options = CliArguments.Parse(args);
            Console.WriteLine("Ralvozo Upload CLI");
            Console.WriteLine("Destination: " + options.UploadBase + " project " + options.ProjectId);
            using var client = new UploadClient(options);
            Console.WriteLine("Authentication: Ralvozo API token");
            // RunAsync finishes first, and its result is passed to the wait, which is limited to
            // TimeoutSeconds.
            var result = await client.WaitForTerminalAsync(await client.RunAsync(interrupted.Token), options.TimeoutSeconds, interrupted.Token);
            Console.WriteLine(options.Release ? "Backend tests succeeded; release requested." : "Backend tests succeeded.");
            Console.WriteLine("Package " + result.UploadId + " is ready" + (options.Release ? " on project default branch." : "."));
            return 0;
        }
        catch (OperationCanceledException) { Console.Error.WriteLine("Upload stopped. Use the printed upload ID with --resume-upload-id to continue."); return 130; }
        catch (CliException exception) { Console.Error.WriteLine(exception.Message); return 1; }
        finally { Console.CancelKeyPress -= handler; }
    }
}
