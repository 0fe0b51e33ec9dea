/*
 * A fixed-size dialog that reports whether the GTA V game folder and the FiveM client are present,
 * lets the user pick and remember the game folder, and opens the FiveM download link. HasGame
 * reads the remembered folder from a per-user registry value through GameFolder and looks for
 * GTA5.exe in it, while HasFiveM checks one fixed per-user path. The constructor fills the two
 * status lines once through ShowState. A picked folder passes through UseGameFolder, which stores
 * it only after finding GTA5.exe and then refreshes those lines.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class GameSetup : Form
{
    /// <summary>
    /// status keeps the last message from choosing a folder or opening the link, while game and
    /// fivem are rewritten by every ShowState call.
    /// </summary>
    private readonly Label game, fivem, status;

    internal GameSetup()
    {
        Text = "Ігрові файли · CYDEZA UA";
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(530, 300);
        BackColor = CydezaTheme.Surface;

        Controls.Add(CydezaTheme.Label("Ігрові файли", new Rectangle(26, 20, 472, 54), CydezaTheme.Title, CydezaTheme.White));
        game = CydezaTheme.Label("", new Rectangle(26, 84, 478, 24), CydezaTheme.Normal, CydezaTheme.White);
        fivem = CydezaTheme.Label("", new Rectangle(26, 114, 478, 24), CydezaTheme.Normal, CydezaTheme.White);
        status = CydezaTheme.Label("", new Rectangle(26, 146, 478, 46), CydezaTheme.Small, CydezaTheme.Muted);
        Controls.Add(game); Controls.Add(fivem); Controls.Add(status);
        var choose = CydezaTheme.Button("Вибрати папку гри", new Rectangle(26, 198, 230, 39), true);
        choose.Click += delegate { ChooseGame(); };
        var download = CydezaTheme.Button("Завантажити FiveM", new Rectangle(266, 198, 238, 39), false);
        download.Click += delegate { OpenDownload(); };
        var close = CydezaTheme.Button("Закрити", new Rectangle(26, 246, 478, 39), false);
        close.Click += delegate { Close(); };
        Controls.Add(choose); Controls.Add(download); Controls.Add(close);
        // The status lines start empty, so they are filled once here. Afterwards only a folder
        // that is accepted refreshes them, so a FiveM install made while the dialog is open shows
        // only after such a choice.
        ShowState();
    }

    /// <summary>
    /// FiveM installs its client per user, into %LOCALAPPDATA%\FiveM.
    /// </summary>
    internal static bool HasFiveM()
    {
        return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe"));
    }

    internal static bool HasGame()
    {
        // A missing key or value gives null, so the answer is false until a folder has been saved.
        // A saved folder that no longer holds GTA5.exe also gives false.
        string folder = GameFolder();
        return folder != null && File.Exists(Path.Combine(folder, "GTA5.exe"));
    }

    /// <summary>
    /// The chosen game folder is remembered per user under the launcher's own key, so it holds between
    /// starts.
    /// </summary>
    private static string GameFolder()
    {
        // OpenSubKey gives null before the first accepted folder has created the key, and the as
        // cast turns a value of any other registry type into null too.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LauncherConfig.InstallRegistryKey))
            return key == null ? null : key.GetValue("GameDirectory") as string;
    }

    private void ShowState()
    {
        bool hasGame = HasGame(), hasFiveM = HasFiveM();
        game.Text = "GTA V Legacy: " + (hasGame ? "знайдено" : "не знайдено");
        game.ForeColor = hasGame ? CydezaTheme.Success : CydezaTheme.Bright;
        fivem.Text = "FiveM: " + (hasFiveM ? "знайдено" : "не знайдено");
        fivem.ForeColor = hasFiveM ? CydezaTheme.Success : CydezaTheme.Bright;
    }

    private void ChooseGame()
    {
        // Cancelling the picker gives a result other than OK, so nothing is saved and the status
        // line stays as it was.
        using (var picker = new FolderBrowserDialog { Description = "Папка GTA V Legacy", ShowNewFolderButton = false })
            if (picker.ShowDialog(this) == DialogResult.OK) UseGameFolder(picker.SelectedPath);
    }

    /// <summary>
    /// A folder without GTA5.exe is refused and not remembered, so HasGame keeps its answer.
    /// </summary>
    private void UseGameFolder(string folder)
    {
        // The same test HasGame makes is run on the new path before anything is written, so a
        // refused folder never replaces the remembered one. ShowState is skipped on refusal
        // because its output could not change.
        if (!File.Exists(Path.Combine(folder, "GTA5.exe"))) { status.Text = "У цій папці немає GTA5.exe. Вибери папку GTA V Legacy."; return; }
        // CreateSubKey creates the key on first use and opens it for writing, so unlike the read
        // in GameFolder no null case arises here.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(LauncherConfig.InstallRegistryKey))
            key.SetValue("GameDirectory", folder);
        status.Text = "Папку гри збережено: " + folder;
        ShowState();
    }

    private void OpenDownload()
    {
        // UseShellExecute hands the address to Windows' default handler instead of running it as a
        // program. A Win32Exception is shown on the status line and leaves the dialog open.
        try { Process.Start(new ProcessStartInfo(LauncherConfig.FiveMDownload) { UseShellExecute = true }); }
        catch (Win32Exception) { status.Text = "Windows не вдалося відкрити це посилання."; }
    }
}
