/*
 * Exercises the launcher against a loopback TestPatchServer: the form's startup update,
 * incremental and forced updates, the offline fallback, game launch, config loading, game folder
 * resolution, rejection of corrupt downloads and empty manifests, and path containment.
 * UpdaterService calls take a folder, a LauncherConfig pointing at the server's manifest, a force
 * flag, a progress sink and a cancellation token.
 */
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace TantraLauncher.Tests;

public sealed class LauncherTests : IDisposable
{
    private static readonly byte[] Exe = Encoding.ASCII.GetBytes("game-exe");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder,
    /// created in the constructor and removed recursively in Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "tantra-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// No handler is attached, so progress reports from the updater go nowhere.
    /// </summary>
    private readonly Progress<UpdateProgress> _progress = new();

    public LauncherTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void OpeningTheFormUpdatesTheGameAndEnablesPlay()
    {
        // MainForm gets only an empty argument array, so this test writes launcher.json into the
        // test binary's base directory and expects the game in its Game subfolder; the finally
        // block removes both.
        using var server = new TestPatchServer("2.1", new() { ["TantraEternal.exe"] = Exe, ["data/a.pak"] = new byte[] { 1, 2, 3 } });
        var baseDir = AppContext.BaseDirectory;
        var gameDir = Path.Combine(baseDir, "Game");
        File.WriteAllText(Path.Combine(baseDir, "launcher.json"), $"{{\"manifest_url\": \"{server.ManifestUrl}\"}}");
        try
        {
            var form = new MainForm(new string[0]);
            var play = form.Controls.OfType<Button>().Single(b => b.Text == "Jogar");
            var labels = form.Controls.OfType<Label>().ToList();
            // Application.Run blocks until the form closes, so this timer polls every 50 ms and
            // closes the form once Jogar is enabled or after 30 seconds; the asserts then tell
            // which happened.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) => { if (play.Enabled || DateTime.UtcNow > deadline) form.Close(); };
            timer.Start();
            Application.Run(form);
            timer.Dispose();

            Assert.True(play.Enabled);
            Assert.Contains(labels, l => l.Text == "Versão atual: 2.1");
            Assert.Equal(Exe, File.ReadAllBytes(Path.Combine(gameDir, "TantraEternal.exe")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(gameDir, "data", "a.pak")));
            Assert.Equal("2.1", File.ReadAllText(Path.Combine(gameDir, ".tantra-version")));
        }
        finally
        {
            File.Delete(Path.Combine(baseDir, "launcher.json"));
            if (Directory.Exists(gameDir))
                Directory.Delete(gameDir, recursive: true);
        }
    }

    [Fact]
    public async Task OnlyChangedFilesAreDownloadedAndVerifyForcesTheHashCheck()
    {
        var pak = new byte[] { 7, 8, 9 };
        using var server = new TestPatchServer("3.0", new() { ["TantraEternal.exe"] = Exe, ["a.pak"] = pak });
        var config = new LauncherConfig(server.ManifestUrl);
        var updater = new UpdaterService();
        var pakPath = Path.Combine(_dir, "a.pak");

        // The first run against an empty folder fetches both files, giving two downloads; a second
        // run then downloads nothing.
        Assert.True((await updater.CheckAndUpdateAsync(_dir, config, false, _progress, default)).UpdatesApplied);
        Assert.Equal(2, server.Downloads.Count);

        var again = await updater.CheckAndUpdateAsync(_dir, config, false, _progress, default);
        Assert.False(again.UpdatesApplied);
        Assert.Equal(2, server.Downloads.Count);

        // The new content keeps the three-byte size, and a non-forced check is expected to leave
        // it in place.
        File.WriteAllBytes(pakPath, new byte[] { 0, 0, 0 });
        await updater.CheckAndUpdateAsync(_dir, config, false, _progress, default);
        Assert.Equal(new byte[] { 0, 0, 0 }, File.ReadAllBytes(pakPath));

        // With force set, only a.pak is fetched again as the third download, and its content then
        // matches the server's hash.
        var forced = await updater.CheckAndUpdateAsync(_dir, config, true, _progress, default);
        Assert.True(forced.UpdatesApplied);
        Assert.Equal("a.pak", Assert.Single(server.Downloads.Skip(2)));
        Assert.Equal(TestPatchServer.Sha256Hex(pak), UpdaterService.ComputeSha256(pakPath));

        // Closing the window during the forced check cancels the hashing.
        using var closing = new CancellationTokenSource();
        // CancelWhileHashing cancels the token when a message starting with Verificando arrives,
        // so the forced check must end in OperationCanceledException or a subclass.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            updater.CheckAndUpdateAsync(_dir, config, true, new CancelWhileHashing(closing), closing.Token));
    }

