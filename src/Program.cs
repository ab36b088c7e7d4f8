// Public command-line companion for the Ralvozo Unreal Upload Manager.
using System.Threading.Tasks;
using Ralvozo.Upload.Cli;

internal class Program
{
    /// <summary>
    /// RunAsync's result becomes the process exit code.
    /// </summary>
    private static async Task<int> Main(string[] args) => await EntryPoint.RunAsync(args);
}
