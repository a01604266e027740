using System.Text.Json.Serialization;

namespace TantraLauncher;

/// <summary>
/// Configuration persisted beside the launcher. Maps to launcher.json
/// so non-developers can re-target the patch server without rebuilding.
/// </summary>
/// <param name="ManifestUrl">Public manifest endpoint (application/json).</param>
/// <param name="GameDir">Folder under the launcher directory that receives binaries and assets.</param>
/// <param name="LaunchExe">Executable launched after a successful patch run.</param>
public sealed record LauncherConfig(
    [property: JsonPropertyName("manifest_url")] string ManifestUrl = "https://patch.example/downloads/manifest.json",
    [property: JsonPropertyName("game_dir")] string GameDir = "Game",
    [property: JsonPropertyName("launch_exe")] string LaunchExe = "TantraEternal.exe");
