/*
 * Tests for the setup program. The setup assembly is loaded by name so that its internal Installer
 * type can be driven through Sandbox.Call, and the built executable is run once under Mono to
 * check its exit code. The install tests call InstallPayload and SafeFolder directly and inspect
 * the files left behind.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

[Collection("programs")]
public sealed class InstallerTests
{
    private static readonly Type Installer = Assembly.Load("CYDEZA-UA-Setup").GetType("Installer");
    private const string Launcher = "LORREDEX Launcher.exe";

    [Fact]
    public void AnyOtherArgumentsExitWithThree()
    {
        Assert.Equal(3, Sandbox.Run("CYDEZA-UA-Setup.exe", "--update only-two"));
    }

    /// <summary>
    /// No Linux path passes SafeFolder, so the install is driven from InstallPayload, which
    /// PerformInstall calls next.
    /// </summary>
    [Fact]
    public void InstallWritesLauncherAndMarkerAndKeepsThePreviousCopy()
    {
        string folder = Path.Combine(Sandbox.Home, "install-" + Guid.NewGuid().ToString("N"));
        Sandbox.Call(Installer, null, "InstallPayload", folder, true);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Sandbox.Output, "CYDEZA UA Launcher.exe")), File.ReadAllBytes(Path.Combine(folder, Launcher)));
        Assert.Equal("LORREDEX GTA V Launcher", File.ReadAllText(Path.Combine(folder, "cydeza-launcher.install")));
        Sandbox.Call(Installer, null, "InstallPayload", folder, true);
        Assert.True(File.Exists(Path.Combine(folder, Launcher + ".previous.exe")));
        // Three files: the launcher, the marker, and the copy of the launcher that the second
        // install kept.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void ForeignFoldersAreRefused()
    {
        string foreign = Directory.CreateDirectory(Path.Combine(Sandbox.Home, "foreign-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(foreign, "cydeza-launcher.install"), "another launcher");
        Assert.Throws<IOException>(() => Sandbox.Call(Installer, null, "InstallPayload", foreign, true));
        string unmarked = Directory.CreateDirectory(Path.Combine(Sandbox.Home, "unmarked-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(unmarked, Launcher), "");
        Assert.Throws<IOException>(() => Sandbox.Call(Installer, null, "InstallPayload", unmarked, true));
        // The refused install left the unmarked launcher file as it was, still empty.
        Assert.Equal("", File.ReadAllText(Path.Combine(unmarked, Launcher)));
        // The list covers a Linux path, a relative path, a path ending in a quote, a network
        // share, a drive root and a path with a NUL character.
        foreach (string requested in new[] { "/tmp/games", "Games", @"C:\Games""", @"\\server\share", @"C:\", "C:\\Ga\0mes" })
            Assert.Throws<IOException>(() => Sandbox.Call(Installer, null, "SafeFolder", requested));
    }
}
