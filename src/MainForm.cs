/*
 * Builds the launcher window, runs an update check on the game directory as soon as the window
 * appears, and lets the player start the game when the check ends. The constructor resolves the
 * config and game directory once, and every update run and the launch reuse them. Each run swaps
 * in a fresh cancellation source, reports progress to the status label and bar, and re-enables the
 * buttons when it ends. Closing the form cancels the current run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TantraLauncher
{
    public sealed class MainForm : Form
    {
        private readonly UpdaterService _updater = new(null);
        private readonly Label _titleLabel;
        private readonly Label _versionLabel;
        private readonly Label _statusLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _playButton;
        private readonly Button _verifyButton;
        private readonly LauncherConfig _config;
        private readonly string _gameDir;
        private readonly string[] _extraArgs;
        /// <summary>
        /// Replaced at the start of each update run; the form-closing handler cancels whichever
        /// source is current at that moment.
        /// </summary>
        private CancellationTokenSource _cts = new();

        public MainForm(string[] extraArgs)
        {
            _extraArgs = extraArgs;
            var baseDir = AppContext.BaseDirectory;
            // The config and game directory are resolved before any control is built, so if either
            // call throws, the constructor fails and no window is shown.
            _config = UpdaterService.LoadConfig(baseDir);
            _gameDir = UpdaterService.ResolveGameDirectory(baseDir, _config);

            Text = "Tantra Eternal — Launcher";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 230);
            BackColor = Color.FromArgb(14, 12, 22);
            ForeColor = Color.FromArgb(236, 228, 210);

            _titleLabel = new Label
            {
                Text = "TANTRA ETERNAL",
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 192, 96),
                Location = new Point(22, 18),
                AutoSize = true,
            };

            _versionLabel = new Label
            {
                Text = "Verificando versão...",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(180, 174, 160),
                Location = new Point(24, 52),
                AutoSize = true,
            };

            _statusLabel = new Label
            {
                Text = "Iniciando verificação...",
                Font = new Font("Segoe UI", 9.5F),
                ForeColor = Color.FromArgb(230, 224, 210),
                Location = new Point(24, 88),
                Size = new Size(472, 24),
            };

            _progressBar = new ProgressBar
            {
                Location = new Point(24, 118),
                Size = new Size(472, 22),
                Minimum = 0,
                Maximum = 100,
            };

            // Both buttons start disabled and are enabled only by RunUpdateAsync once a check has
            // finished or failed.
            _playButton = new Button
            {
                Text = "Jogar",
                Enabled = false,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(198, 148, 56),
                ForeColor = Color.FromArgb(18, 14, 10),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(356, 164),
                Size = new Size(140, 38),
            };
            _playButton.FlatAppearance.BorderSize = 0;
            _playButton.Click += (_, _) => OnPlayClicked();

            _verifyButton = new Button
            {
                Text = "Verificar arquivos",
                Enabled = false,
                Font = new Font("Segoe UI", 9.5F),
                BackColor = Color.FromArgb(34, 30, 48),
                ForeColor = Color.FromArgb(228, 220, 204),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(24, 164),
                Size = new Size(156, 38),
            };
            _verifyButton.FlatAppearance.BorderColor = Color.FromArgb(95, 80, 52);
            _verifyButton.Click += async (_, _) => await RunUpdateAsync(forceVerify: true);

            Controls.AddRange(new Control[]
            {
                _titleLabel,
                _versionLabel,
                _statusLabel,
                _progressBar,
                _verifyButton,
                _playButton,
            });

            // The first check runs when the window is first displayed rather than in the
            // constructor, so progress reports have a visible form to draw on; it does not force
            // verification.
            Shown += async (_, _) => await RunUpdateAsync(forceVerify: false);
            // Signals the current run's token so the updater can stop when the window is closed.
            FormClosing += (_, _) => _cts.Cancel();
        }

        private async Task RunUpdateAsync(bool forceVerify)
        {
            // Cancels any earlier run, then gives this run its own token source so that earlier
            // cancellation cannot affect it.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
            // Both buttons stay disabled for the whole run, so Verify cannot start an overlapping
            // run and Play cannot launch while files may be changing.
            _playButton.Enabled = false;
            _verifyButton.Enabled = false;
            _progressBar.Value = 0;

            // Progress<T> captures the UI synchronization context here, so this callback runs on
            // the UI thread even when the updater reports from another thread.
            var progress = new Progress<UpdateProgress>(p =>
            {
                // Byte counts appear only when the total is known; for example, 5242880 of
                // 10485760 bytes shows as "(5.0 / 10.0 MB)" after the message.
                _statusLabel.Text = p.TotalBytes > 0
                    ? $"{p.Message} ({p.DownloadedBytes / 1024d / 1024d:F1} / {p.TotalBytes / 1024d / 1024d:F1} MB)"
                    : p.Message;
                // Clamped because ProgressBar.Value throws for values outside Minimum..Maximum.
                _progressBar.Value = Math.Clamp(p.Percent, 0, 100);
            });

            try
            {
                var (updated, patchVersion, message) = await _updater.CheckAndUpdateAsync(
                    _gameDir,
                    _config,
                    forceVerify,
                    progress,
                    _cts.Token);

                // A patch version of "offline" marks a run without the patch server; any other
                // value is shown as the current version.
                _versionLabel.Text = patchVersion == "offline"
                    ? "Modo local (sem conexão com patch server)"
                    : "Versão atual: " + patchVersion;

                // An empty message keeps whatever the last progress report wrote.
                if (!string.IsNullOrEmpty(message))
                    _statusLabel.Text = message;

                _progressBar.Value = 100;
                // Play depends only on the launch executable existing in the game directory, not
                // on whether anything was updated.
                _playButton.Enabled = File.Exists(Path.Combine(_gameDir, _config.LaunchExe));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation ends the run silently above; any other failure is shown here, and
                // Play is still enabled if the executable exists.
                _statusLabel.Text = "Erro: " + ex.Message;
                _playButton.Enabled = File.Exists(Path.Combine(_gameDir, _config.LaunchExe));
            }
            finally
            {
                // Runs after success, error and cancellation, so the player can always start a
                // verification again.
                _verifyButton.Enabled = true;
            }
        }

        private void OnPlayClicked()
        {
            try
            {
                // The launcher closes only after the launch call returns; if it throws, the error
                // is shown and the window stays open.
                UpdaterService.LaunchGame(_gameDir, _config, _extraArgs);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Erro ao iniciar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
