using System.Diagnostics;
using QuavoTix.Core.Interfaces;

namespace QuavoTix.Infrastructure.Services;

/// <summary>
/// Harici süreç çalıştırıcı. Argümanlar ASLA birleştirilmez/kabuğa verilmez
/// (argv dizisi) → kabuk enjeksiyonu yok. / No shell, ArgumentList only.
/// certreq Windows'a özgü olduğundan runner enjekte edilip test edilir.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    // stdout+stderr after exit — deadlock-proof by construction.
    public async Task<(int ExitCode, string Output)> RunAsync(string fileName,
        IReadOnlyList<string> args, CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var p = Process.Start(psi) ?? throw new InvalidOperationException(fileName + " başlatılamadı / could not start.");
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { p.Kill(entireProcessTree: true); throw; }
        return (p.ExitCode, await stdout + await stderr);
    }
}
