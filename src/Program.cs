/*
 * A Windows Forms installer that unpacks an embedded zip payload into the per-user programs
 * folder, makes sure a .NET 10 runtime is present, can pair the PC with a web account through a
 * one-time code, and can copy a telemetry plugin into the game folder before writing shortcuts and
 * an uninstall entry. With the single argument --apply-update it runs without a window instead: it
 * stages the payload, swaps the App folder, puts the old copy back if any step fails, and
 * relaunches the tracker. With --self-test it only checks the embedded resources. Install and
 * update share state through files in the data folder (credential.bin, installation.json,
 * updates.json, hosting.json and *.request markers) and through named mutexes. A mutex that cannot
 * be taken is treated as another component still running, so nothing is overwritten.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// The form is the interactive path. The static members from ApplyUpdate onward also run with no
/// form at all, so they take their paths as arguments or recompute them.
/// </summary>
internal sealed class AlvalixSetup : Form
{
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// The environment variable overrides the portal base URL. The pairing response must echo this
    /// exact string as siteUrl, and both install and update write it to hosting.json.
    /// </summary>
    static readonly string Website = Environment.GetEnvironmentVariable("ALVALIX_WEBSITE") ?? "https://fahrten-portal.example";
    /// <summary>
    /// root holds the program files and the private runtime. data holds the credential and
    /// settings, and ApplyUpdate and StopMenu read and write the same folder.
    /// </summary>
    readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Alvalix");
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoadlineCompanion");
    readonly TextBox code = new TextBox();
    readonly TextBox game = new TextBox();
    readonly Label status = new Label();
    readonly Button install = new ModernButton { Primary = true, Compact = true };
    readonly CheckBox plugin = new ModernToggle();
    readonly CheckBox updates = new ModernToggle();

    [STAThread]
    static void Main(string[] args)
    {
        // This forces TLS 1.2 for every later HttpClient call (runtime download and pairing),
        // because it is set before either path runs.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Each switch matches only when it is the sole argument. Any other command line opens the
        // setup window.
        if (args.Length == 1 && args[0] == "--self-test") { SelfTest(); return; }
        if (args.Length == 1 && args[0] == "--apply-update")
        {
            try { ApplyUpdate(); }
            catch (Exception ex)
            {
                string localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoadlineCompanion");
                Directory.CreateDirectory(localData);
                // Only the exception type name is stored, so the file never holds paths or server
                // text. The exit code 1 also marks the deferred update.
                File.WriteAllText(Path.Combine(localData, "update-status.json"), Json.Serialize(new { status = "install-deferred", reason = ex.GetType().Name }));
                Environment.ExitCode = 1;
            }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AlvalixSetup());
    }

    AlvalixSetup()
    {
        Text = "Alvalix · Einrichtung"; ClientSize = new Size(650, 600); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(17, 23, 21); ForeColor = Color.FromArgb(237, 241, 233);
        Font = new Font("Segoe UI", 10);
        // The resource stream is opened twice because each Icon is built from its own stream, and
        // each stream is disposed right after use. The second read asks for the 128×128 frame for
        // the logo.
        using (Stream stream = Resource("app.ico")) Icon = new Icon(stream);
        var logo = new PictureBox { Bounds = new Rectangle(28, 24, 76, 76), SizeMode = PictureBoxSizeMode.Zoom };
        using (Stream stream = Resource("app.ico")) using (var icon = new Icon(stream, 128, 128)) logo.Image = icon.ToBitmap();
        Controls.Add(logo);
        AddLabel("ALVALIX", 124, 28, 490, 34, 19);
        AddLabel("Deine Fahrten. Automatisch erfasst.", 126, 66, 490, 28, 11);
        AddLabel("1 · Windows-Begleiter installieren", 28, 122, 590, 28, 12);
        AddLabel("Auf diesem PC ohne Autostart und ohne laufende Fenster.\nDer Start über Alvalix + HaulMP öffnet Spiel und Erfassung zusammen.", 28, 157, 590, 54, 10);
        AddLabel("2 · Mit deiner privaten Fahrtenchronik verbinden", 28, 222, 590, 28, 12);
        AddLabel("Auf der Website mit Discord anmelden und einen Einrichtungscode erstellen.\nEr ist zehn Minuten gültig. Eine vorhandene Verbindung wird übernommen.", 28, 258, 590, 51, 10);
        // A length of 48 matches the exact hex length that Install checks. The masking keeps the
        // one-time code off screen.
        code.SetBounds(28, 317, 440, 29); code.MaxLength = 48; code.UseSystemPasswordChar = true; Controls.Add(code);
        var open = new ModernButton { Text = "Website öffnen", Compact = true, Bounds = new Rectangle(480, 315, 140, 32) };
        open.Click += delegate { Process.Start("https://fahrten-portal.example/#download"); }; Controls.Add(open);
        AddLabel("3 · ETS2-Telemetrie", 28, 365, 590, 27, 12);
        // The field may start empty when the default install location has no game executable. The
        // user then picks the folder with the button next to it.
        game.SetBounds(28, 399, 440, 29); game.Text = FindGame(); Controls.Add(game);
        var choose = new ModernButton { Text = "ETS2-Ordner", Compact = true, Bounds = new Rectangle(480, 397, 140, 32) };
        choose.Click += delegate { using (var dialog = new FolderBrowserDialog { Description = "ETS2-Hauptordner auswählen (enthält bin und base.scs)" }) if (dialog.ShowDialog(this) == DialogResult.OK) game.Text = dialog.SelectedPath; }; Controls.Add(choose);
        plugin.SetBounds(28, 438, 590, 28); plugin.BackColor = BackColor; plugin.Text = "Lesendes Telemetrie-Plugin ergänzen, falls noch keines vorhanden ist"; plugin.Checked = true; Controls.Add(plugin);
        updates.SetBounds(28, 469, 590, 34); updates.BackColor = BackColor; updates.Text = "Updates automatisch prüfen und nach Spielende installieren"; updates.Checked = true;
        // This restores the last saved update choice. A missing file, malformed JSON or a missing
        // or non-bool "enabled" all fall into the empty catch and leave the default of on.
        try { var saved = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "updates.json"))); updates.Checked = (bool)saved["enabled"]; } catch { }
        Controls.Add(updates);
        // Install catches its own exceptions and always re-enables the button, so this async void
        // handler does not let failures escape to the UI thread.
        install.SetBounds(28, 526, 220, 38); install.Text = "Einrichten"; install.Click += async delegate { await Install(); }; Controls.Add(install);
        // This uses the same credential.bin check as Install. When a credential exists, an empty
        // code means keep the existing pairing.
        status.SetBounds(265, 518, 355, 72); status.Text = File.Exists(Path.Combine(data, "credential.bin")) ? "Vorhandene Verbindung erkannt. Der Code kann leer bleiben." : "Code bitte ausschließlich hier eingeben."; Controls.Add(status);
        // Only direct child Buttons are restyled. The toggles are CheckBoxes, which are not
        // Buttons, so they keep their own look.
        foreach (Control control in Controls) if (control is Button b) {
            b.BackColor = Color.FromArgb(43, 65, 49); b.ForeColor = ForeColor;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(170, 200, 143);
        }
        foreach (var item in new[] { code, game }) { item.BackColor = Color.FromArgb(29, 40, 33); item.ForeColor = ForeColor; item.BorderStyle = BorderStyle.FixedSingle; }
    }
    void AddLabel(string text, int x, int y, int w, int h, float size)
    { Controls.Add(new Label { Text = text, Bounds = new Rectangle(x, y, w, h), Font = new Font("Segoe UI", size), AutoSize = false }); }
    /// <summary>
    /// A missing resource becomes an IOException. In Install that shows as the generic message with
    /// the type name, not as the German text.
    /// </summary>
    static Stream Resource(string name)
    { var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name); if (stream == null) throw new IOException("Paketbestandteil fehlt."); return stream; }
    static string ResourceText(string name) { using (var stream = Resource(name)) using (var reader = new StreamReader(stream)) return reader.ReadToEnd(); }
    /// <summary>
    /// Only the default library path is probed. The result is the game root only when
    /// bin\win_x64\eurotrucks2.exe exists there, and otherwise an empty string.
    /// </summary>
    static string FindGame()
    { var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steamapps", "common", "Euro Truck Simulator 2"); return File.Exists(Path.Combine(path, "bin", "win_x64", "eurotrucks2.exe")) ? path : ""; }
    /// <summary>
    /// The search is recursive, so a plugin with that file name in any subfolder of plugins counts
    /// as already present. A missing folder means no plugin.
    /// </summary>
    static bool HasPlugin(string folder) { return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "scs-telemetry.dll", SearchOption.AllDirectories).Any(); }
    static void Extract(Stream input, string target)
    {
        // The root is normalised to end in exactly one separator. For example, both "C:\X" and
        // "C:\X\" become "C:\X\", which the prefix check below relies on.
        string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        using (var zip = new ZipArchive(input, ZipArchiveMode.Read, false))
            foreach (var entry in zip.Entries)
            {
                // Each entry is resolved to an absolute path and must stay under the
                // trailing-separator root. An entry such as "../x" is rejected before anything is
                // written, and the separator stops a sibling folder like "Alvalix2" from matching
                // "Alvalix".
                string destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ungültiger Paketpfad.");
                // Names ending in "/" are folder entries. File entries are written with
                // File.Create, which truncates and overwrites any existing file of that name.
                if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination); else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (var source = entry.Open()) using (var file = File.Create(destination)) source.CopyTo(file); }
            }
    }
    static HttpClient Client()
    {
        // Redirects are off, so a response cannot move a request to another host. Runtime raises
        // the 30-second timeout for its large download.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(30);
        return client;
    }
    /// <summary>
    /// The result is lowercase hex SHA-512, always 128 characters. That is the format the
    /// runtime.json hash is compared against and that SelfTest checks by length.
    /// </summary>
    static string Hash(byte[] bytes) { using (SHA512 sha = SHA512.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
    async Task Runtime()
    {
        string dotnetRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.NETCore.App");
        // Nothing is downloaded when any shared framework folder starting with "10." exists under
        // Program Files, or when an earlier install already extracted a private runtime.
        if (Directory.Exists(dotnetRoot) && Directory.GetDirectories(dotnetRoot, "10.*").Any()) return;
        if (File.Exists(Path.Combine(root, "Runtime", "dotnet.exe"))) return;
        var runtime = Json.Deserialize<Dictionary<string, object>>(ResourceText("runtime.json"));
        string url = (string)runtime["url"], expectedHash = (string)runtime["hash"];
        Uri microsoftUrl = new Uri(url);
        // The URL from the embedded metadata must be https on the .NET builds host under the
        // Runtime/10. path. Anything else aborts before a request is made.
        if (microsoftUrl.Scheme != "https" || microsoftUrl.Host != "builds.dotnet.microsoft.com" || !microsoftUrl.AbsolutePath.StartsWith("/dotnet/Runtime/10.")) throw new IOException("Ungültige Microsoft-Laufzeitadresse.");
        status.Text = "Lade die kostenlose Microsoft-.NET-10-Laufzeit …";
        using (HttpClient client = Client())
        {
            client.Timeout = TimeSpan.FromMinutes(8);
            byte[] bytes = await client.GetByteArrayAsync(microsoftUrl);
            // The size cap of 120,000,000 bytes and the hash are both checked after the whole
            // download is in memory. The expected hash is lowercased so a hex string in either
            // case matches.
            if (bytes.Length > 120000000 || Hash(bytes) != expectedHash.ToLowerInvariant()) throw new IOException("Die Microsoft-Laufzeit konnte nicht verifiziert werden.");
            using (var stream = new MemoryStream(bytes)) Extract(stream, Path.Combine(root, "Runtime"));
        }
    }
    async Task Install()
    {
        install.Enabled = false;
        try
        {
            // connect is false only when a credential exists and the box is empty. For example,
            // with no credential and an empty box, connect is true and the empty code fails the
            // check.
            bool connected = File.Exists(Path.Combine(data, "credential.bin"));
            string claimCode = code.Text.Trim();
            bool connect = !connected || claimCode.Length > 0;
            // The code must be exactly 48 characters of lowercase hex. It is not lowercased first,
            // so uppercase input is rejected.
            if (connect && !Regex.IsMatch(claimCode, "^[a-f0-9]{48}$")) throw new InvalidOperationException("Bitte zuerst den Einrichtungscode von der Website eingeben.");
            string pluginFolder = Path.Combine(game.Text.Trim(), "bin", "win_x64", "plugins");
            // The game folder and running-game checks below apply only when a plugin is to be
            // added. Without that, a wrong or empty game folder is still accepted.
            bool addPlugin = plugin.Checked && !HasPlugin(pluginFolder);
            if (addPlugin && !File.Exists(Path.Combine(game.Text.Trim(), "bin", "win_x64", "eurotrucks2.exe"))) throw new InvalidOperationException("Bitte den richtigen ETS2-Hauptordner auswählen, oder die Plugin-Ergänzung abwählen, wenn Telemetrie bereits vorhanden ist.");
            if (addPlugin && Process.GetProcessesByName("eurotrucks2").Length > 0) throw new InvalidOperationException("Bitte ETS2 vor dem Ergänzen des Plugins normal beenden.");
            // This is only a probe. The tracker mutex is tried without waiting and released at
            // once. An abandoned mutex counts as free, and a held one stops setup before any file
            // is touched.
            using (var active = new Mutex(false, "Local\\RoadlineCompanionTracker")) { bool owns = false; try { try { owns = active.WaitOne(0); } catch (AbandonedMutexException) { owns = true; } if (!owns) throw new InvalidOperationException("Bitte die laufende Erfassung vor dem Aktualisieren über die Stopp-Verknüpfung beenden."); } finally { if (owns) active.ReleaseMutex(); } }
            // This waits up to 15 seconds for the menu to exit, and throws if it is still running.
            StopMenu(data);

            Directory.CreateDirectory(root);
            status.Text = "Entpacke Alvalix …";
            // The install path extracts straight over root, overwriting files of the same name.
            // Only the update path uses a staging folder.
            using (var payload = Resource("payload.zip")) Extract(payload, root);
            await Runtime();
            Directory.CreateDirectory(data);

            if (connect)
            {
                status.Text = "Verbinde den PC mit deiner Fahrtenchronik …";
                using (HttpClient client = Client())
                {
                    // The body is parsed before the status is checked, so a server "error" field
                    // can be shown to the user as the message.
                    var answer = await client.PostAsync(Website + "/api/tracking/pair-claim", new StringContent(Json.Serialize(new { code = claimCode }), Encoding.UTF8, "application/json"));
                    var message = Json.Deserialize<Dictionary<string, object>>(await answer.Content.ReadAsStringAsync());
                    if (!answer.IsSuccessStatusCode) throw new InvalidOperationException(message.ContainsKey("error") ? (string)message["error"] : "Verbindung fehlgeschlagen.");
                    string secret = (string)message["secret"], deviceId = (string)message["deviceId"];
                    // All three checks must pass before anything is stored: siteUrl equals
                    // Website, the secret is 64 hex characters, and the id is 32 hex characters.
                    // Otherwise the existing credential stays.
                    if ((string)message["siteUrl"] != Website || !Regex.IsMatch(secret, "^[a-f0-9]{64}$") || !Regex.IsMatch(deviceId, "^[a-f0-9]{32}$")) throw new IOException("Ungültige Verbindung erhalten.");
                    SaveCredential(data, deviceId, secret);
                    // The code box is cleared only after the credential was saved.
                    code.Clear();
                }
            }
            File.WriteAllText(Path.Combine(data, "hosting.json"), Json.Serialize(new { siteUrl = Website }));
            // A leftover uninstall marker in the data folder is removed, so it does not outlive a
            // fresh install.
            if (File.Exists(Path.Combine(data, "uninstall.request"))) File.Delete(Path.Combine(data, "uninstall.request"));
            string actual = Assembly.GetExecutingAssembly().Location, durable = Path.Combine(root, "Alvalix-Setup.exe");
            // A copy of the running setup is kept in root. The copy is skipped when setup already
            // runs from there, because copying a file onto itself would fail.
            if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(durable), StringComparison.OrdinalIgnoreCase)) File.Copy(actual, durable, true);
            Shortcuts(root);
            bool finished = !addPlugin;
            if (addPlugin)
            {
                // Overwrite is false, so any file that appeared since the HasPlugin check is never
                // replaced. finished turns true only after the copy succeeds.
                try { Directory.CreateDirectory(pluginFolder); File.Copy(Path.Combine(root, "Telemetry", "scs-telemetry.dll"), Path.Combine(pluginFolder, "scs-telemetry.dll"), false); finished = true; }
                catch (UnauthorizedAccessException)
                {
                    // When the game folder needs elevation, Explorer opens the Telemetry folder so
                    // the user can copy the DLL by hand. Other copy errors fall through to the
                    // outer catch.
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Path.Combine(root, "Telemetry") + "\"") { UseShellExecute = true });
                    status.Text = "Erfassung eingerichtet. Telemetrie-DLL bitte mit Windows-Bestätigung in den ETS2-Pluginordner kopieren.";
                }
            }
            File.WriteAllText(Path.Combine(data, "updates.json"), Json.Serialize(new { enabled = updates.Checked }));
            // The plugin counts as managed only when this run placed it and its SHA-256 equals the
            // shipped DLL. ApplyUpdate later overwrites the plugin only if managed is true and the
            // installed file still has the stored hash.
            SaveInstallation(data, game.Text.Trim(), finished && File.Exists(Path.Combine(pluginFolder, "scs-telemetry.dll")) && FileHash(Path.Combine(pluginFolder, "scs-telemetry.dll")) == FileHash(Path.Combine(root, "Telemetry", "scs-telemetry.dll")), FileHash(Path.Combine(root, "Telemetry", "scs-telemetry.dll")));
            if (finished) status.Text = "Fertig. Starte künftig Alvalix + HaulMP auf dem Desktop. Beim ersten ETS2-Start das Telemetrie-Plugin bestätigen.";
            install.Text = "Erneut einrichten";
        }
        catch (Exception ex) { status.Text = ex is InvalidOperationException ? ex.Message : "Einrichtung nicht abgeschlossen (" + ex.GetType().Name + "). Deine bisherigen Fahrten bleiben erhalten."; }
        finally { install.Enabled = true; }
    }
    static void Shortcut(string path, string target, string args, string icon)
    {
        // The WScript.Shell COM type is looked up first by type name, then by ProgID. The calls
        // below are late-bound through dynamic.
        Type t = Type.GetType("WScript.Shell, WScript") ?? Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(t);
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.Arguments = args;
        link.WorkingDirectory = Path.GetDirectoryName(target);
        // The ",0" suffix selects the first icon in the .ico file.
        link.IconLocation = icon + ",0";
        link.Description = "Alvalix · automatische Fahrterfassung";
        link.Save();
    }
    static void SaveCredential(string data, string id, string secret)
    {
        // The JSON {id, secret} is encrypted with DPAPI in CurrentUser scope, so only the same
        // Windows account on this machine can decrypt it.
        byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(new { id, secret })), null, DataProtectionScope.CurrentUser);
        string destination = Path.Combine(data, "credential.bin");
        // The data is written to a .tmp file first, then swapped in, so an interrupted write never
        // leaves a partial credential.bin. File.Replace needs an existing target, hence the Move
        // branch for the first save.
        string next = destination + ".tmp";
        File.WriteAllBytes(next, encrypted);
        if (File.Exists(destination)) File.Replace(next, destination, null); else File.Move(next, destination);
    }
    static void Shortcuts(string root)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string legacyFolder = Path.Combine(desktop, "ETS2 & Alvalix");
        string exe = Path.Combine(root, "Alvalix.exe"), icon = Path.Combine(root, "alvalix.ico");
        string startFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Alvalix");
        // Every shortcut is recreated on each run, so shortcuts deleted by the user come back
        // after an install or update.
        Directory.CreateDirectory(legacyFolder); Directory.CreateDirectory(startFolder);
        Shortcut(Path.Combine(desktop, "Alvalix.lnk"), exe, "--menu", icon);
        Shortcut(Path.Combine(desktop, "Alvalix + HaulMP.lnk"), exe, "--haulmp", icon);
        Shortcut(Path.Combine(legacyFolder, "Alvalix Erfassung starten.lnk"), exe, "--start", icon);
        Shortcut(Path.Combine(legacyFolder, "Alvalix Erfassung stoppen.lnk"), exe, "--stop", icon);
        Shortcut(Path.Combine(legacyFolder, "Alvalix Kabinenblick.lnk"), exe, "--cockpit", icon);
        Shortcut(Path.Combine(legacyFolder, "Alvalix Einrichtung.lnk"), exe, "--setup", icon);
        Shortcut(Path.Combine(legacyFolder, "Alvalix Updates prüfen.lnk"), exe, "--updates", icon);
        Shortcut(Path.Combine(startFolder, "Alvalix.lnk"), exe, "--menu", icon);
        Shortcut(Path.Combine(startFolder, "Alvalix + HaulMP.lnk"), exe, "--haulmp", icon);
        Shortcut(Path.Combine(startFolder, "Kabinenblick.lnk"), exe, "--cockpit", icon);
        Shortcut(Path.Combine(startFolder, "Einrichtung.lnk"), exe, "--setup", icon);
        Shortcut(Path.Combine(startFolder, "Deinstallieren.lnk"), exe, "--uninstall", icon);
        RegisterUninstall(root);
        File.WriteAllText(Path.Combine(legacyFolder, "Alvalix Zentrale.url"), "[InternetShortcut]\r\nURL=https://fahrten-portal.example/\r\nIconFile=" + icon + "\r\nIconIndex=0\r\n");
        string oldShortcut = Path.Combine(legacyFolder, "Alvalix Kabinenblick.url");
        // The old .url file is deleted only when it still points at the local loopback port. A
        // file with that name and other content is kept.
        if (File.Exists(oldShortcut) && File.ReadAllText(oldShortcut).Contains("URL=http://127.0.0.1:24827")) File.Delete(oldShortcut);
    }
    static void RegisterUninstall(string root)
    {
        // The entry is written under HKCU, so no elevation is needed. NoModify and NoRepair are
        // DWORD 1, which hides those actions in the Windows uninstall list.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Alvalix"))
        {
            key.SetValue("DisplayName", "Alvalix"); key.SetValue("DisplayVersion", "1.4.1");
            key.SetValue("Publisher", "Alvalix"); key.SetValue("InstallLocation", root);
            key.SetValue("DisplayIcon", Path.Combine(root, "Alvalix.exe"));
            key.SetValue("UninstallString", "\"" + Path.Combine(root, "Alvalix-Uninstall.exe") + "\"");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord); key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
    }
    static void StopMenu(string data)
    {
        // The stop marker is written first, then the menu mutex is awaited for up to 15 seconds
        // and released at once. On timeout the IOException propagates and the marker stays on
        // disk.
        Directory.CreateDirectory(data); string request = Path.Combine(data, "menu-stop.request"); File.WriteAllText(request, "stop");
        using (var menu = new Mutex(false, "Local\\AlvalixMenu"))
        {
            bool owns = false;
            try { try { owns = menu.WaitOne(15000); } catch (AbandonedMutexException) { owns = true; } if (!owns) throw new IOException("Menu still active"); }
            finally { if (owns) menu.ReleaseMutex(); }
        }
        if (File.Exists(request)) File.Delete(request);
    }
    /// <summary>
    /// This streams the file and returns lowercase hex SHA-256. Only this hash is stored in
    /// installation.json and compared for the plugin.
    /// </summary>
    static string FileHash(string path) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    static void SaveInstallation(string data, string game, bool managed, string hash)
    { File.WriteAllText(Path.Combine(data, "installation.json"), Json.Serialize(new { version = "1.4.1", gamePath = game, telemetryManaged = managed, telemetryHash = hash })); }
    /// <summary>
    /// The target must lie under parent plus a trailing separator. For example, "…\Alvalix2" is
    /// refused for parent "…\Alvalix". A missing directory is a no-op.
    /// </summary>
    static void SafeDelete(string path, string parent)
    {
        string full = Path.GetFullPath(path);
        string requiredParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(requiredParent, StringComparison.OrdinalIgnoreCase)) throw new IOException("Cleanup outside install root");
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }
    static void ApplyUpdate()
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoadlineCompanion"), root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Alvalix");
        // This throws before any mutex is taken. Main turns the throw into update-status.json with
        // exit code 1.
        if (Process.GetProcessesByName("eurotrucks2").Length != 0 || !File.Exists(Path.Combine(data, "credential.bin"))) throw new InvalidOperationException("Game running or connection missing");
        // This mutex is held for the whole update. A second concurrent update returns quietly with
        // exit code 0 and writes no status file.
        using (var singleUpdate = new Mutex(false, "Local\\AlvalixInstallation"))
        {
            bool owns = false;
            try { try { owns = singleUpdate.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
            if (!owns) return;
            Directory.CreateDirectory(root);
            // This waits up to 15 seconds for the updater mutex and releases it immediately. It
            // only confirms that no updater still holds it.
            using (var updater = new Mutex(false, "Local\\AlvalixUpdater")) { bool updaterOwns = false; try { try { updaterOwns = updater.WaitOne(15000); } catch (AbandonedMutexException) { updaterOwns = true; } if (!updaterOwns) throw new IOException("Updater still active"); } finally { if (updaterOwns) updater.ReleaseMutex(); } }
            File.WriteAllText(Path.Combine(data, "stop.request"), "stop");
            // After the stop request, this waits up to 60 seconds for the tracker to let go. The
            // running game is checked again, because it may have started in the meantime.
            using (var tracker = new Mutex(false, "Local\\RoadlineCompanionTracker")) { bool trackerOwns = false; try { try { trackerOwns = tracker.WaitOne(60000); } catch (AbandonedMutexException) { trackerOwns = true; } if (!trackerOwns || Process.GetProcessesByName("eurotrucks2").Length != 0) throw new IOException("Tracking still active"); } finally { if (trackerOwns) tracker.ReleaseMutex(); } }
            StopMenu(data);
            // The staging and backup folders get random names inside root, so they never collide
            // and SafeDelete accepts them as being under root.
            string stage = Path.Combine(root, ".update-" + Guid.NewGuid().ToString("N")), app = Path.Combine(root, "App"), previous = Path.Combine(root, ".previous-" + Guid.NewGuid().ToString("N"));
            bool replaced = false;
            try
            {
                using (var payload = Resource("payload.zip")) Extract(payload, stage);
                // The update checks that the staged payload has the tracker DLL before the live
                // App folder is moved.
                if (!File.Exists(Path.Combine(stage, "App", "RoadlineTracker.dll"))) throw new IOException("Incomplete payload");
                if (Process.GetProcessesByName("eurotrucks2").Length != 0) throw new IOException("Game started during preparation");
                // The swap is two renames: the live App becomes previous, then the staged App
                // becomes App. Without an existing App, no backup is created.
                if (Directory.Exists(app)) Directory.Move(app, previous);
                Directory.Move(Path.Combine(stage, "App"), app);
                foreach (string file in new[] { "Alvalix.exe", "Alvalix-Update.exe", "Alvalix-Menue.exe", "Alvalix-Uninstall.exe", "alvalix.ico", "alvalix.png" }) File.Copy(Path.Combine(stage, file), Path.Combine(root, file), true);
                Directory.CreateDirectory(Path.Combine(root, "Telemetry"));
                foreach (string file in new[] { "scs-telemetry.dll", "LICENSE.txt" }) File.Copy(Path.Combine(stage, "Telemetry", file), Path.Combine(root, "Telemetry", file), true);
                string currentSetup = Assembly.GetExecutingAssembly().Location, durableSetup = Path.Combine(root, "Alvalix-Setup.exe");
                if (!string.Equals(currentSetup, durableSetup, StringComparison.OrdinalIgnoreCase)) File.Copy(currentSetup, durableSetup, true);
                string game = ""; bool telemetryManaged = false;
                // The hash of the shipped plugin is recorded whether or not the installed copy is
                // updated, so the next update compares against this build.
                string sourcePlugin = FileHash(Path.Combine(root, "Telemetry", "scs-telemetry.dll"));
                try
                {
                    var installation = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(data, "installation.json")));
                    game = (string)installation["gamePath"]; string installed = Path.Combine(game, "bin", "win_x64", "plugins", "scs-telemetry.dll");
                    telemetryManaged = (bool)installation["telemetryManaged"];
                    // The plugin is overwritten only when this installer placed it earlier, it
                    // still matches the recorded hash, and the game is not running. Any read or
                    // cast failure below leaves it as it is and marks it unmanaged.
                    if (telemetryManaged && File.Exists(installed) && FileHash(installed) == (string)installation["telemetryHash"] && Process.GetProcessesByName("eurotrucks2").Length == 0)
                    {
                        try { File.Copy(Path.Combine(root, "Telemetry", "scs-telemetry.dll"), installed, true); }
                        catch (UnauthorizedAccessException) { telemetryManaged = false; }
                    }
                    else telemetryManaged = false;
                }
                catch { telemetryManaged = false; }
                File.WriteAllText(Path.Combine(data, "hosting.json"), Json.Serialize(new { siteUrl = Website }));
                if (File.Exists(Path.Combine(data, "uninstall.request"))) File.Delete(Path.Combine(data, "uninstall.request"));
                // updates.json is created as enabled only when absent, so an existing choice is
                // kept.
                if (!File.Exists(Path.Combine(data, "updates.json"))) File.WriteAllText(Path.Combine(data, "updates.json"), "{\"enabled\":true}");
                SaveInstallation(data, game, telemetryManaged, sourcePlugin);
                Shortcuts(root);
                replaced = true;
            }
            finally
            {
                // On failure, a partly moved App is deleted and the backup is renamed back. Only
                // the App folder is restored, and the top-level files copied above stay as
                // written.
                if (!replaced && Directory.Exists(previous)) { SafeDelete(app, root); Directory.Move(previous, app); }
                SafeDelete(stage, root);
                if (replaced) SafeDelete(previous, root);
            }
            // The tracker is relaunched hidden only on success, because an exception from the try
            // above skips this line.
            Process.Start(new ProcessStartInfo(Path.Combine(root, "Alvalix.exe"), "--start") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            finally { if (owns) singleUpdate.ReleaseMutex(); }
        }
    }
    static void SelfTest()
    {
        // The icon must load and be at least 16 pixels wide.
        using (Stream stream = Resource("app.ico")) using (Icon icon = new Icon(stream)) if (icon.Width < 16) throw new Exception("Icon missing");
        string[] names; using (Stream stream = Resource("payload.zip")) using (var zip = new ZipArchive(stream, ZipArchiveMode.Read)) names = zip.Entries.Select(e => e.FullName).ToArray();
        // Entry names must match exactly, including forward slashes and case, since Contains on
        // the name array is an ordinal comparison.
        foreach (string required in new[] { "Alvalix.exe", "Alvalix-Update.exe", "Alvalix-Menue.exe", "Alvalix-Uninstall.exe", "alvalix.ico", "App/RoadlineTracker.dll", "Telemetry/scs-telemetry.dll", "Telemetry/LICENSE.txt" }) if (!names.Contains(required)) throw new Exception("Payload incomplete");
        // This rejects any entry name containing ".." and any that looks like credential,
        // state.json or device.json, so user data is never shipped in the payload.
        if (names.Any(n => n.Contains("..") || n.Contains("credential") || n.Contains("state.json") || n.Contains("device.json"))) throw new Exception("Unsafe package");
        var runtimeMetadata = Json.Deserialize<Dictionary<string, object>>(ResourceText("runtime.json"));
        // This repeats the host and path prefix used by Runtime, and requires a 128-character
        // hash, the length of SHA-512 in hex.
        if (!((string)runtimeMetadata["url"]).StartsWith("https://builds.dotnet.microsoft.com/dotnet/Runtime/10.") || ((string)runtimeMetadata["hash"]).Length != 128) throw new Exception("Runtime metadata missing");
    }
}
