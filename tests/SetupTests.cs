/*
 * Drives the built setup through its window and its command line against one shared portal
 * process. Each test makes its own Sandbox, which redirects the data folder, desktop and working
 * directory, so files from one test never meet another's. Form work runs through
 * Sandbox.OnUiThread, and Sandbox.Press waits for the install button to come back. Codes come from
 * PortalFixture.Code and each one can be claimed only once, so every attempt that should reach the
 * portal takes a fresh code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The collection shares one PortalFixture, which sets ALVALIX_WEBSITE before any setup runs, so
/// every test here talks to the same portal address.
/// </summary>
[Collection("setup")]
public sealed class SetupTests
{
    readonly PortalFixture portal;
    public SetupTests(PortalFixture portal) { this.portal = portal; }

    [Fact]
    public void SelfTestPasses()
    {
        // Runs in a child process, so only the exit code is checked; zero means the setup's own
        // checks passed.
        Assert.Equal(0, new Sandbox().Run("--self-test"));
    }

    [Fact]
    public void WindowReadsTheSavedChoiceAndConnection()
    {
        var box = new Sandbox();
        // Saved updates.json and credential.bin must show up as an unchecked box and an
        // existing-connection status as soon as the form is built, without pressing anything.
        File.WriteAllText(Path.Combine(box.Companion, "updates.json"), "{\"enabled\":false}");
        File.WriteAllText(Path.Combine(box.Companion, "credential.bin"), "saved");
        Sandbox.OnUiThread(() =>
        {
            using (var form = Sandbox.NewForm())
            {
                Assert.False(Sandbox.Field<CheckBox>(form, "updates").Checked);
                Assert.StartsWith("Vorhandene Verbindung erkannt.", Sandbox.Field<Label>(form, "status").Text);
            }
        });
    }

    [Fact]
    public void EinrichtenConnectsInstallsAndKeepsTheConnection()
    {
        var box = new Sandbox();
        string game = box.Game(null), credential = Path.Combine(box.Companion, "credential.bin");
        // Leaves a runtime in place so Einrichten accepts it instead of downloading one.
        box.PrivateRuntime();
        Sandbox.OnUiThread(() =>
        {
            using (var form = Sandbox.NewForm())
            {
                form.Show();
                Sandbox.Field<TextBox>(form, "code").Text = portal.Code();
                Sandbox.Field<TextBox>(form, "game").Text = game;
                Sandbox.Field<CheckBox>(form, "updates").Checked = false;
                Assert.StartsWith("Fertig.", Sandbox.Press(form));
                // The credential is encrypted with DPAPI for the current user, so it is decrypted
                // the same way before its JSON is read; the portal gives a 32-hex id and a 64-hex
                // secret.
                var saved = Sandbox.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(credential), null, DataProtectionScope.CurrentUser)));
                Assert.Matches("^[a-f0-9]{32}$", (string)saved["id"]);
                Assert.Matches("^[a-f0-9]{64}$", (string)saved["secret"]);
                Assert.Equal(portal.Url, box.ReadJson("hosting.json")["siteUrl"]);
                string plugin = Path.Combine(game, "bin", "win_x64", "plugins", "scs-telemetry.dll");
                // The game folder had no plugin, so the installed plugin must be byte-for-byte the
                // bundled copy.
                Assert.Equal(File.ReadAllBytes(Path.Combine(box.Root, "Telemetry", "scs-telemetry.dll")), File.ReadAllBytes(plugin));
                Assert.True((bool)box.ReadJson("installation.json")["telemetryManaged"]);
                Assert.False((bool)box.ReadJson("updates.json")["enabled"]);
                Assert.True(File.Exists(Path.Combine(box.Root, "Alvalix-Setup.exe")));
                // Shortcuts are Name=value text files here, so a plain text search finds their
                // arguments.
                Assert.Contains("Arguments=--haulmp", File.ReadAllText(Path.Combine(box.Desktop, "Alvalix + HaulMP.lnk")));
                // The Start-menu folder lands under the working directory, which the Sandbox set
                // to its own folder.
                Assert.True(File.Exists(Path.Combine(box.Folder, "Alvalix", "Deinstallieren.lnk")));

                // With the connection saved, an empty code keeps it.
                byte[] before = File.ReadAllBytes(credential);
                Assert.StartsWith("Fertig.", Sandbox.Press(form));
                // Byte equality shows the second run did not rewrite the credential.
                Assert.Equal(before, File.ReadAllBytes(credential));
            }
        });
    }

    [Fact]
    public async Task EinrichtenShowsEachErrorAndSavesNoCredential()
    {
        var box = new Sandbox();
        string game = box.Game(null), claimed = portal.Code();
        box.PrivateRuntime();
        using (var client = new HttpClient()) using (var answer = await client.PostAsync(portal.Url + "/api/tracking/pair-claim", new StringContent("{\"code\":\"" + claimed + "\"}"))) Assert.True(answer.IsSuccessStatusCode);
        Sandbox.OnUiThread(() =>
        {
            using (var form = Sandbox.NewForm())
            {
                form.Show();
                // Each case sets the code and folder, presses, expects that exact status line and
                // checks that no credential was written.
                Action<string, string, string> check = (code, folder, message) =>
                {
                    Sandbox.Field<TextBox>(form, "code").Text = code;
                    Sandbox.Field<TextBox>(form, "game").Text = folder;
                    Assert.Equal(message, Sandbox.Press(form));
                    Assert.False(File.Exists(Path.Combine(box.Companion, "credential.bin")));
                };
                check("", game, "Bitte zuerst den Einrichtungscode von der Website eingeben.");
                // An upper-cased code gets the same message as an empty one, not the portal's
                // refusal.
                check(portal.Code().ToUpperInvariant(), game, "Bitte zuerst den Einrichtungscode von der Website eingeben.");
                check(claimed, game, "Einrichtungscode ungültig oder abgelaufen.");
                // The sandbox folder has no bin/win_x64/eurotrucks2.exe, so it is not accepted as
                // the game folder; a fresh code keeps the code from being the cause.
                check(portal.Code(), box.Folder, "Bitte den richtigen ETS2-Hauptordner auswählen, oder die Plugin-Ergänzung abwählen, wenn Telemetrie bereits vorhanden ist.");
                using (var held = new ManualResetEvent(false)) using (var release = new ManualResetEvent(false))
                {
                    // The mutex is taken on its own thread so it can be held while the UI thread
                    // presses; held makes the press wait until the mutex is actually owned.
                    var tracker = new Thread(() => { using (var mutex = new Mutex(true, "Local\\RoadlineCompanionTracker")) { held.Set(); release.WaitOne(); mutex.ReleaseMutex(); } });
                    tracker.Start(); held.WaitOne();
                    // The finally releases the mutex and joins the thread even when the check
                    // fails, so no later test finds the tracker mutex taken.
                    try { check(portal.Code(), game, "Bitte die laufende Erfassung vor dem Aktualisieren über die Stopp-Verknüpfung beenden."); }
                    finally { release.Set(); tracker.Join(); }
                }
            }
        });
    }
}
