using System.Diagnostics;
using System.Text;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Secrets in the desktop's Secret Service (GNOME Keyring, KWallet…) through <c>secret-tool</c>,
/// one item per key under the attributes service=dev.lanvabex.saycopypaste, key=&lt;key&gt;,
/// stored as base64 text.
/// </summary>
internal sealed class SecretServiceStore : ISecretStore
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly bool _existingInstall;
    private readonly SecretToolRunner _run;

    /// <param name="existingInstall">True once this install has run before. Then a Secret Service
    /// that cannot be reached makes reads fail (the session is unreadable, not absent); on a fresh
    /// install nothing can be stored yet, so such a read is simply empty.</param>
    public SecretServiceStore(bool existingInstall, SecretToolRunner? run = null)
    {
        _existingInstall = existingInstall;
        _run = run ?? RunSecretToolAsync;
    }

    public async Task SetAsync(string key, byte[] value, CancellationToken ct = default)
    {
        var result = await _run(["store", $"--label={Constants.AppName} {key}", .. Attributes(key)], Convert.ToBase64String(value), ct).ConfigureAwait(false);
        if (result is not { Ran: true, ExitCode: 0 })
            throw new InvalidOperationException($"The Secret Service did not store {key}: {Reason(result)}");
    }

    public async Task<byte[]> GetAsync(string key, CancellationToken ct = default)
    {
        var result = await _run(["lookup", .. Attributes(key)], null, ct).ConfigureAwait(false);
        if (result is { Ran: true, ExitCode: 0 } found)
        {
            try { return Convert.FromBase64String(found.StdOut.Trim()); }
            catch (FormatException) { return null!; }
        }
        // secret-tool exits 1 without a word when the item is missing.
        if (result is { Ran: true } && string.IsNullOrWhiteSpace(result.Value.StdErr)) return null!;
        if (_existingInstall)
            throw new InvalidOperationException($"The Secret Service could not be read: {Reason(result)}");
        return null!;
    }

    public async Task DeleteAsync(string key, CancellationToken ct = default)
    {
        var result = await _run(["clear", .. Attributes(key)], null, ct).ConfigureAwait(false);
        if (result is not { Ran: true } || !string.IsNullOrWhiteSpace(result.Value.StdErr))
            throw new InvalidOperationException($"The Secret Service did not remove {key}: {Reason(result)}");
    }

    private static string[] Attributes(string key) => ["service", Constants.BundleId, "key", key];

    private static string Reason(SecretToolResult? result) =>
        result is { Ran: true } r ? $"exit {r.ExitCode} {r.StdErr.Trim()}" : "secret-tool could not run";

    private static async Task<SecretToolResult?> RunSecretToolAsync(IReadOnlyList<string> arguments, string? stdin, CancellationToken ct)
    {
        var info = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var a in arguments) info.ArgumentList.Add(a);
        Process process;
        try { process = Process.Start(info)!; }
        catch (Exception) { return new SecretToolResult(false, -1, "", ""); }
        using (process)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            try
            {
                if (stdin is not null) await process.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                process.StandardInput.Close();
                var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
                var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                return new SecretToolResult(true, process.ExitCode, await stdout.ConfigureAwait(false), await stderr.ConfigureAwait(false));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                try { process.Kill(); } catch (Exception) { }
                return null;
            }
        }
    }
}