    private sealed class CancelWhileHashing(CancellationTokenSource cts) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value)
        {
            if (value.Message.StartsWith("Verificando"))
                cts.Cancel();
        }
    }

    [Fact]
    public async Task AnUnreachableServerRunsOfflineOnlyWhenTheGameIsPresent()
    {
        // FreePort returns a port that nothing listens on, so the manifest request fails.
        var config = new LauncherConfig($"http://127.0.0.1:{TestPatchServer.FreePort()}/manifest.json");
        var updater = new UpdaterService();

        // With no game executable in the folder, an unreachable server is an error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.CheckAndUpdateAsync(_dir, config, false, _progress, default));

        File.WriteAllBytes(Path.Combine(_dir, "TantraEternal.exe"), Exe);
        // Once the executable exists, the result is no update, version "offline" and a non-empty
        // message.
        var (updated, version, message) = await updater.CheckAndUpdateAsync(_dir, config, false, _progress, default);
        Assert.False(updated);
        Assert.Equal("offline", version);
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public void LaunchGameStartsTheExeWithTheArguments()
    {
        // Only LaunchExe is set; a missing script must raise FileNotFoundException.
        var config = new LauncherConfig(LaunchExe: "game.sh");
        Assert.Throws<FileNotFoundException>(() => UpdaterService.LaunchGame(_dir, config, new string[0]));

        var script = Path.Combine(_dir, "game.sh");
        // The script writes its arguments one a line to a temp file and renames it, so args.txt
        // never appears half-written; chmod makes it executable.
        File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n");
        Process.Start("chmod", "+x " + script)!.WaitForExit();
        UpdaterService.LaunchGame(_dir, config, new[] { "-server", "Nome com espaço" });

        var argsFile = Path.Combine(_dir, "args.txt");
        // Polls up to 100 times at 100 ms, about ten seconds; the argument with a space must
        // arrive as one line.
        for (var i = 0; i < 100 && !File.Exists(argsFile); i++)
            Thread.Sleep(100);
        Assert.Equal(new[] { "-server", "Nome com espaço" }, File.ReadAllLines(argsFile));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("null")]
    [InlineData("{ broken")]
    public void LoadConfigFallsBackToTheDefaults(string? json)
    {
        // Null means no file at all; the other cases write a JSON null or broken JSON, and each
        // must equal the default record.
        if (json is not null)
            File.WriteAllText(Path.Combine(_dir, "launcher.json"), json);
        Assert.Equal(new LauncherConfig(), UpdaterService.LoadConfig(_dir));
    }

    [Fact]
    public void LoadConfigReadsTheSettingsAndResolvesTheGameFolder()
    {
        File.WriteAllText(Path.Combine(_dir, "launcher.json"),
            "{\"manifest_url\": \"http://127.0.0.1/m.json\", \"game_dir\": \"Client\", \"launch_exe\": \"run.exe\"}");
        var config = UpdaterService.LoadConfig(_dir);
        Assert.Equal(new LauncherConfig("http://127.0.0.1/m.json", "Client", "run.exe"), config);

        // The Client subfolder wins when nothing exists, the base folder once run.exe sits there,
        // and the subfolder again once it exists.
        Assert.Equal(Path.Combine(_dir, "Client"), UpdaterService.ResolveGameDirectory(_dir, config));
        File.WriteAllBytes(Path.Combine(_dir, "run.exe"), Exe);
        Assert.Equal(_dir, UpdaterService.ResolveGameDirectory(_dir, config));
        Directory.CreateDirectory(Path.Combine(_dir, "Client"));
        Assert.Equal(Path.Combine(_dir, "Client"), UpdaterService.ResolveGameDirectory(_dir, config));
    }

    [Fact]
    public async Task AHashMismatchLeavesNoPartFileAndKeepsTheVersion()
    {
        // With every download corrupted, the update must fail with InvalidDataException, leave no
        // .part file and keep the marker at 3.9.
        using var server = new TestPatchServer("4.0", new() { ["TantraEternal.exe"] = Exe }) { CorruptDownloads = true };
        File.WriteAllText(Path.Combine(_dir, ".tantra-version"), "3.9");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new UpdaterService().CheckAndUpdateAsync(_dir, new LauncherConfig(server.ManifestUrl), false, _progress, default));
        Assert.Empty(Directory.GetFiles(_dir, "*.part"));
        Assert.Equal("3.9", File.ReadAllText(Path.Combine(_dir, ".tantra-version")));
    }

    [Fact]
    public async Task AManifestWithNoFilesIsRejected()
    {
        using var server = new TestPatchServer("5.0", new());
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new UpdaterService().CheckAndUpdateAsync(_dir, new LauncherConfig(server.ManifestUrl), false, _progress, default));
    }

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("/etc/passwd")]
    [InlineData("../Game2/x.dat")]
    public void ResolveSafePathRejectsPathsOutsideTheGameFolder(string path)
    {
        // The valid path resolves first; each case then tries to leave the folder by a parent
        // step, an absolute path, or a sibling Game2 whose name begins with Game.
        var gameDir = Path.Combine(_dir, "Game");
        Assert.Equal(Path.Combine(gameDir, "data", "a.pak"), UpdaterService.ResolveSafePath(gameDir, "data/a.pak"));
        Assert.Throws<InvalidOperationException>(() => UpdaterService.ResolveSafePath(gameDir, path));
    }
}
