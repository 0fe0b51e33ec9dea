/*
 * Holds the launcher's fixed settings, plus helpers that build account API addresses and load
 * embedded images.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

internal static class LauncherConfig
{
    internal const string Version = "0.6.1";
    internal const string LauncherFile = "CYDEZA UA Launcher.exe";
    internal const string Website = "https://roleplay-server.example/";
    internal static readonly string AccountOrigin = Environment.GetEnvironmentVariable("CYDEZA_ACCOUNT_ORIGIN") ?? "https://gta5.roleplay-server.example/";
    internal const string GameAddress = "203.0.113.74:30120";
    internal const string FiveMDownload = "https://fivem.net/";
    internal const string InstallRegistryKey = @"Software\CYDEZA UA\GTA5 Launcher";

    /// <summary>
    /// Because the appended path starts with a slash, it replaces any path in the origin, so
    /// Api("status") gives the origin's host with /api/launcher/v1/status.
    /// </summary>
    internal static Uri Api(string path) { return new Uri(new Uri(AccountOrigin), "/api/launcher/v1/" + path); }
    internal static readonly string LocalData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYDEZA UA", "GTA5 Launcher");
    /// <summary>
    /// Image.FromStream alone needs its stream kept open, so the image is copied into a new Bitmap
    /// and the resource stream can then be disposed.
    /// </summary>
    internal static Image Art(string name) { using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) using (Image image = Image.FromStream(input)) return new Bitmap(image); }
}
