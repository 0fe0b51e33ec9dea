/*
 * Tests of the launcher's start-up and of GameSetup's checks. The built launcher is run once with
 * an argument to check its exit code, then a LauncherForm and a GameSetup dialog are opened on the
 * shared UI thread and read through their private fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("programs")]
public sealed class LauncherTests
{
    [Fact]
    public void StartOpensSignInAndAnyArgumentExitsWithThree()
    {
        Assert.Equal(3, Sandbox.Run("CYDEZA UA Launcher.exe", "--help"));
        using (var window = new Window<LauncherForm>(() => new LauncherForm()))
        {
            Assert.Equal(AccountPage.Login, window.On(form => (AccountPage)Sandbox.Field(form, "page")));
            Assert.True(window.On(form => ((Panel)Sandbox.Field(form, "surface")).Controls.OfType<Label>().Any(label => label.Text == "Вхід у CYDEZA UA")));
        }
    }

    [Fact]
    public void GameFilesFollowTheChosenFolderAndFiveM()
    {
        string fivem = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.exe");
        string folder = Path.Combine(Sandbox.Home, "GTA V Legacy");
        Directory.CreateDirectory(folder);
        // The saved folder is deleted first, so HasGame starts false whatever an earlier test
        // wrote. Passing false means an absent key raises no error.
        Registry.CurrentUser.DeleteSubKeyTree(LauncherConfig.InstallRegistryKey, false);
        using (var window = new Window<GameSetup>(() => new GameSetup()))
        {
            // A folder without GTA5.exe is refused and not remembered.
            window.Do(setup => Sandbox.Call(typeof(GameSetup), setup, "UseGameFolder", folder));
            Assert.False(GameSetup.HasGame());
            File.WriteAllText(Path.Combine(folder, "GTA5.exe"), "");
            // Adding GTA5.exe afterwards is not enough, because the refused folder was never
            // saved.
            Assert.False(GameSetup.HasGame());
            window.Do(setup => Sandbox.Call(typeof(GameSetup), setup, "UseGameFolder", folder));
            Assert.True(GameSetup.HasGame());
            Assert.Equal("GTA V Legacy: знайдено", window.On(setup => ((Label)Sandbox.Field(setup, "game")).Text));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(fivem));
        // AccountTests.GameFiles may have left FiveM.exe here, so it is removed to test the false
        // case and deleted again at the end.
        File.Delete(fivem);
        Assert.False(GameSetup.HasFiveM());
        File.WriteAllText(fivem, "");
        Assert.True(GameSetup.HasFiveM());
        File.Delete(fivem);
    }
}
