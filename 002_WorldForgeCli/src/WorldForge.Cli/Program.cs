/*
 * Entry point: runs the CLI with the console streams and returns its exit code.
 */
namespace WorldForge.Cli;

public static class Program
{
    public static async Task<int> Main(string[] args) => await CliApplication.RunAsync(args, Console.Out, Console.Error);
}
