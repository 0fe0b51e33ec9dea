using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The README's test command gives the run a fresh HOME, since Mono reads it once at start: its
/// registry (~/.mono/registry) and LocalApplicationData (~/.local/share) start empty there. The
/// stand-in from stubs/ serves the account service and the release site on 127.0.0.1, and both
/// settings point the launcher at it before LauncherConfig is first read.
/// </summary>
public sealed class Sandbox : IDisposable
{
    internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    internal static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    internal static readonly string Releases = Path.Combine(Home, "releases");
    private static readonly List<string> mail = new List<string>();
    private static readonly Dictionary<string, int> read = new Dictionary<string, int>();
    private static int port;
    private static Process stub;

    public Sandbox()
    {
        Directory.CreateDirectory(Releases);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("CYDEZA_ACCOUNT_ORIGIN", "http://127.0.0.1:" + port + "/");
        Environment.SetEnvironmentVariable("CYDEZA_RELEASE_ORIGIN", "http://127.0.0.1:" + port + "/");
        StartStub();
    }

    internal static void StartStub()
    {
        var listening = new ManualResetEventSlim();
        stub = new Process { StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "cydeza-stub.exe") + "\" " + port + " \"" + Releases + "\"") { UseShellExecute = false, RedirectStandardOutput = true } };
        stub.OutputDataReceived += (sender, line) =>
        {
            if (line.Data == null) return;
            if (line.Data.StartsWith("stand-in listening")) listening.Set();
            lock (mail) mail.Add(line.Data);
        };
        stub.Start();
        stub.BeginOutputReadLine();
        Assert.True(listening.Wait(30000), "the stand-in did not start");
    }

    internal static void StopStub() { stub.Kill(); stub.WaitForExit(); }

    public void Dispose() { StopStub(); }

    /// <summary>
    /// The next code the stand-in "emailed" to this address, in the order it printed them.
    /// </summary>
    internal static string Mail(string email)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(50))
        {
            lock (mail)
            {
                string[] codes = mail.Where(line => line.StartsWith("mail to " + email + ": code ")).ToArray();
                int seen;
                read.TryGetValue(email, out seen);
                if (codes.Length > seen) { read[email] = seen + 1; return codes[seen].Substring(codes[seen].Length - 6); }
            }
            Assert.True(DateTime.UtcNow < end, "no mail to " + email);
        }
    }

    /// <summary>
    /// Runs one of the built programs under Mono, as the README starts it, and returns its exit code.
    /// </summary>
    internal static int Run(string program, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Output, program) + "\" " + arguments) { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    internal static object Field(object target, string name) { return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target); }

    internal static object Call(Type type, object target, string name, params object[] arguments)
    {
        try { return type.GetMethod(name, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, arguments); }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }
}

[CollectionDefinition("programs")]
public sealed class Programs : ICollectionFixture<Sandbox> { }

/// <summary>
/// Shows a form on one UI thread that serves the whole run: Mono's WindowsFormsSynchronizationContext
/// marshals through the first UI thread it meets, so a second one would never see its awaits return.
/// A test acts on the form through Invoke.
/// </summary>
internal static class UiThread
{
    internal static readonly Control Marshal = Start();

    private static Control Start()
    {
        Control marshal = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(delegate () { marshal = new Control(); marshal.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal;
    }
}

internal sealed class Window<T> : IDisposable where T : Form
{
    internal T Form;

    internal Window(Func<T> create)
    {
        var shown = new ManualResetEventSlim();
        UiThread.Marshal.Invoke(new Action(() => { Form = create(); Form.Shown += delegate { shown.Set(); }; Form.Show(); }));
        Assert.True(shown.Wait(30000), "the window did not open");
    }

    internal R On<R>(Func<T, R> act) { return (R)Form.Invoke(new Func<R>(() => act(Form))); }

    internal void Do(Action<T> act) { Form.Invoke(new Action(() => act(Form))); }

    /// <summary>
    /// Waits for what a request or an async handler leaves on the window.
    /// </summary>
    internal void Until(Func<T, bool> condition, string what)
    {
        for (DateTime end = DateTime.UtcNow.AddSeconds(30); !On(condition); Thread.Sleep(50))
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
    }

    public void Dispose() { if (!Form.IsDisposed) UiThread.Marshal.Invoke(new Action(Form.Close)); }
}
