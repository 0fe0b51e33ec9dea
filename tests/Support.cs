using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The README's test command gives the run a fresh HOME, since Mono reads it once at start: its
/// registry (~/.mono/registry) and LocalApplicationData (~/.local/share) start empty there.
/// </summary>
public sealed class Sandbox
{
    internal static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    internal static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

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
/// Runs a form on its own thread with Application.Run, as Program.Main does, and lets a test act on
/// it through Invoke.
/// </summary>
internal sealed class Window<T> : IDisposable where T : Form
{
    internal T Form;
    private readonly Thread thread;

    internal Window(Func<T> create)
    {
        var shown = new ManualResetEventSlim();
        thread = new Thread(delegate () { Form = create(); Form.Shown += delegate { shown.Set(); }; Application.Run(Form); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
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

    public void Dispose()
    {
        if (thread.IsAlive) Form.BeginInvoke(new Action(Form.Close));
        thread.Join(10000);
    }
}
