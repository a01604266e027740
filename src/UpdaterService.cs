/*
 * Keeps a local game folder in line with a remote JSON manifest, then starts the game.
 * CheckAndUpdateAsync fetches the manifest and calls ComputePendingDownloads, which uses
 * ResolveSafePath and ComputeSha256 to pick out files that are missing, the wrong size or the
 * wrong hash. Each pending file is streamed to a ".part" file, checked against its hash and moved
 * into place. A ".tantra-version" marker is written after a successful run, so the next non-forced
 * check can trust file sizes and skip hashing. LoadConfig and ResolveGameDirectory supply the
 * inputs, and LaunchGame starts the configured executable.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TantraLauncher;

/// <summary>Patch manifest entry.</summary>
public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>Patch-server manifest. Field names map explicitly to snake_case.</summary>
public sealed record UpdateManifest(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("base_url")] string BaseUrl,
    [property: JsonPropertyName("launch_exe")] string LaunchExe,
    [property: JsonPropertyName("files")] List<ManifestFile> Files);

/// <summary>Progress snapshot reported to the UI.</summary>
public sealed record UpdateProgress(string Message, int Percent, long DownloadedBytes, long TotalBytes);

/// <summary>
/// Native .NET updater. Verifies SHA-256 using the lower-case hex convention
/// of the manifest.
/// </summary>
public sealed class UpdaterService
{
    /// <summary>
    /// Shared by config loading and manifest fetching, so JSON keys match property names without
    /// regard to case, alongside the explicit JsonPropertyName mappings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;

    public UpdaterService(HttpClient? http = null)
    {
        // With no client passed in, one is made with a ten-minute timeout, which covers large file
        // downloads as well as the manifest request.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Never throws on a bad config: a missing file, invalid JSON or a literal null all give the
    /// default LauncherConfig.
    /// </summary>
    public static LauncherConfig LoadConfig(string launcherDir)
    {
        var path = Path.Combine(launcherDir, "launcher.json");
        if (!File.Exists(path))
        {
            return new LauncherConfig();
        }

        try
        {
            var cfg = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOpts);
            return cfg ?? new LauncherConfig();
        }
        catch
        {
            return new LauncherConfig();
        }
    }

    /// <summary>
    /// Returns the directory that contains the game binaries
    /// (the operator may install the launcher in Game/ rather than as a subfolder).
    /// </summary>
    public static string ResolveGameDirectory(string launcherDir, LauncherConfig config)
    {
        var sub = Path.Combine(launcherDir, config.GameDir);
        // The subfolder wins if it exists or if the executable is not beside the launcher. The
        // launcher folder itself is used only when there is no GameDir subfolder and LaunchExe
        // sits next to the launcher. For example, with no "Game" folder but "TantraEternal.exe"
        // present in launcherDir, the result is launcherDir.
        return Directory.Exists(sub) || !File.Exists(Path.Combine(launcherDir, config.LaunchExe))
            ? sub
            : launcherDir;
    }

    /// <summary>Rejects path-traversal entries before touching the filesystem.</summary>
    public static string ResolveSafePath(string gameDir, string relativePath)
    {
        // Empty, blank and absolute paths are refused before any combining.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidOperationException("Unsafe manifest path: " + relativePath);
        // Manifest paths use '/', which is converted to the platform separator.
        var norm = relativePath.Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments, so "../x.dll" resolves outside gameDir and fails
        // the check below.
        var full = Path.GetFullPath(Path.Combine(gameDir, norm));
        // The trailing separator stops a sibling such as "C:\Game2\a" from passing as a child of
        // "C:\Game".
        var baseFull = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path escapes game directory: " + relativePath);
        return full;
    }

    public static string ComputeSha256(string filePath)
    {
        using var fs = File.OpenRead(filePath);
        var hash = SHA256.HashData(fs);
        // Lower-case hex keeps the format the manifest uses, though callers still compare without
        // regard to case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Builds the set of manifest files that must be downloaded: missing, sizes
    /// differ, or hash mismatch.
    /// </summary>
    public static List<ManifestFile> ComputePendingDownloads(
        UpdateManifest manifest,
        string gameDir,
        bool forceHashCheck,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var versionFile = Path.Combine(gameDir, ".tantra-version");
        // Hashing is skipped only when no forced check is asked for and the marker text, trimmed,
        // equals the manifest version exactly.
        var skipHashing = !forceHashCheck
                          && File.Exists(versionFile)
                          && string.Equals(File.ReadAllText(versionFile).Trim(), manifest.Version, StringComparison.Ordinal);

        var pending = new List<ManifestFile>();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = manifest.Files[i];
            // Throws on any traversal entry, which stops the whole scan instead of skipping that
            // file.
            var dest = ResolveSafePath(gameDir, f.Path);
            if (!File.Exists(dest))
            {
                pending.Add(f);
                continue;
            }

            var info = new FileInfo(dest);
            // A size mismatch queues the file without hashing it, even when the version marker
            // matches.
            if (info.Length != f.Size)
            {
                pending.Add(f);
                continue;
            }

            // With a matching version, an existing file of the right size is accepted as it
            // stands.
            if (skipHashing)
                continue;

            if (i % 50 == 0)
            {
                // Reports only for every fiftieth index that reaches hashing. For example, i = 50
                // of 200 files gives 50 * 100 / 200 = 25 percent. Max(1, ...) guards against
                // division by zero.
                var pct = (int)((long)i * 100 / Math.Max(1, manifest.Files.Count));
                progress?.Report(new UpdateProgress($"Verificando arquivos ({i}/{manifest.Files.Count})...", pct, 0, 0));
            }

            if (!string.Equals(ComputeSha256(dest), f.Sha256, StringComparison.OrdinalIgnoreCase))
                pending.Add(f);
        }

        return pending;
    }

    /// <summary>
    /// Fetches the configured manifest, compares against local files, and downloads
    /// any missing/outdated entries with SHA-256 verification per file.
    /// </summary>
    public async Task<(bool UpdatesApplied, string ClientVersion, string? ErrorMessage)> CheckAndUpdateAsync(
        string gameDir,
        LauncherConfig config,
        bool forceVerify,
        IProgress<UpdateProgress> progress,
        CancellationToken ct)
    {
        // Creating the folder first lets the marker and downloads be written even on a fresh
        // install.
        Directory.CreateDirectory(gameDir);
        progress.Report(new UpdateProgress("Consultando servidor de atualizações...", 0, 0, 0));

        UpdateManifest? manifest;
        try
        {
            var sep = config.ManifestUrl.Contains('?') ? "&" : "?";
            // A timestamp query is appended, using '&' if the URL already has a query, so that
            // caches return a fresh manifest, for example "m.json" becomes "m.json?t=<seconds>".
            var url = $"{config.ManifestUrl}{sep}t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            manifest = await _http.GetFromJsonAsync<UpdateManifest>(url, JsonOpts, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // TaskCanceledException is caught whether it comes from the timeout or from ct. With a
            // local executable present, the run falls back to "offline" instead of failing. Other
            // exception types propagate.
            if (File.Exists(Path.Combine(gameDir, config.LaunchExe)))
                return (false, "offline", "Sem resposta do servidor de patch (" + ex.Message + "). Iniciando versão local.");
            throw new InvalidOperationException("Não foi possível baixar o manifesto de atualização: " + ex.Message, ex);
        }

        // An empty file list is treated as an error, not as an up-to-date state.
        if (manifest is null || manifest.Files.Count == 0)
            throw new InvalidOperationException("Manifesto de atualização inválido ou vazio.");

        // Hashing runs off the caller's (UI) thread so the window keeps painting and closing cancels it.
        var pending = await Task.Run(() => ComputePendingDownloads(manifest, gameDir, forceVerify, progress, ct), ct);
        if (pending.Count == 0)
        {
            // Refreshes the marker so later non-forced runs can skip hashing.
            File.WriteAllText(Path.Combine(gameDir, ".tantra-version"), manifest.Version);
            progress.Report(new UpdateProgress("Cliente atualizado (v" + manifest.Version + ").", 100, 0, 0));
            return (false, manifest.Version, null);
        }

        var totalBytes = pending.Sum(f => f.Size);
        var downloadedBytes = 0L;
        // Exactly one slash joins the base URL to the escaped path.
        var baseUri = manifest.BaseUrl.TrimEnd('/') + "/";

        for (var i = 0; i < pending.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = pending[i];
            var dest = ResolveSafePath(gameDir, item.Path);
            // Nested manifest paths need their parent folders created before the temp file can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            var tempFile = dest + ".part";
            // Each segment is escaped but the slashes are kept, so "data/My File.pak" becomes
            // "data/My%20File.pak".
            var url = baseUri + string.Join("/", item.Path.Split('/').Select(Uri.EscapeDataString));

            // ResponseHeadersRead streams the body to disk instead of buffering it in memory.
            using (var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                using var net = await resp.Content.ReadAsStreamAsync(ct);
                using var fs = File.Create(tempFile);
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await net.ReadAsync(buffer, ct)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), ct);
                    downloadedBytes += read;
                    // Capped at 99 so that 100 appears only after every file is verified. For
                    // example, 1000 of 2000 bytes gives 50.
                    var overall = totalBytes > 0 ? (int)Math.Clamp(downloadedBytes * 100 / totalBytes, 0, 99) : 0;
                    progress.Report(new UpdateProgress(
                        $"Baixando ({i + 1}/{pending.Count}): {Path.GetFileName(item.Path)}",
                        overall, downloadedBytes, totalBytes));
                }
            }

            // On a hash mismatch the temp file is removed and the run aborts. Files already moved
            // in stay, and no marker is written.
            if (!string.Equals(await Task.Run(() => ComputeSha256(tempFile), ct), item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempFile);
                throw new InvalidDataException("Falha de integridade SHA-256 em " + item.Path + ".");
            }

            // The existing file is replaced only after the download has passed its hash check.
            File.Move(tempFile, dest, overwrite: true);
        }

        File.WriteAllText(Path.Combine(gameDir, ".tantra-version"), manifest.Version);
        progress.Report(new UpdateProgress(
            $"Atualização concluída (v{manifest.Version}, {pending.Count} arquivos).", 100, totalBytes, totalBytes));
        return (true, manifest.Version, null);
    }

    public static void LaunchGame(string gameDir, LauncherConfig config, string[] extraArgs)
    {
        // A blank LaunchExe falls back to the default executable name.
        var launch = string.IsNullOrWhiteSpace(config.LaunchExe) ? "TantraEternal.exe" : config.LaunchExe;
        var gameExe = Path.Combine(gameDir, launch);
        if (!File.Exists(gameExe))
            throw new FileNotFoundException("Executável do jogo não encontrado em " + gameExe);

        // The working directory is the game folder, and any argument containing a space is wrapped
        // in quotes. Embedded quotes are not escaped.
        var psi = new ProcessStartInfo(gameExe)
        {
            WorkingDirectory = gameDir,
            UseShellExecute = true,
            Arguments = string.Join(" ", extraArgs.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)),
        };
        Process.Start(psi);
    }
}
