/*
 * Tests the installer's Engine calls, its setup Window and the two built programs,
 * HearthAndHoldSetup.exe and ClientBridge.exe. The programs run under Mono and are checked by exit
 * code and output. The constructor gives each test fresh copies of the game, SKSE and Address
 * Library folders, and Dispose deletes them. Engine.StateRoot is static and XDG_DATA_HOME belongs
 * to the whole process, so both are reset for every test. Window tests read and drive private
 * fields by reflection, then pump messages in WaitFor until the window's work ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using HearthInstaller;
using Xunit;

// Every test gets its own temporary folder with copies of the stand-in game, SKSE and Address Library
// folders, and its own state folder: Engine.StateRoot in this process, XDG_DATA_HOME for the programs.
public class JobTests : IDisposable {
    /// <summary>
    /// The test output folder, where the built programs are expected to sit.
    /// </summary>
    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A new Guid per instance; xUnit builds a new class instance for each test, so no two tests
    /// share a folder.
    /// </summary>
    readonly string Temp = Path.Combine(Path.GetTempPath(), "hh-tests-" + Guid.NewGuid().ToString("N"));
    readonly string Game, Skse, Address, Data, Settings;

    public JobTests() {
        // Climbs one parent at a time from the output folder until it reaches a folder that
        // contains "stubs".
        var stubs = new DirectoryInfo(Here);
        while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs"))) stubs = stubs.Parent;
        foreach (var name in new[] { "game", "skse", "address" }) Copy(Path.Combine(stubs.FullName, "stubs", name), Path.Combine(Temp, name));
        Game = Path.Combine(Temp, "game"); Skse = Path.Combine(Temp, "skse"); Address = Path.Combine(Temp, "address"); Data = Path.Combine(Temp, "data");
        Settings = Path.Combine(Game, "Data", "Platform", "Plugins", "skymp5-client-settings.txt");
        // Programs started by Run inherit this environment variable because UseShellExecute is
        // false.
        Engine.StateRoot = Path.Combine(Data, "HearthAndHold", "Installer");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    }

    /// <summary>
    /// Recursive delete of the copies, the state and any receipts or backups written under Temp.
    /// </summary>
    public void Dispose() { Directory.Delete(Temp, true); }

    /// <summary>
    /// Recreates the folder tree depth first; File.Copy does not overwrite, which is fine because
    /// every target is new.
    /// </summary>
    static void Copy(string from, string to) {
        Directory.CreateDirectory(to);
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
    }

    /// <summary>
    /// Reads a non-public instance field of the object's runtime type by name, such as a Window's
    /// controls or its busy flag.
    /// </summary>
    static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }

    static void WaitFor(Func<bool> done) {
        // Polls every 10 ms for up to 20 seconds. Application.DoEvents runs the posted window work
        // and timer ticks on this thread, which is what lets done() become true.
        for (var end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(10)) { Application.DoEvents(); Assert.True(DateTime.Now < end, "timed out"); }
    }

    /// <summary>
    /// Play tests wait for this file in the game folder as the sign that the loader ran.
    /// </summary>
    string Trace { get { return Path.Combine(Game, "skse64_loader-started.txt"); } }

    void Install() { Engine.Install(Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true), Game, delegate { }); }

    /// <summary>
    /// Sorted by path, so two snapshots are equal only when no file was added, removed or changed.
    /// </summary>
    string Snapshot() { return string.Join("\n", Directory.GetFiles(Game, "*", SearchOption.AllDirectories).OrderBy(f => f).Select(f => f + " " + Engine.Hash(f))); }

    // Runs one of the built programs as its users do, under Mono, and returns its exit code and output.
    static (int Code, string Output) Run(string exe, params string[] args) {
        // The exe path goes in double quotes and each argument in single quotes; both output
        // streams are redirected.
        using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "'" + a + "'"))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Reads stdout and then stderr into one string, so tests match a single text.
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Trim drops the trailing newline, so exact tuple comparisons work.
            return (p.ExitCode, output.Trim());
        }
    }

    // The setup window as the program shows it, filled in, with a loop to run its buttons' work.
    Window Open() {
        // Work the window posts back through this context runs only when messages are pumped, as
        // WaitFor does.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var w = new Window();
        Get<TextBox>(w, "game").Text = Game; Get<TextBox>(w, "skse").Text = Skse; Get<TextBox>(w, "address").Text = Address;
        Get<TextBox>(w, "server").Text = "127.0.0.1"; Get<TextBox>(w, "profile").Text = "2";
        // Showing the window matters because PerformClick raises Click only on a button that can
        // be selected, which means visible and enabled.
        w.Show();
        return w;
    }

    static string Click(Window w, string button) {
        Get<Button>(w, button).PerformClick();
        // The window's private busy flag marks when the button's work has finished; the log is
        // read only after that.
        WaitFor(() => !Get<bool>(w, "busy"));
        return Get<TextBox>(w, "log").Text.Trim();
    }

    [Fact]
    public void WindowFillsTheGameFolderFromTheLastInstallAndShowsThePlayerIdLabel() {
        Install();
        // A plain Window, not Open, so the game folder must come from the last-install record that
        // Install wrote.
        using (var w = new Window()) {
            Assert.Equal(Game, Get<TextBox>(w, "game").Text);
            // The wide server address label must not paint over the player ID label beside it.
            Func<string, int> depth = text => w.Controls.GetChildIndex(w.Controls.OfType<Label>().Single(l => l.Text == text));
            // A lower child index sits higher in the z-order, so the player ID label is drawn
            // above the server label.
            Assert.True(depth("Your offline player ID") < depth("Server address"));
        }
    }

    [Fact]
    public void CheckFilesPassesAndChangesNothing() {
        var before = Snapshot();
        using (var w = Open()) Assert.EndsWith("Check passed. Game files were not changed.", Click(w, "check"));
        // The snapshot covers every file's hash, so any write by Check fails this test.
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void InstallWritesSettingsRemovesPluginsAndRecordsTheReceipt() {
        // The plugin exists before Install, so ticked removal must delete it and back it up.
        var plugin = Path.Combine(Game, "Data", "SKSE", "Plugins", "EngineFixes.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)); File.WriteAllText(plugin, "plugin");
        using (var w = Open()) Assert.Contains("Installed and verified. Backup receipt: ", Click(w, "install"));
        Assert.False(File.Exists(plugin));
        var settings = Engine.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Settings));
        // The address was given without a port, yet the settings are expected to carry port 7777.
        Assert.Equal("127.0.0.1", settings["server-ip"]); Assert.Equal(7777, settings["server-port"]);
        Assert.Equal(2, ((Dictionary<string, object>)settings["gameData"])["profileId"]);
        // The last-install record under StateRoot gives the receipt's path.
        var local = Engine.Json.Deserialize<LocalState>(File.ReadAllText(Path.Combine(Engine.StateRoot, "last-install.json")));
        var receipt = Engine.Json.Deserialize<Receipt>(File.ReadAllText(local.Receipt));
        Assert.Equal("InstalledVerified", receipt.State);
        // The backup must still hold the plugin's original text.
        Assert.Contains(receipt.Files, f => f.Target == plugin && File.ReadAllText(f.Backup) == "plugin");
    }

    [Fact]
    public void PlayStartsTheScriptExtender() {
        Install();
        using (var w = Open()) Assert.EndsWith("Script Extender started.", Click(w, "play"));
        // Play returns before the loader writes its file, so the test waits for that file.
        WaitFor(() => File.Exists(Trace));
    }

    [Fact]
    public void PlanRefusesEachMistake() {
        // Passes when plan throws any exception whose message contains the given text.
        Action<string, Action> refuses = (message, plan) => Assert.Contains(message, Assert.ThrowsAny<Exception>(plan).Message);
        refuses("positive offline player ID", () => Engine.Plan(Game, Skse, Address, "127.0.0.1", 0, true));
        refuses("without a port", () => Engine.Plan(Game, Skse, Address, "127.0.0.1:7777", 2, true));
        // The Address folder is passed as the SKSE folder, so no loader is found.
        refuses("containing skse64_loader.exe", () => Engine.Plan(Game, Address, Address, "127.0.0.1", 2, true));
        // These file changes build up and are never undone, so each later call runs with the
        // earlier damage still in place.
        File.AppendAllText(Path.Combine(Skse, "skse64_1_6_1170.dll"), "changed");
        refuses("Missing or incorrect dependency/client file", () => Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true));
        File.AppendAllText(Path.Combine(Game, "Data", "HearthAndHold.esp"), "changed");
        refuses("Game data does not match the server: HearthAndHold.esp", () => Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true));
        File.Copy(Path.Combine(Here, "HearthAndHoldSetup.exe"), Path.Combine(Game, "SkyrimSE.exe"), true);
        refuses("Skyrim 1.6.1170.0 is required. Found 1.0.0.0.", () => Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true));
    }

    [Fact]
    public void PlanDisablesPluginsOnlyWhenTickedAndPresent() {
        // Ticked, but there is no plugin yet, so there is nothing to disable.
        Assert.DoesNotContain(Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true), i => i.Disable);
        var plugin = Path.Combine(Game, "Data", "SKSE", "Plugins", "CrashLogger.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)); File.WriteAllText(plugin, "plugin");
        Assert.DoesNotContain(Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, false), i => i.Disable);
        // Exactly one Disable item, and its target is the plugin that was added.
        Assert.Equal(plugin, Assert.Single(Engine.Plan(Game, Skse, Address, "127.0.0.1", 2, true), i => i.Disable).Target);
    }

    [Fact]
    public void PlayRefusesWithoutTheVerifiedInstall() {
        // Play is refused with no install, then for a folder other than the installed one, then
        // after one extra space changes the settings file.
        Assert.Equal("Click Install before Play.", Assert.ThrowsAny<Exception>(() => Engine.Play(Game)).Message);
        Install();
        Assert.Equal("Select the last verified installation.", Assert.ThrowsAny<Exception>(() => Engine.Play(Skse)).Message);
        File.AppendAllText(Settings, " ");
        Assert.StartsWith("Settings changed since installation.", Assert.ThrowsAny<Exception>(() => Engine.Play(Game)).Message);
        // None of the refusals may start the loader.
        Assert.False(File.Exists(Trace));
    }

    [Fact]
    public void SelfTestPrintsPass() {
        var r = Run(Path.Combine(Here, "HearthAndHoldSetup.exe"), "--self-test");
        Assert.Equal(0, r.Code);
        Assert.StartsWith("PASS:", r.Output);
    }

    [Fact]
    public void VerifyInstalledReportsMatchMissingAndChanged() {
        Install();
        var setup = Path.Combine(Here, "HearthAndHoldSetup.exe");
        // Paths in the messages use backslashes even under Mono.
        Assert.Equal((0, "Installed client matches embedded manifest."), Run(setup, "--verify-installed", Game));
        var client = Path.Combine(Game, "Data", "Platform", "Plugins", "skymp5-client.js");
        // Moving the file makes it missing; writing other content in its place then makes it
        // changed.
        File.Move(client, client + ".moved");
        var r = Run(setup, "--verify-installed", Game);
        Assert.Equal(1, r.Code); Assert.Contains("Installed file is missing: Data\\Platform\\Plugins\\skymp5-client.js", r.Output);
        File.WriteAllText(client, "changed");
        r = Run(setup, "--verify-installed", Game);
        Assert.Equal(1, r.Code); Assert.Contains("Installed file changed: Data\\Platform\\Plugins\\skymp5-client.js", r.Output);
    }

    [Fact]
    public void PreviewSavesAPicture() {
        var png = Path.Combine(Temp, "window.png");
        Assert.Equal(0, Run(Path.Combine(Here, "HearthAndHoldSetup.exe"), "--preview", png).Code);
        using (var image = System.Drawing.Image.FromFile(png)) Assert.Equal(816, image.Width);
    }

    [Fact]
    public void BridgeRefusesAChangedSetupAndAnUnknownCommand() {
        // "install" is not a bridge command, so the JSON error is printed and the exit code is 1.
        Assert.Equal((1, "{\"ok\":false,\"error\":\"Expected a client setup, verify or play command.\"}"), Run(Path.Combine(Here, "ClientBridge.exe"), "install", Game));
        var bridge = Path.Combine(Temp, "bridge");
        Directory.CreateDirectory(bridge);
        foreach (var f in new[] { "ClientBridge.exe", "HearthAndHoldSetup.exe" }) File.Copy(Path.Combine(Here, f), Path.Combine(bridge, f));
        // One byte is changed in the bridge's copied setup program, which the bridge must detect
        // before running verify.
        using (var s = File.OpenWrite(Path.Combine(bridge, "HearthAndHoldSetup.exe"))) { s.Seek(1000, SeekOrigin.Begin); s.WriteByte(0x42); }
        Assert.Equal((1, "{\"ok\":false,\"error\":\"The bundled client setup changed. Reinstall Throne.\"}"), Run(Path.Combine(bridge, "ClientBridge.exe"), "verify", Game));
    }

    [Fact]
    public void BridgeVerifyReportsTheEngineMessage() {
        Install();
        var bridge = Path.Combine(Here, "ClientBridge.exe");
        Assert.Equal((0, "{\"ok\":true}"), Run(bridge, "verify", Game));
        // A file at the game root, changed after Install.
        File.WriteAllText(Path.Combine(Game, "skse64_1_6_1170.dll"), "changed");
        var r = Run(bridge, "verify", Game);
        Assert.Equal(1, r.Code); Assert.StartsWith("{\"ok\":false,\"error\":\"Installed file changed: skse64_1_6_1170.dll", r.Output);
    }

    [Fact]
    public void BridgePlayStartsTheScriptExtender() {
        Install();
        Assert.Equal((0, "{\"ok\":true}"), Run(Path.Combine(Here, "ClientBridge.exe"), "play", Game));
        WaitFor(() => File.Exists(Trace));
    }

    // Runs ClientBridge's own Main in this process, so its window can be driven through its buttons.
    [Fact]
    public void BridgeSetupChecksTheFolderAndAdoptsItForPlay() {
        Exception failure = null;
        var output = new StringWriter();
        // The timer drives the form from inside Main's run. Its Tick fires on this thread once
        // Main's window is pumping messages, and it closes the form so that Main returns.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate {
            timer.Stop();
            var w = Application.OpenForms.Cast<Form>().Single();
            // Failures are stored rather than thrown from Tick and are rethrown once Main has
            // returned.
            try {
                Assert.Equal("Throne - Client setup", w.Text);
                // The Play button is hidden during setup; the check button is found by its visible
                // text.
                Assert.False(Get<Button>(w, "play").Visible);
                var quickCheck = w.Controls.OfType<Button>().Single(b => b.Visible && b.Text == "Check files");
                Func<string, string> check = folder => {
                    Get<TextBox>(w, "game").Text = folder;
                    quickCheck.PerformClick();
                    // The button stays disabled while its check runs.
                    WaitFor(() => quickCheck.Enabled);
                    return Get<TextBox>(w, "log").Text.Trim();
                };
                Assert.EndsWith("Choose the Skyrim folder containing SkyrimSE.exe.", check(""));
                // Nothing is installed yet, so the check reports a missing file.
                Assert.Contains("Installed file is missing: ", check(Game));
                // Installed with its own state folder, so last-install.json doesn't point at this game.
                var state = Engine.StateRoot; Engine.StateRoot = Path.Combine(Temp, "installer-state"); Install(); Engine.StateRoot = state;
                var settings = File.ReadAllText(Settings);
                // Settings carrying a "master" key are refused without their receipt; putting back
                // the original content lets the check pass.
                File.WriteAllText(Settings, "{\"master\":\"key\"}");
                Assert.EndsWith("Signed-in settings require their original receipt. Repair this client before Play.", check(Game));
                File.WriteAllText(Settings, settings);
                Assert.EndsWith("Check passed. Installed files match. No game files were changed.", check(Game));
            } catch (Exception e) { failure = e; } finally { w.Close(); }
        };
        timer.Start();
        // Captures the JSON that Main prints; the finally block restores a flushing stdout writer.
        Console.SetOut(output);
        // Main is static and non-public, so it is invoked by reflection with the "setup" command
        // and a JSON of server and profile.
        try { Assembly.LoadFrom(Path.Combine(Here, "ClientBridge.exe")).GetType("ClientBridge").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { "setup", "{\"server\":\"127.0.0.1\",\"profile\":\"2\"}" } }); }
        finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
        if (failure != null) throw failure;
        // The setup reports the chosen game folder.
        Assert.Equal("{\"ok\":true,\"game\":\"" + Game + "\"}", output.ToString().Trim());
        // With this test's StateRoot restored, Play accepts the folder that the bridge's setup
        // adopted.
        Engine.Play(Game);
        WaitFor(() => File.Exists(Trace));
    }
}
