/*
 * Runs an external command-line program and returns its exit code and output.
 */
namespace QuavoTix.Infrastructure.Services;

// External CLI process runner.
public interface IProcessRunner
{
    Task<(int ExitCode, string Output)> RunAsync(string fileName, IReadOnlyList<string> args, CancellationToken ct = default);
}
