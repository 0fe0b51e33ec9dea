/*
 * Main sets process-wide networking and rendering options, then runs the main form. CydezaTheme
 * holds shared dark-theme colors and fonts, and small factories that build buttons and labels with
 * them.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    [STAThread]
    static int Main(string[] arguments)
    {
        // Restricts later connections made through ServicePointManager to TLS 1.2, so it is set
        // before any request is made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any command-line argument ends the process with exit code 3 before any window is shown.
        if (arguments.Length != 0) return 3;
        using (LauncherForm form = new LauncherForm()) Application.Run(form);
        return 0;
    }
}

internal static class CydezaTheme
{
    internal static readonly Color Back = Color.FromArgb(17, 17, 21), Surface = Color.FromArgb(25, 24, 29);
    internal static readonly Color Entry = Color.FromArgb(36, 34, 41), White = Color.FromArgb(248, 244, 247);
    internal static readonly Color Muted = Color.FromArgb(177, 168, 181), Accent = Color.FromArgb(255, 70, 102);
    internal static readonly Color Bright = Color.FromArgb(255, 148, 166), Success = Color.FromArgb(153, 228, 189);
    internal static readonly Font Normal = new Font("Segoe UI", 10F), Small = new Font("Segoe UI", 9F), Bold = new Font("Segoe UI", 10F, FontStyle.Bold), Title = new Font("Segoe UI Semibold", 27F);

    /// <summary>
    /// Primary buttons get the accent fill, dark text, no border and a brighter hover color. Other
    /// buttons get the entry fill with a one-pixel border.
    /// </summary>
    internal static Button Button(string label, Rectangle bounds, bool primary) { Button value = new Button { Text = label, Bounds = bounds, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Entry, ForeColor = primary ? Color.FromArgb(35, 11, 19) : White, Font = Bold, Cursor = Cursors.Hand, UseVisualStyleBackColor = false }; value.FlatAppearance.BorderSize = primary ? 0 : 1; value.FlatAppearance.BorderColor = Color.FromArgb(66, 55, 65); value.FlatAppearance.MouseOverBackColor = primary ? Bright : Color.FromArgb(56, 47, 57); return value; }
    /// <summary>
    /// With UseMnemonic off, an ampersand in the text is shown literally instead of marking an
    /// access key.
    /// </summary>
    internal static Label Label(string text, Rectangle bounds, Font font, Color color) { return new Label { Text = text, Bounds = bounds, Font = font, ForeColor = color, BackColor = Color.Transparent, UseMnemonic = false }; }
}
