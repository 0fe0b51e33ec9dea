/*
 * Checks a remote release manifest, downloads the installer it names and launches it from a small
 * dialog. Work runs as a three-stage sequence driven by the button: with nothing found it reads
 * the manifest and compares versions, with a newer release known it downloads the installer, and
 * with a file staged it re-verifies and starts it. The fields available and staged carry the
 * current stage between clicks, working stops overlapping runs, and stop cancels in-flight
 * requests when the dialog closes. CheckNewVersion is a separate static probe that uses its own
 * short-lived client and returns only a newer version string or null.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class UpdateDialog : Form
{
    private readonly Label status;
    private readonly ProgressBar progress;
    private readonly Button check;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// Redirects are not followed, so every request goes straight to ReleaseUri. The 24 KiB buffer
    /// cap limits buffered bodies such as the manifest, while Download streams with
    /// ResponseHeadersRead.
    /// </summary>
    private readonly HttpClient network = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3), MaxResponseContentBufferSize = 24 * 1024 };
    /// <summary>
    /// The release whose version beats the installed one. It is set by the first stage and cleared
    /// on any failure so that the next click checks again.
    /// </summary>
    private LauncherRelease available;
    /// <summary>
    /// Path of a downloaded and checked installer, or null when none is waiting.
    /// </summary>
    private string staged;
    /// <summary>
    /// Both Shown and Click start Work, so this flag drops a second call while the first is still
    /// awaiting.
    /// </summary>
    private bool working;

    internal UpdateDialog() : this(true) { }

    private UpdateDialog(bool checkOnOpen)
    {
        Text = "Оновлення · CYDEZA UA";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(530, 282);
        BackColor = CydezaTheme.Surface;

        Controls.Add(CydezaTheme.Label("Оновлення", new Rectangle(26, 20, 472, 54), CydezaTheme.Title, CydezaTheme.White));
        Controls.Add(CydezaTheme.Label("Встановлена версія " + LauncherConfig.Version, new Rectangle(26, 80, 470, 24), CydezaTheme.Normal, CydezaTheme.Muted));
        status = CydezaTheme.Label("Перевіряємо реліз на сайті CYDEZA UA…", new Rectangle(26, 119, 480, 55), CydezaTheme.Normal, CydezaTheme.White);
        Controls.Add(status);
        progress = new ProgressBar { Bounds = new Rectangle(26, 186, 478, 16), Visible = false, Maximum = 100 };
        Controls.Add(progress);
        check = CydezaTheme.Button("Перевірити", new Rectangle(26, 222, 267, 39), true);
        check.Click += async delegate { await Work(); };
        var close = CydezaTheme.Button("Закрити", new Rectangle(306, 222, 198, 39), false);
        close.Click += delegate { Close(); };
        Controls.Add(check); Controls.Add(close);
        if (checkOnOpen) Shown += async delegate { await Work(); };
    }

    private static Uri ReleaseUri(string name)
    {
        // The name is appended as a rooted path, so any path on the origin is replaced. An origin
        // ending in /base/ still yields /launcher/releases/manifest.json on the same host.
        return new Uri(new Uri(Environment.GetEnvironmentVariable("CYDEZA_RELEASE_ORIGIN") ?? "https://updates.example/"), "/launcher/releases/" + name);
    }

    /// <summary>
    /// Any of the listed exception types yields null, the same as "no update", so startup callers
    /// never fail on network, parse or signature errors. Other exceptions propagate.
    /// </summary>
    internal static async Task<string> CheckNewVersion(CancellationToken cancel)
    {
        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
        {
            client.Timeout = TimeSpan.FromSeconds(7);
            client.MaxResponseContentBufferSize = 24 * 1024;
            try
            {
                LauncherRelease release = await ReadRelease(client, cancel);
                // Version compares component by component, so 1.10.0 beats 1.9.2 even though a
                // string comparison would not. A malformed version throws and falls into the catch
                // below.
                return new Version(release.version).CompareTo(new Version(LauncherConfig.Version)) > 0 ? release.version : null;
            }
            catch (Exception ex)
            {
                if (ex is HttpRequestException || ex is OperationCanceledException || ex is InvalidDataException ||
                    ex is FormatException || ex is ArgumentException || ex is InvalidOperationException ||
                    ex is System.Security.Cryptography.CryptographicException) return null;
                throw;
            }
        }
    }

    private static async Task<LauncherRelease> ReadRelease(HttpClient client, CancellationToken cancel)
    {
        using (HttpResponseMessage response = await client.GetAsync(ReleaseUri("manifest.json"), cancel))
        {
            // A non-success status turns into HttpRequestException here, before the body is read.
            response.EnsureSuccessStatusCode();
            string body = await response.Content.ReadAsStringAsync();
            return LauncherRelease.Verify(body, LauncherRelease.CurrentPublicKey());
        }
    }

    private async Task Work()
    {
        if (working) return;
        working = true;
        check.Enabled = false;
        try
        {
            if (staged != null) { StartInstaller(); return; }
            if (available == null)
            {
                status.Text = "Перевіряємо підпис релізу…";
                available = await ReadRelease(network, stop.Token);
                if (new Version(available.version).CompareTo(new Version(LauncherConfig.Version)) <= 0)
                {
                    available = null;
                    status.Text = "У тебе актуальна версія лаунчера.";
                    return;
                }
                // The size is rounded up to whole KiB: 1025 bytes gives (1025 + 1023) / 1024 = 2.
                status.Text = "Доступна версія " + available.version + " · " + ((available.size + 1023) / 1024) + " КіБ";
                check.Text = "Завантажити";
                return;
            }

            LauncherRelease release = available;
            progress.Value = 0;
            progress.Visible = true;
            status.Text = "Завантажуємо підписаний інсталятор…";
            string dir = Path.Combine(LauncherConfig.LocalData, "updates");
            Directory.CreateDirectory(dir);
            // A fresh random name combined with FileMode.CreateNew in Download means an existing
            // file is never overwritten.
            string target = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                await Download(release, target);
                staged = target;
            }
            finally { if (staged != target) TryDelete(target); }
            status.Text = "Версію " + release.version + " завантажено й перевірено.";
            check.Text = "Встановити й перезапустити";
        }
        catch (Exception ex)
        {
            // On close or dispose the failure is silent, because OnFormClosing has already
            // cancelled the work and removed the staged file.
            if (stop.IsCancellationRequested || IsDisposed) return;
            if (staged != null) TryDelete(staged);
            staged = null;
            available = null;
            progress.Visible = false;
            check.Text = "Перевірити знову";
            // Length and checksum rejections throw InvalidDataException and show the verification
            // message. Network and other errors show the connection message.
            status.Text = ex is InvalidDataException || ex is FormatException
                ? "Перевірка релізу не пройшла. Встановлення скасовано."
                : "Не вдалося отримати оновлення. Перевір з’єднання і повтори.";
        }
        finally
        {
            working = false;
            if (!IsDisposed) check.Enabled = true;
        }
    }

    private async Task Download(LauncherRelease release, string target)
    {
        using (HttpResponseMessage response = await network.GetAsync(ReleaseUri(release.file), HttpCompletionOption.ResponseHeadersRead, stop.Token))
        {
            response.EnsureSuccessStatusCode();
            // A declared Content-Length that differs from the manifest size rejects the file
            // before any bytes are written.
            if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength != release.size)
                throw new InvalidDataException("Неочікувана довжина файлу.");
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, true))
            {
                byte[] buffer = new byte[64 * 1024];
                long total = 0;
                using (CancellationTokenSource activity = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    // Caps the whole body transfer at three minutes. It also ends early when stop
                    // is cancelled.
                    activity.CancelAfter(TimeSpan.FromMinutes(3));
                    while (true)
                    {
                        int read = await input.ReadAsync(buffer, 0, buffer.Length, activity.Token);
                        if (read == 0) break;
                        total += read;
                        // A stream longer than the manifest size is rejected as soon as it
                        // overruns, without writing the extra bytes.
                        if (total > release.size) throw new InvalidDataException("Неочікувана довжина файлу.");
                        await output.WriteAsync(buffer, 0, read, activity.Token);
                        if (IsDisposed) continue;
                        // Percentage of the expected size, for example 512 KiB of 2048 KiB gives
                        // 25.
                        progress.Value = (int)(total * 100 / release.size);
                    }
                }
                // Rewinds so the checksum runs over the bytes just written, while FileShare.None
                // still keeps other handles out.
                output.Position = 0;
                if (!release.VerifyInstaller(output)) throw new InvalidDataException("Контрольна сума не збігається.");
            }
        }
    }

    /// <summary>
    /// The file is checked again under an open read handle with FileShare.Read. Writers stay
    /// blocked between the check and the process start.
    /// </summary>
    private void StartInstaller()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // Without the marker file next to the executable, the launcher is treated as a portable
        // copy. The installer then starts with no arguments and the launcher keeps running.
        if (!File.Exists(Path.Combine(dir, "cydeza-launcher.install")))
        {
            status.Text = "Це портативна копія. Відкрий завантажений інсталятор, щоб вибрати папку.";
            using (FileStream verified = File.Open(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!available.VerifyInstaller(verified)) throw new InvalidDataException();
                ProcessStartInfo start = new ProcessStartInfo(staged) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(staged) };
                Process.Start(start);
            }
            staged = null;
            return;
        }
        using (FileStream verified = File.Open(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (!available.VerifyInstaller(verified)) throw new InvalidDataException();
            // The trailing separator was trimmed so the path does not end in a backslash, which
            // would escape the closing quote when the installer parses its command line.
            string args = "--update \"" + dir + "\" " + Process.GetCurrentProcess().Id;
            ProcessStartInfo start = new ProcessStartInfo(staged, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(staged) };
            Process.Start(start);
        }
        staged = null;
        // After handing the installer its target folder and this process id, the launcher exits.
        Application.Exit();
    }

    /// <summary>
    /// Only I/O and access errors are swallowed; anything else still propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling first makes pending awaits in Work end through the silent branch of its
        // catch.
        stop.Cancel();
        if (staged != null) TryDelete(staged);
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The shared client is disposed here because it lives for the whole dialog.
        if (disposing) network.Dispose();
        base.Dispose(disposing);
    }
}
