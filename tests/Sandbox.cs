using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// A temporary folder that stands in for the user's: the local data folder (XDG_DATA_HOME), the
/// desktop and the working directory, where Mono puts the Start-menu folder.
/// </summary>
sealed class Sandbox
{
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    public static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alvalix-Setup.exe");
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "alvalix-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Path.Combine(Folder, "data"); } }
    public string Companion { get { return Path.Combine(Data, "RoadlineCompanion"); } }
    public string Root { get { return Path.Combine(Data, "Programs", "Alvalix"); } }
    public string Desktop { get { return Path.Combine(Folder, "Desktop"); } }

    public Sandbox()
    {
        Directory.CreateDirectory(Companion);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        // Mono reads HOME once at start, so the desktop is pointed here on its own.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
        Environment.CurrentDirectory = Folder;
    }

    /// <summary>A fake ETS2 folder, with a telemetry plugin when one is given.</summary>
    public string Game(string plugin)
    {
        string game = Path.Combine(Folder, "ETS2"), bin = Path.Combine(game, "bin", "win_x64");
        Directory.CreateDirectory(Path.Combine(bin, "plugins"));
        File.WriteAllText(Path.Combine(bin, "eurotrucks2.exe"), "");
        if (plugin != null) File.WriteAllText(Path.Combine(bin, "plugins", "scs-telemetry.dll"), plugin);
        return game;
    }

    /// <summary>The private runtime that Runtime() accepts instead of its download.</summary>
    public void PrivateRuntime() { Directory.CreateDirectory(Path.Combine(Root, "Runtime")); File.WriteAllText(Path.Combine(Root, "Runtime", "dotnet.exe"), ""); }

    public Dictionary<string, object> ReadJson(string name) { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Companion, name))); }

    public static string Sha256(string path) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant(); }

    /// <summary>Runs the built setup with one argument, as a user would, and returns its exit code.</summary>
    public int Run(string argument)
    {
        var start = new ProcessStartInfo(Setup, argument) { UseShellExecute = false, WorkingDirectory = Folder };
        start.EnvironmentVariables["HOME"] = Folder;
        using (var process = Process.Start(start)) { Assert.True(process.WaitForExit(120000)); return process.ExitCode; }
    }

    /// <summary>
    /// Runs the action on the one UI thread of all tests: Mono's WinForms posts every await's
    /// continuation to the thread that first made a control.
    /// </summary>
    public static void OnUiThread(Action action)
    {
        Exception error = null;
        using (var done = new ManualResetEvent(false))
        {
            UiWork.Add(() => { try { action(); } catch (Exception ex) { error = ex; } done.Set(); });
            done.WaitOne();
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    static readonly BlockingCollection<Action> UiWork = StartUiThread();

    static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (Action action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        return work;
    }

    /// <summary>The setup form, created as Main creates it.</summary>
    public static Form NewForm() { return (Form)Activator.CreateInstance(Type.GetType("AlvalixSetup, Alvalix-Setup", true), true); }

    public static T Field<T>(Form form, string name) { return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }

    /// <summary>Presses Einrichten and pumps messages until the install has finished; returns the status line.</summary>
    public static string Press(Form form)
    {
        var install = Field<Button>(form, "install");
        install.PerformClick();
        for (var until = DateTime.Now.AddSeconds(60); !install.Enabled && DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
        string status = Field<Label>(form, "status").Text;
        Assert.True(install.Enabled, "Still running: " + status);
        return status;
    }
}

/// <summary>
/// The portal stand-in, started once for all tests: the setup reads its address once per process.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    readonly Process portal;
    public readonly string Url;
    string first;

    public PortalFixture()
    {
        var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Url = "http://127.0.0.1:" + port;
        Environment.SetEnvironmentVariable("ALVALIX_WEBSITE", Url);
        portal = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Portal.exe"), Url) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        first = portal.StandardOutput.ReadLine();
    }

    /// <summary>A new setup code from the stand-in.</summary>
    public string Code()
    {
        if (first != null) { string code = first; first = null; return code; }
        portal.StandardInput.WriteLine();
        return portal.StandardOutput.ReadLine();
    }

    public void Dispose() { portal.Kill(); portal.Dispose(); }
}

[CollectionDefinition("setup")]
public sealed class SetupCollection : ICollectionFixture<PortalFixture> { }
