/*
 * Checks the update flow end to end. The first three tests write the built installer into the
 * releases folder under a versioned file name. They then open a launcher form or update dialog
 * through Window and compare the text of private controls, which they read by name with
 * Sandbox.Field. Comparing the staging folder's files before and after each step finds the one new
 * download, or shows that none was kept. The last test signs JSON manifests with temporary RSA
 * keys to call LauncherRelease.Verify directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The update check and the Updates dialog against the stand-in release site, which publishes the
/// project's own built installer under a release name.
/// </summary>
[Collection("programs")]
public sealed class UpdateTests
{
    private static readonly string Updates = Path.Combine(LauncherConfig.LocalData, "updates");
    /// <summary>
    /// Read once when the class loads; every published release carries these bytes, so downloads
    /// are compared against this array.
    /// </summary>
    private static readonly byte[] Installer = File.ReadAllBytes(Path.Combine(Sandbox.Output, "CYDEZA-UA-Setup.exe"));

    private static string Publish(string version)
    {
        // Deleting earlier files leaves only the new version visible, so publishing 0.6.1 after
        // 0.6.2 really replaces the newer release.
        foreach (string old in Directory.GetFiles(Sandbox.Releases)) File.Delete(old);
        string file = Path.Combine(Sandbox.Releases, LauncherRelease.FileFor(version));
        File.WriteAllBytes(file, Installer);
        return file;
    }

    /// <summary>
    /// Returns an empty array when the folder has not been created yet, so the before-snapshot
    /// works ahead of any first download.
    /// </summary>
    private static string[] Staged() { return Directory.Exists(Updates) ? Directory.GetFiles(Updates) : new string[0]; }

    private static void Press(Window<UpdateDialog> window) { window.Do(dialog => ((Button)Sandbox.Field(dialog, "check")).PerformClick()); }

    private static void Reach(Window<UpdateDialog> window, string status) { window.Until(dialog => ((Label)Sandbox.Field(dialog, "status")).Text == status, "«" + status + "»"); }

    [Fact]
    public async Task StartCheckReportsOnlyANewerRelease()
    {
        Publish("0.6.2");
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
            window.Until(form => ((Button)Sandbox.Field(form, "updateButton")).Text == "Оновити" && ((Label)Sandbox.Field(form, "appStatus")).Text == "Доступна версія 0.6.2 · «Оновити»", "the update notice");
        // With only 0.6.1 published, the check must return null: that release does not count as
        // newer.
        Publish("0.6.1");
        Assert.Null(await UpdateDialog.CheckNewVersion(CancellationToken.None));
    }

    [Fact]
    public void UpdatesDialogDownloadsVerifiesAndStartsTheInstaller()
    {
        Publish("0.6.2");
        string[] before = Staged();
        using (var window = new Window<UpdateDialog>(() => new UpdateDialog()))
        {
            // The size is rounded up to whole KiB, so a 1025-byte installer gives (1025 + 1023) /
            // 1024 = 2.
            Reach(window, "Доступна версія 0.6.2 · " + (Installer.Length + 1023) / 1024 + " КіБ");
            Press(window);
            Reach(window, "Версію 0.6.2 завантажено й перевірено.");
            // Single demands exactly one new file in the staging folder, the download itself.
            string staged = Staged().Except(before).Single();
            Assert.Equal(Installer, File.ReadAllBytes(staged));
            // The test's own folder has no install marker, so the copy counts as portable.
            Press(window);
            Reach(window, "Це портативна копія. Відкрий завантажений інсталятор, щоб вибрати папку.");
            // Polls every 100 ms for up to 30 seconds, looking for a /proc entry whose cmdline
            // contains the staged path. IOException is treated as no match, since processes can
            // vanish between listing and reading. The match is killed so the installer does not
            // keep running.
            for (DateTime end = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                string running = Directory.GetDirectories("/proc").FirstOrDefault(process => { try { return File.ReadAllText(process + "/cmdline").Contains(staged); } catch (IOException) { return false; } });
                if (running != null) { System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(running))).Kill(); break; }
                Assert.True(DateTime.UtcNow < end, "the installer did not start");
            }
        }
    }

    [Fact]
    public void ADownloadThatDiffersFromTheManifestIsRefusedAndDeleted()
    {
        string file = Publish("0.6.2");
        string[] before = Staged();
        // The two variants differ in size: longer has one extra zero byte, while altered keeps the
        // length but inverts byte 100, so only a content check can catch it.
        byte[] longer = Installer.Concat(new byte[] { 0 }).ToArray(), altered = Installer.Select((value, index) => index == 100 ? (byte)~value : value).ToArray();
        using (var window = new Window<UpdateDialog>(() => new UpdateDialog()))
        {
            foreach (byte[] changed in new[] { longer, altered })
            {
                // Each round restores the genuine bytes so the dialog can report the valid release
                // before the file is swapped.
                File.WriteAllBytes(file, Installer);
                // The first round uses the check the dialog runs on opening; the second presses
                // first to bring it back to the available status.
                if (changed == altered) Press(window);
                Reach(window, "Доступна версія 0.6.2 · " + (Installer.Length + 1023) / 1024 + " КіБ");
                File.WriteAllBytes(file, changed);
                Press(window);
                Reach(window, "Перевірка релізу не пройшла. Встановлення скасовано.");
                // A refused download must leave the staging folder exactly as before.
                Assert.Equal(before, Staged());
            }
        }
    }

    private static string Manifest(RSACryptoServiceProvider key, object release)
    {
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(release));
        // Signs exactly the serialized UTF-8 bytes with RSA over SHA-256, then stores payload and
        // signature as Base64.
        return new JavaScriptSerializer().Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
    }

    [Fact]
    public void VerifyRefusesOtherKeysShortKeysAndBadFields()
    {
        using (var key = new RSACryptoServiceProvider(3072))
        using (var shortKey = new RSACryptoServiceProvider(2048))
        {
            string publicKey = key.ToXmlString(false), sha256 = new string('a', 64);
            var release = new { version = "0.7.0", file = "CYDEZA-UA-Setup-0.7.0.exe", sha256, size = 4096L };
            Assert.Equal("0.7.0", LauncherRelease.Verify(Manifest(key, release), publicKey).version);
            // The same manifest must fail under the application's current public key, and a
            // correctly signed one under a 2048-bit key must fail too.
            Assert.Throws<InvalidDataException>(() => LauncherRelease.Verify(Manifest(key, release), LauncherRelease.CurrentPublicKey()));
            Assert.Throws<InvalidDataException>(() => LauncherRelease.Verify(Manifest(shortKey, release), shortKey.ToXmlString(false)));
            // Each entry is validly signed but has one bad field: a file name with another
            // version, an uppercase hash, or a size of 1023.
            foreach (object bad in new object[] {
                new { version = "0.7.0", file = "CYDEZA-UA-Setup-0.7.1.exe", sha256, size = 4096L },
                new { version = "0.7.0", file = "CYDEZA-UA-Setup-0.7.0.exe", sha256 = sha256.ToUpperInvariant(), size = 4096L },
                new { version = "0.7.0", file = "CYDEZA-UA-Setup-0.7.0.exe", sha256, size = 1023L } })
                Assert.Throws<InvalidDataException>(() => LauncherRelease.Verify(Manifest(key, bad), publicKey));
        }
    }
}
