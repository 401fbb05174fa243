/*
 * Checks the central server for a newer signed client release, downloads it and hands it to an
 * embedded PowerShell helper. Check opens a connection, sends a one-line JSON request and reads
 * one reply. It accepts that reply as a Release only if the version, size and hash pass its checks
 * and an RSA signature over them verifies. Install takes such a Release and streams the file into
 * a uniquely named staging file beside the executable, enforcing the declared size and SHA-256. It
 * then starts PowerShell with the script, passing paths and the hash in environment variables, and
 * deletes the staging file unless that process started.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sydatia.Core;

namespace Sydatia.Client;

/// <summary>
/// Update check and download against the central server — reusing the
/// same connection type the client already trusts with everything else.
/// </summary>
internal static class ClientUpdate
{
    /// <summary>
    /// Manifest shape read from the server's JSON; Sha256 is hex text and Signature is base64.
    /// </summary>
    internal sealed record Release(string Version, long Size, string Sha256, string Signature);

    /// <summary>
    /// Base64 PKCS#1 RSAPublicKey, used only to verify manifest signatures.
    /// </summary>
    private const string PublicKey = "MIIBigKCAYEAnpPKHrhAg8/qxwMZTTXfzQvKKng0byMJQBqEnJapGW09nSd7c9V2Zq/1eURLijryf4ajtqKpMC3sJqghlL/e1HL9wjL6gUVdLLFvYd/dffqbgDkGXwjwBeYxS7zRt6pxQFLItUtmMrGSuPdjpcPxCqOv1hDRRVfDkXqcVbOqmIqgiOcMPN9QHong405koVxDu33wEBF6Qz8ORBYN8JZF0G7qlyyUuBkVLDObE8c5sc0mrxHtrXVb1xNJKI5HVhINgsSSD+B+j1GfdJ10xBReLHrpqmxVBSPYYp7vMoW/FG0tUf0pSFKFFOTVfDPAXdLuCtwDZxfkDBNkbKNeRO/DuLu8AoZrHVgP5B7HT6SkR1fN++dyc1YqRSTI+i8yIOj0qE4PXnsgH3af0Fwl6Qi/iq/vgbeoa/XbejsAiMxcYSQU+09gYlML60ZA+zEbubJOaNIhcaoWVDPH4wJ3Njh+6HZ+tgZm4Gfvn2y9yHJfXrKHUpaqzO4t0IEbjSqmoErtAgMBAAE=";

    /// <summary>
    /// Connects to the default protocol port and writes one newline-terminated JSON object whose
    /// "t" field names the request; callers pass fixed literals.
    /// </summary>
    private static async Task Request(TcpClient tcp, string host, string type, CancellationToken token)
    {
        await tcp.ConnectAsync(host, Protocol.DefaultPort, token);
        await tcp.GetStream().WriteAsync(Encoding.UTF8.GetBytes($"{{\"t\":\"{type}\"}}\n"), token);
    }

    internal static async Task<Release?> Check(string host, CancellationToken lifetime)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // Eight seconds for the whole exchange, also ended early by cancelling lifetime.
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var tcp = new TcpClient();
            await Request(tcp, host, "updateInfo", timeout.Token);
            var buf = new byte[4096];
            // Fills the buffer or stops when the server closes, so the reply ends by closing the
            // connection; a reply of exactly 4096 bytes is rejected even if complete.
            var n = await tcp.GetStream().ReadAtLeastAsync(buf, buf.Length, false, timeout.Token);
            if (n == buf.Length)
                return null; // oversized reply
            // The gates below require a parsable version strictly above the running assembly's
            // (1.2.0 against running 1.2.0 fails), a size from 1 to 512,000,000 and a 64-character
            // hash.
            var info = JsonSerializer.Deserialize<Release>(buf.AsSpan(0, n), Protocol.Json);
            // Signed, so a compromised or misconfigured server cannot ship an
            // arbitrary program, and a replayed manifest cannot roll back.
            if (info is null || !Version.TryParse(info.Version, out var version) || version <= Assembly.GetExecutingAssembly().GetName().Version
                || info.Size is <= 0 or > 512_000_000 || info.Sha256?.Length != 64)
                return null;
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(PublicKey), out _);
            // Invariant formatting keeps the size free of culture separators, e.g.
            // "1.3.0\n1048576\nAB12…", which must match the signed bytes exactly.
            var signed = Encoding.UTF8.GetBytes(FormattableString.Invariant($"{info.Version}\n{info.Size}\n{info.Sha256}"));
            return rsa.VerifyData(
                signed,
                Convert.FromBase64String(info.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1) ? info : null;
        }
        catch (Exception)
        {
            // Timeouts, refused connections, bad JSON or bad base64 all become null, meaning no
            // update.
            return null;
        }
    }

    internal static async Task Install(string host, Release release, IProgress<int> progress, CancellationToken lifetime)
    {
        var target = Environment.ProcessPath!;
        // A random suffix keeps concurrent attempts apart, and CreateNew fails rather than
        // overwrite an existing file.
        var staged = target + "." + Guid.NewGuid().ToString("N") + ".download";
        // Set only once the helper process has started; it decides whether the finally block
        // deletes the staged file.
        var handedOff = false;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            using var tcp = new TcpClient();
            await Request(tcp, host, "updateFile", timeout.Token);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using (var file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long total = 0;
                var last = -1;
                int r;
                // The raw file bytes follow the request until the server closes the stream.
                while ((r = await tcp.GetStream().ReadAsync(buffer, timeout.Token)) > 0)
                {
                    total += r;
                    // Aborts as soon as more than the declared size arrives.
                    if (total > release.Size)
                        throw new InvalidDataException();
                    hash.AppendData(buffer, 0, r);
                    await file.WriteAsync(buffer.AsMemory(0, r), timeout.Token);
                    // E.g. 40,960,000 of 81,920,000 bytes gives 50; a value is reported only when
                    // it changes.
                    var percent = (int)(100 * total / release.Size);
                    if (percent != last)
                        progress.Report(last = percent);
                }
                // ToHexString yields uppercase, so the manifest hash must be uppercase to match; a
                // short download also fails here.
                if (total != release.Size || Convert.ToHexString(hash.GetHashAndReset()) != release.Sha256)
                    throw new InvalidDataException();
            }
            // Checked after the file is closed so a cancellation stops the launch.
            lifetime.ThrowIfCancellationRequested();
            using var script = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallUpdate.ps1")!);
            var helper = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            helper.ArgumentList.Add("-NoProfile");
            helper.ArgumentList.Add("-NonInteractive");
            helper.ArgumentList.Add("-EncodedCommand");
            // -EncodedCommand expects base64 of UTF-16LE text, which Encoding.Unicode produces.
            helper.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script.ReadToEnd())));
            helper.Environment["SYDATIA_UPDATE_TARGET"] = target;
            helper.Environment["SYDATIA_UPDATE_STAGE"] = staged;
            helper.Environment["SYDATIA_UPDATE_PID"] = Environment.ProcessId.ToString();
            helper.Environment["SYDATIA_UPDATE_HASH"] = release.Sha256;
            // Disposing the Process object releases only its handle; the helper keeps running.
            using var process = Process.Start(helper) ?? throw new IOException();
            handedOff = true;
        }
        finally
        {
            // Removes the partial or unverified file after any failure or cancellation before
            // handoff.
            if (!handedOff)
                File.Delete(staged);
        }
    }
}
