/*
 * Runs the whole setup from one window. On Load, StartAsync fetches the manifest off the UI thread
 * and, only if that works, fills in a detected game folder. Each later change to the folder runs
 * UpdateReadiness, which enables Install only while the manifest's markers are found there.
 * InstallAsync passes the manifest and folder to PackInstaller on a worker thread, routes its
 * progress back through BeginInvoke and shows the outcome in the status label. Revert deletes the
 * manifest's marker file, and Play starts the game executable; _manifest being null blocks both
 * install and the readiness check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace InfinityInstaller
{
    public class MainForm : Form
    {
        /// <summary>
        /// Process name without the .exe extension, as GetProcessesByName expects.
        /// </summary>
        const string GameProcessName = "AdventureQuest Worlds Infinity";
        /// <summary>
        /// Null until StartAsync succeeds; UpdateReadiness and SetBusy both read it, so Install
        /// stays disabled while it is null.
        /// </summary>
        Manifest _manifest;

        readonly TextBox _folder = new TextBox();
        readonly Button _browse = new Button();
        readonly Button _install = new Button();
        readonly Button _play = new Button();
        readonly LinkLabel _revert = new LinkLabel();
        readonly ProgressBar _progress = new ProgressBar();
        readonly Label _status = new Label();

        public MainForm()
        {
            Text = "InfinityServer Setup";
            ClientSize = new Size(560, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f);
            BackColor = Color.FromArgb(29, 33, 39);
            ForeColor = Color.FromArgb(230, 233, 239);

            var title = new Label
            {
                Text = "Install the InfinityServer client mod",
                Font = new Font("Segoe UI", 13.0f, FontStyle.Bold),
                ForeColor = Color.FromArgb(230, 233, 239),
                Location = new Point(18, 16),
                AutoSize = true,
            };
            var intro = new Label
            {
                Text = "This adds InfinityServer to your existing AdventureQuest Worlds Infinity install. " +
                       "The official game stays where it is — you can switch back at any time.",
                ForeColor = Color.FromArgb(154, 164, 178),
                Location = new Point(20, 44),
                Size = new Size(520, 34),
            };

            var folderLabel = new Label
            {
                Text = "Game folder",
                ForeColor = Color.FromArgb(154, 164, 178),
                Location = new Point(20, 88),
                AutoSize = true,
            };
            _folder.Location = new Point(20, 106);
            _folder.Size = new Size(430, 24);
            _folder.BackColor = Color.FromArgb(47, 54, 64);
            _folder.ForeColor = Color.FromArgb(230, 233, 239);
            _folder.BorderStyle = BorderStyle.FixedSingle;
            // TextChanged also fires when code sets Text, so detection and Browse both re-run the
            // readiness check.
            _folder.TextChanged += (s, e) => UpdateReadiness();

            _browse.Text = "Browse…";
            _browse.Location = new Point(458, 105);
            _browse.Size = new Size(82, 26);
            StyleButton(_browse, Color.FromArgb(47, 54, 64));
            _browse.Click += (s, e) => Browse();

            _progress.Location = new Point(20, 146);
            _progress.Size = new Size(520, 8);
            _progress.Style = ProgressBarStyle.Continuous;

            _status.Location = new Point(20, 160);
            _status.Size = new Size(520, 28);
            _status.ForeColor = Color.FromArgb(154, 164, 178);
            _status.Text = "Looking for your game…";

            _install.Text = "Install";
            _install.Location = new Point(20, 194);
            _install.Size = new Size(130, 34);
            StyleButton(_install, Color.FromArgb(91, 140, 255));
            // Stays disabled until a manifest has arrived and the folder passes the marker check.
            _install.Enabled = false;
            // InstallAsync catches every exception itself, so nothing escapes this event handler
            // into the message loop.
            _install.Click += async (s, e) => await InstallAsync();

            _play.Text = "Play";
            _play.Location = new Point(160, 194);
            _play.Size = new Size(100, 34);
            StyleButton(_play, Color.FromArgb(47, 54, 64));
            _play.Visible = false;
            _play.Click += (s, e) => Play();

            _revert.Text = "Switch back to official AE";
            _revert.Location = new Point(300, 203);
            _revert.AutoSize = true;
            _revert.LinkColor = Color.FromArgb(154, 164, 178);
            _revert.ActiveLinkColor = Color.FromArgb(224, 133, 133);
            _revert.Click += (s, e) => Revert();

            Controls.AddRange(new Control[] { title, intro, folderLabel, _folder, _browse,
                                              _progress, _status, _install, _play, _revert });

            // Starting on Load rather than in the constructor lets the window appear while the
            // network call runs.
            Load += async (s, e) => await StartAsync();
        }

        static void StyleButton(Button button, Color back)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(58, 65, 80);
            button.BackColor = back;
            button.ForeColor = Color.White;
            button.UseVisualStyleBackColor = false;
        }

        async Task StartAsync()
        {
            // The OR adds TLS 1.2 and keeps the protocols already enabled; it must happen before
            // the first HTTPS request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            _status.Text = "Checking for the current client pack…";

            string error = null;
            // The fetch blocks, so it runs on the thread pool; the lambda writes the out error,
            // which is read after the await.
            _manifest = await Task.Run(() => Manifest.Fetch(out error));

            // Without a manifest the form stops here with Install disabled and no folder
            // detection.
            if (_manifest == null)
            {
                _status.ForeColor = Color.FromArgb(224, 133, 133);
                _status.Text = "Could not reach InfinityServer: " + error;
                return;
            }

            // Detection reads the registry and disk, so it also runs off the UI thread; a null
            // result leaves the box empty for the user.
            string detected = await Task.Run(() => GameFinder.Detect());
            if (detected != null) _folder.Text = detected;
            // Called explicitly because leaving Text unchanged raises no TextChanged.
            UpdateReadiness();
        }

        void UpdateReadiness()
        {
            // TextChanged can fire before StartAsync has finished, and without a manifest there
            // are no markers to check.
            if (_manifest == null) return;
            bool ready = GameFinder.LooksLikeGame(_folder.Text, _manifest.GameMarkers ?? new string[0]);
            _install.Enabled = ready;
            _status.ForeColor = ready ? Color.FromArgb(154, 164, 178) : Color.FromArgb(224, 133, 133);
            // Pack size in bytes divided by 1048576 gives MB to one decimal; 52428800 bytes shows
            // as 50.0 MB, and no pack shows 0.0.
            _status.Text = ready
                ? "Ready to install — " + ((_manifest.Pack == null ? 0 : _manifest.Pack.Size) / 1048576.0).ToString("N1") + " MB to download."
                : "Pick the folder AdventureQuest Worlds Infinity is installed in " +
                  "(in Steam: Manage → Browse local files).";
        }

        void Browse()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Where is AdventureQuest Worlds Infinity installed?";
                // The dialog starts at the current text only if it names an existing folder.
                if (Directory.Exists(_folder.Text)) dialog.SelectedPath = _folder.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
            }
        }

        async Task InstallAsync()
        {
            // Checked once, at click time, because a running game keeps these files locked.
            if (IsGameRunning())
            {
                MessageBox.Show(this, "Close AdventureQuest Worlds Infinity first — Windows locks these files while the game is running.",
                                "The game is open", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy(true);
            // Read on the UI thread because the worker must not touch the TextBox.
            string folder = _folder.Text;
            // The installer calls this from its worker thread, so each update is posted to the UI
            // thread; a negative percent switches to marquee, and values above 100 are capped.
            var installer = new PackInstaller((text, percent) => BeginInvoke(new Action(() =>
            {
                _status.Text = text;
                _progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (percent >= 0) _progress.Value = Math.Min(percent, 100);
            })));

            try
            {
                // After the await, execution is back on the UI thread, so the controls below are
                // set directly.
                await Task.Run(() => installer.Install(_manifest, folder));

                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                _status.ForeColor = Color.FromArgb(139, 201, 139);
                _status.Text = "Installed. Start the game and sign in with your InfinityServer account.";
                _play.Visible = true;
            }
            catch (UnauthorizedAccessException)
            {
                Fail("Windows would not let this write to the game folder.");
                // On Yes, RelaunchElevated starts an elevated copy and closes this form.
                if (MessageBox.Show(this, "Windows blocked writing to the game folder. Restart the installer as administrator and try again?",
                                    "Permission needed", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    RelaunchElevated();
            }
            catch (PackVerificationException error)
            {
                // The verification message is already written for the user, so it is shown without
                // a prefix.
                Fail(error.Message);
            }
            catch (Exception error)
            {
                Fail("Install failed: " + error.Message);
            }
            finally
            {
                // Runs on every outcome so the controls are always unlocked again.
                SetBusy(false);
            }
        }

        void Fail(string message)
        {
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _status.ForeColor = Color.FromArgb(224, 133, 133);
            _status.Text = message;
        }

        void SetBusy(bool busy)
        {
            // Only the manifest is checked here; the marker check runs again on the next folder
            // change.
            _install.Enabled = !busy && _manifest != null;
            _browse.Enabled = !busy;
            _folder.Enabled = !busy;
            _revert.Enabled = !busy;
        }

        static bool IsGameRunning()
        {
            return Process.GetProcessesByName(GameProcessName).Any();
        }

        void RelaunchElevated()
        {
            try
            {
                // The runas verb with shell execute asks Windows for elevation; declining the
                // prompt throws, which the catch below reports.
                Process.Start(new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Verb = "runas",
                    UseShellExecute = true,
                });
                // This form closes only after the elevated copy has started.
                Close();
            }
            catch (Exception error)
            {
                Fail("Could not restart as administrator: " + error.Message);
            }
        }

        void Play()
        {
            // The executable is expected directly inside the chosen folder, which also becomes the
            // working directory.
            string exe = Path.Combine(_folder.Text, "AdventureQuest Worlds Infinity.exe");
            try
            {
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = _folder.Text, UseShellExecute = true });
            }
            catch (Exception error)
            {
                Fail("Could not start the game: " + error.Message);
            }
        }

        void Revert()
        {
            // The manifest's marker is used when set; with no manifest or an empty value, the
            // built-in relative path is used.
            string marker = _manifest == null || string.IsNullOrEmpty(_manifest.RevertMarker)
                ? @"UserData\infinity_api.txt"
                : _manifest.RevertMarker;
            // Forward slashes in the manifest value become backslashes before joining.
            string path = Path.Combine(_folder.Text, marker.Replace('/', '\\'));

            // Stops any marker that resolves outside the folder, for example one with ..\
            // segments, from deleting files elsewhere.
            if (!IsUnder(_folder.Text, path))
            {
                Fail("The revert marker points outside the game folder.");
                return;
            }

            // A missing marker file means there is nothing to undo, so nothing is touched.
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "This install already points at official AE.", "Nothing to undo",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                File.Delete(path);
                _status.ForeColor = Color.FromArgb(154, 164, 178);
                _status.Text = "Switched back to official AE. Install again whenever you want to return.";
            }
            catch (Exception error)
            {
                Fail("Could not remove the marker: " + error.Message);
            }
        }

        static bool IsUnder(string folder, string path)
        {
            // An empty folder resolves against the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // The trailing separator keeps C:\Game from matching C:\GameOld\x, because the prefix
            // has to be C:\Game\.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
            // Comparison ignores case, the same way Windows compares paths.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
