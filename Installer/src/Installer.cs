/*
 * Installs a launcher executable embedded as a manifest resource into a local folder, either
 * through a setup window or silently as an updater started with "--update", a folder and a process
 * id. Both routes check the folder with SafeFolder and write through InstallPayload, which stages
 * the bytes in a temporary file, swaps them into place and writes a marker file that claims the
 * folder for this installer. The update route first waits for the given running launcher to exit,
 * and skips installing when the existing file's version already reaches Version. The window route
 * stores the chosen folder under the current user's registry key, and DefaultFolder proposes it on
 * the next run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.ComponentModel;

internal static class LauncherConfig {
    internal const string Version = "0.6.1";
    internal const string LauncherFile = "LORREDEX Launcher.exe";
    internal const string Website = "https://game-community.example/";
    internal const string AccountOrigin = "https://accounts.game-community.example/";
    internal const string GameAddress = "203.0.113.74:30120";
    internal const string FiveMDownload = "https://fivem.net/";
    internal const string InstallRegistryKey = @"Software\LORREDEX\GTA5 Launcher";
    /// <summary>
    /// The path starts with "/", so the Uri constructor resolves it from the origin's root:
    /// Api("news") gives the origin followed by "/api/launcher/v1/news", whatever path
    /// AccountOrigin carries.
    /// </summary>
    internal static Uri Api(string path) { return new Uri(new Uri(AccountOrigin), "/api/launcher/v1/" + path); }
    internal static readonly string LocalData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LORREDEX", "GTA5 Launcher");
    /// <summary>
    /// The decoded image is copied into a new Bitmap so it stays usable after the resource stream
    /// is disposed, which GDI+ images read by FromStream would otherwise need kept open; the caller
    /// owns the returned image.
    /// </summary>
    internal static Image Art(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (Image source = Image.FromStream(stream))
            return new Bitmap(source);
    }
}

internal static class Installer
{
    /// <summary>
    /// The folder counts as one this installer owns only when this file exists and its text equals
    /// MarkerContent exactly.
    /// </summary>
    private const string InstallMarker = "cydeza-launcher.install";
    private const string MarkerContent = "LORREDEX GTA V Launcher";

    [STAThread]
    private static int Main(string[] arguments)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exit codes are 0 for success or nothing to do, 2 for a failed update and 3 for any other
        // non-empty argument list, which opens no window.
        if (arguments.Length == 3 && arguments[0] == "--update")
        {
            try
            {
                int pid;
                // A missing, non-numeric, zero or negative process id throws here and ends in the
                // catch below, like any other update failure.
                if (!int.TryParse(arguments[2], out pid) || pid <= 0) throw new InvalidDataException();
                Update(arguments[1], pid);
                return 0;
            }
            catch (Exception)
            {
                MessageBox.Show("Не вдалося встановити оновлення. Відкрий наявний лаунчер і повтори.", "LORREDEX",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
        }
        if (arguments.Length != 0) return 3;
        using (var setup = new SetupWindow()) Application.Run(setup);
        return 0;
    }

    /// <summary>
    /// Only drive-letter paths pass: "D:\Games" is accepted, while "C:", "\\server\share" and
    /// anything holding a quote are refused before normalisation.
    /// </summary>
    private static string SafeFolder(string requested)
    {
        if (string.IsNullOrWhiteSpace(requested) || requested.Length < 4 || requested[1] != ':' ||
            (requested[2] != '\\' && requested[2] != '/') || requested.IndexOf('"') >= 0)
            throw new IOException("Вибери папку на локальному диску.");
        string full;
        // A character no path may hold, or on Windows a colon past the drive, makes GetFullPath
        // throw; that is refused as the check below refuses, not left to crash the setup window.
        try { full = Path.GetFullPath(requested).TrimEnd(Path.DirectorySeparatorChar); }
        catch (Exception error) when (error is ArgumentException || error is NotSupportedException) { throw new IOException("Вибери окрему папку для лаунчера."); }
        // After trimming the trailing separator a drive root such as "C:\" becomes "C:", length 2,
        // and is refused, whereas "C:\a", length 4, passes; any colon from index 2 on is refused
        // too.
        if (full.Length <= 3 || full.IndexOf(':', 2) >= 0)
            throw new IOException("Вибери окрему папку для лаунчера.");
        return full;
    }

    private static void Update(string requested, int pid)
    {
        string folder = SafeFolder(requested), target = Path.Combine(folder, LauncherConfig.LauncherFile);
        string marker = Path.Combine(folder, InstallMarker);
        // The update overwrites only a folder that already holds both the launcher and a matching
        // marker.
        if (!File.Exists(target) || !File.Exists(marker) || File.ReadAllText(marker) != MarkerContent)
            throw new InvalidDataException();
        Process running = null;
        // No process with that id throws ArgumentException, which leaves running null and treats
        // the launcher as already closed; using accepts the null.
        try { running = Process.GetProcessById(pid); } catch (ArgumentException) {}
        using (running) if (running != null && !running.HasExited)
        {
            // A live process must be the launcher at this exact path (case-insensitive) and must
            // exit within 15 seconds, otherwise the update fails with code 2.
            if (!string.Equals(target, running.MainModule.FileName, StringComparison.OrdinalIgnoreCase) ||
                !running.WaitForExit(15000)) throw new IOException();
        }
        var current = FileVersionInfo.GetVersionInfo(target);
        var version = new Version(current.FileMajorPart, current.FileMinorPart, current.FileBuildPart);
        if (version >= Version.Parse(LauncherConfig.Version)) return;
        // remember is false, so an update leaves the stored registry folder as it is.
        InstallPayload(folder, remember: false);
        StartLauncher(folder);
    }

    private static void InstallPayload(string destination, bool remember = true)
    {
        Directory.CreateDirectory(destination);
        string target = Path.Combine(destination, LauncherConfig.LauncherFile);
        // The Guid in "N" form makes the name unique, and FileMode.CreateNew fails rather than
        // overwrite an existing file.
        string staging = Path.Combine(destination, ".launcher-" + Guid.NewGuid().ToString("N") + ".tmp");
        string marker = Path.Combine(destination, InstallMarker);
        // The folder is refused when its marker belongs to something else, or when a launcher file
        // is present without any marker.
        if ((File.Exists(marker) && File.ReadAllText(marker) != MarkerContent) ||
            (File.Exists(target) && !File.Exists(marker)))
            throw new IOException("Папка вже містить інший лаунчер. Вибери окрему папку.");
        try
        {
            using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.exe"))
            using (FileStream output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                payload.CopyTo(output);
                // Flush(true) writes the bytes through to disk before the file is renamed into
                // place.
                output.Flush(true);
            }
            // The old file is kept beside the new one, for example "LORREDEX
            // Launcher.exe.previous.exe".
            if (File.Exists(target)) File.Replace(staging, target, target + ".previous.exe");
            else
            {
                // The marker is written under a temporary name and then moved, so a partly written
                // marker never appears under its real name; if a marker already exists, the
                // temporary one is removed in the finally.
                string markerTemp = staging + ".marker";
                try {
                    File.WriteAllText(markerTemp, MarkerContent, new UTF8Encoding(false));
                    if (!File.Exists(marker)) File.Move(markerTemp, marker);
                    // After this move the staging file no longer exists, so the outer finally
                    // deletes nothing.
                    File.Move(staging, target);
                } finally { if (File.Exists(markerTemp)) File.Delete(markerTemp); }
            }
            // Registry access failures are ignored, so the install still counts as done; only the
            // default folder on the next run is lost.
            try {
                if (remember) using (var key = Registry.CurrentUser.CreateSubKey(LauncherConfig.InstallRegistryKey))
                    key.SetValue("Directory", destination);
            } catch (UnauthorizedAccessException) {} catch (System.Security.SecurityException) {}
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>
    /// With UseShellExecute off the executable is started directly, with the install folder as its
    /// working directory; a start failure surfaces as Win32Exception, which PerformInstall reports
    /// as installed but not started.
    /// </summary>
    private static void StartLauncher(string folder)
    {
        var start = new ProcessStartInfo(Path.Combine(folder, LauncherConfig.LauncherFile));
        start.UseShellExecute = false;
        start.WorkingDirectory = folder;
        Process.Start(start);
    }

    private sealed class SetupWindow : Form
    {
        private readonly TextBox folder;
        private readonly Label status;
        private readonly Button install, browse;
        private readonly CheckBox open;
        /// <summary>
        /// Once set, the install button reads done and its next click closes the window.
        /// </summary>
        private bool finished;
        private readonly Image mark = LauncherConfig.Art("brand.png");

        internal SetupWindow()
        {
            Text = "Встановлення · LORREDEX GTA V";
            // The window shows the installer executable's own associated icon.
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(604, 390);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; BackColor = Color.FromArgb(24, 23, 28);
            ForeColor = Color.White; Font = new Font("Segoe UI", 10);
            Controls.Add(new PictureBox { Bounds = new Rectangle(27, 23, 45, 44), Image = mark, SizeMode = PictureBoxSizeMode.Zoom });
            TextAt("LORREDEX GTA V", 84, 23, 484, 36, 23, true);
            TextAt("Встановлення лаунчера", 27, 85, 540, 29, 16, true);
            TextAt("Вибери диск і папку, куди встановити лаунчер.", 28, 121, 540, 29, 10, false);
            folder = new TextBox { Bounds = new Rectangle(28, 169, 428, 31), BackColor = Color.FromArgb(39, 37, 45), ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Папка встановлення", Text = DefaultFolder() };
            Controls.Add(folder);
            browse = ButtonAt("Огляд…", 466, 166, 109, false);
            browse.Click += delegate { ChooseDirectory(); };
            open = new CheckBox { Text = "Запустити лаунчер після встановлення", Bounds = new Rectangle(28, 223, 460, 29),
                ForeColor = Color.White, Checked = true }; Controls.Add(open);
            status = TextAt("Версія " + LauncherConfig.Version, 28, 268, 547, 45, 10, false);
            install = ButtonAt("Встановити", 28, 324, 237, true);
            install.Click += delegate { PerformInstall(); };
            Button close = ButtonAt("Закрити", 277, 324, 151, false);
            close.Click += delegate { Close(); };
            AcceptButton = install;
        }

        /// <summary>
        /// Directory.Exists returns false for null, so a missing key or value, like a stored folder
        /// that no longer exists, falls back to a Programs subfolder of local application data.
        /// </summary>
        private static string DefaultFolder()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LauncherConfig.InstallRegistryKey))
            {
                string existing = key == null ? null : key.GetValue("Directory") as string;
                return Directory.Exists(existing) ? existing
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Programs", "LORREDEX GTA V");
            }
        }

        /// <summary>
        /// UseMnemonic is off so an ampersand in a path shown in the status label is displayed
        /// literally.
        /// </summary>
        private Label TextAt(string text, int x, int y, int w, int h, int size, bool bold) {
            var label = new Label { Text = text, Bounds = new Rectangle(x, y, w, h), AutoSize = false,
                UseMnemonic = false, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = Color.White }; Controls.Add(label); return label; }

        private Button ButtonAt(string text, int x, int y, int w, bool primary) {
            var button = new Button { Text = text, Bounds = new Rectangle(x, y, w, 41), FlatStyle = FlatStyle.Flat,
                ForeColor = primary ? Color.FromArgb(38, 10, 19) : Color.White, UseVisualStyleBackColor = false,
                BackColor = primary ? Color.FromArgb(255, 70, 102) : Color.FromArgb(39, 37, 45) };
            button.FlatAppearance.BorderColor = Color.FromArgb(86, 63, 74); Controls.Add(button); return button; }

        private void ChooseDirectory()
        {
            using (var picker = new FolderBrowserDialog { Description = "Папка лаунчера LORREDEX", ShowNewFolderButton = true })
            {
                // The picker starts at the typed folder only when that folder exists.
                if (Directory.Exists(folder.Text)) picker.SelectedPath = folder.Text;
                if (picker.ShowDialog(this) == DialogResult.OK) folder.Text = picker.SelectedPath;
            }
        }

        private void PerformInstall()
        {
            // After a successful install the same button closes the window instead of installing
            // again.
            if (finished) { Close(); return; }
            try
            {
                string destination = Installer.SafeFolder(folder.Text);
                Installer.InstallPayload(destination);
                status.Text = "Лаунчер встановлено в " + destination;
                status.ForeColor = Color.FromArgb(153, 228, 189);
                finished = true;
                // Inputs are locked and finished is set before the launch, so a launch failure
                // still leaves the window in its finished state.
                browse.Enabled = folder.Enabled = open.Enabled = false;
                install.Text = "Готово";
                if (open.Checked) Installer.StartLauncher(destination);
            }
            catch (UnauthorizedAccessException) { status.Text = "Немає доступу до цієї папки. Вибери папку свого користувача."; }
            catch (IOException error) { status.Text = error.Message; }
            catch (Win32Exception) { status.Text = "Лаунчер встановлено. Його можна відкрити з вибраної папки."; }
        }

        /// <summary>
        /// The brand image comes from Art and is owned by this form; the PictureBox showing it does
        /// not dispose it.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) mark.Dispose();
            base.Dispose(disposing);
        }
    }
}
