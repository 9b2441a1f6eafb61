/*
 * Runs the setup with --apply-update against prepared sandboxes, then checks the files, settings,
 * shortcuts and processes it leaves behind. Connected builds a PC that already has a credential
 * and an installation.json that points at a fake game. The recorded plugin hash decides whether
 * the update may replace the plugin. A last test calls the private Extract method directly with a
 * zip entry that points outside its target.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using Xunit;

[Collection("setup")]
public sealed class UpdateTests
{
    /// <summary>A connected PC whose installation.json names a fake game with the given plugin and recorded hash.</summary>
    static Sandbox Connected(string plugin, string recordedHash, out string installed)
    {
        // The credential is plain text rather than DPAPI-encrypted; these tests only need the file
        // to be there. A null recordedHash records the plugin's real SHA-256, so the plugin looks
        // unchanged since setup.
        var box = new Sandbox();
        string game = box.Game(plugin);
        installed = Path.Combine(game, "bin", "win_x64", "plugins", "scs-telemetry.dll");
        File.WriteAllText(Path.Combine(box.Companion, "credential.bin"), "saved");
        File.WriteAllText(Path.Combine(box.Companion, "installation.json"), Sandbox.Json.Serialize(new { version = "1.4.0", gamePath = game, telemetryManaged = true, telemetryHash = recordedHash ?? Sandbox.Sha256(installed) }));
        return box;
    }

    [Fact]
    public void ApplyUpdateWithoutConnectionIsDeferred()
    {
        var box = new Sandbox();
        // With no credential, the update exits with 1, records why in update-status.json and never
        // creates the program folder.
        Assert.Equal(1, box.Run("--apply-update"));
        Assert.Equal("{\"status\":\"install-deferred\",\"reason\":\"InvalidOperationException\"}", File.ReadAllText(Path.Combine(box.Companion, "update-status.json")));
        Assert.False(Directory.Exists(box.Root));
    }

    [Fact]
    public void ApplyUpdateInstallsRefreshesThePluginAndRestartsTheTracker()
    {
        string installed;
        var box = Connected("plugin 1.0", null, out installed);
        Assert.Equal(0, box.Run("--apply-update"));
        foreach (string file in new[] { "App/RoadlineTracker.dll", "Alvalix.exe", "Alvalix-Update.exe", "Alvalix-Menue.exe", "Alvalix-Uninstall.exe", "alvalix.ico", "alvalix.png", "Telemetry/scs-telemetry.dll", "Telemetry/LICENSE.txt", "Alvalix-Setup.exe" })
            Assert.True(File.Exists(Path.Combine(box.Root, file)), file);
        string bundled = Path.Combine(box.Root, "Telemetry", "scs-telemetry.dll");
        Assert.Equal(File.ReadAllBytes(bundled), File.ReadAllBytes(installed));
        var installation = box.ReadJson("installation.json");
        Assert.True((bool)installation["telemetryManaged"]);
        Assert.Equal(Sandbox.Sha256(bundled), installation["telemetryHash"]);
        Assert.True(box.ReadJson("hosting.json").ContainsKey("siteUrl"));
        // No updates.json existed before, so the update writes the enabled choice itself.
        Assert.Equal("{\"enabled\":true}", File.ReadAllText(Path.Combine(box.Companion, "updates.json")));
        Assert.Contains("Arguments=--menu", File.ReadAllText(Path.Combine(box.Desktop, "Alvalix.lnk")));
        Assert.Contains("Arguments=--haulmp", File.ReadAllText(Path.Combine(box.Desktop, "Alvalix + HaulMP.lnk")));
        Assert.Contains("Arguments=--stop", File.ReadAllText(Path.Combine(box.Desktop, "ETS2 & Alvalix", "Alvalix Erfassung stoppen.lnk")));
        string log = Path.Combine(box.Root, "Alvalix.log");
        // The tracker is a separate process that appends its arguments to Alvalix.log beside
        // itself, and it may do so after setup exits, so this polls up to 300 times 100 ms, 30
        // seconds in all.
        for (int i = 0; i < 300 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.Equal("--start", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void ApplyUpdateLeavesAChangedPluginAndASavedChoice()
    {
        string installed;
        // A recorded hash that differs from the file's own SHA-256 marks the plugin as changed by
        // the user, so the update must leave it alone and stop managing it.
        var box = Connected("changed by the user", new string('0', 64), out installed);
        File.WriteAllText(Path.Combine(box.Companion, "updates.json"), "{\"enabled\":false}");
        Assert.Equal(0, box.Run("--apply-update"));
        Assert.Equal("changed by the user", File.ReadAllText(installed));
        Assert.False((bool)box.ReadJson("installation.json")["telemetryManaged"]);
        Assert.Equal("{\"enabled\":false}", File.ReadAllText(Path.Combine(box.Companion, "updates.json")));
    }

    [Fact]
    public void ExtractRejectsAnEntryOutsideTheTarget()
    {
        var box = new Sandbox();
        var zip = new MemoryStream();
        // The MemoryStream stays open after the archive is disposed; disposing writes the zip's
        // central directory, and the stream is then rewound so Extract can read it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) using (var writer = new StreamWriter(archive.CreateEntry("../x").Open())) writer.Write("outside");
        zip.Position = 0;
        var extract = Type.GetType("AlvalixSetup, Alvalix-Setup", true).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps anything Extract throws in TargetInvocationException, so the inner
        // exception is what shows the IOException.
        var error = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { zip, Path.Combine(box.Folder, "target") }));
        Assert.IsType<IOException>(error.InnerException);
        // target/../x would resolve to this path, so its absence shows nothing was written before
        // the rejection.
        Assert.False(File.Exists(Path.Combine(box.Folder, "x")));
    }
}
