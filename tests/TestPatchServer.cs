/*
 * Runs an HttpListener on a free loopback port and answers requests on a background loop: the
 * manifest is built from Files at each request, and files are served under /files/ while each
 * download is logged.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TantraLauncher.Tests;

/// <summary>
/// Loopback patch server of the tests: answers the manifest of <see cref="Files"/> at every request
/// and serves those files under /files/, recording each download.
/// </summary>
internal sealed class TestPatchServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _prefix;

    public TestPatchServer(string version, Dictionary<string, byte[]> files)
    {
        Version = version;
        Files = files;
        _prefix = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(_prefix);
        _listener.Start();
        // The serving loop runs in the background until Dispose closes the listener.
        Task.Run(ServeAsync);
    }

    public string Version { get; }
    public Dictionary<string, byte[]> Files { get; }
    public List<string> Downloads { get; } = new();
    /// <summary>Serves every file with its first byte flipped: same size, another hash.</summary>
    public bool CorruptDownloads { get; set; }
    public string ManifestUrl => _prefix + "manifest.json";

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port; the probe is stopped at once to release
        // it for the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // Lowercase hex without dashes, the form the manifest's sha256 field carries.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
            byte[]? body = null;
            if (path == "/manifest.json")
            {
                body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    version = Version,
                    base_url = _prefix + "files",
                    launch_exe = "TantraEternal.exe",
                    files = Files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Sha256Hex(f.Value) }),
                }));
            }
            else if (path.StartsWith("/files/") && Files.TryGetValue(path.Substring(7), out var data))
            {
                lock (Downloads) Downloads.Add(path.Substring(7));
                // A copy is sent, so flipping its first byte never alters Files.
                body = (byte[])data.Clone();
                if (CorruptDownloads) body[0] ^= 0xFF;
            }

            // Any other path, or a name not in Files, gets 404 with no body.
            ctx.Response.StatusCode = body is null ? 404 : 200;
            if (body is not null)
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
