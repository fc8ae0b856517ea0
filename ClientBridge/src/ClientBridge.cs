/*
 * Checks a bundled setup executable against a SHA-256 value embedded as a resource, then loads it
 * as an assembly and either calls one of its static engine methods or hosts its setup window. The
 * hash comparison throws before LoadFrom, so a mismatching file is never loaded. In setup mode,
 * private fields of the loaded window are reached by reflection to prefill text boxes, hide
 * buttons, relabel text and add a replacement check button that verifies the chosen folder and may
 * write a receipt. Each run prints one JSON object to standard output and returns 0 on success or
 * 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

class ClientBridge {
    [STAThread]
    static int Main(string[] args) {
        // One serializer serves the final output, the setup values and the check handler, which
        // captures it.
        var json = new JavaScriptSerializer();
        try {
            // The second argument is a game path for verify and play, or a JSON object of prefill
            // values for setup; any other shape reaches the catch and prints ok false.
            if (args.Length != 2 || (args[0] != "verify" && args[0] != "play" && args[0] != "setup"))
                throw new Exception("Expected a client setup, verify or play command.");
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var setup = Path.Combine(baseDir, "HearthAndHoldSetup.exe");
            string expected;
            // Trimming drops a trailing newline in the resource so it cannot break the comparison.
            using (var r = new StreamReader(typeof(ClientBridge).Assembly.GetManifestResourceStream("setup.sha256"))) expected = r.ReadToEnd().Trim();
            string actual;
            // BitConverter yields uppercase pairs such as "AB-01-FF"; removing dashes gives
            // "AB01FF", and the case-insensitive compare accepts a resource in either case.
            using (var s = File.OpenRead(setup)) using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)) throw new Exception("The bundled client setup changed. Reinstall Throne.");
            var asm = Assembly.LoadFrom(setup);
            if (args[0] == "setup") {
                // Only the keys game, server and profile are read; keys that are absent leave the
                // window's own defaults.
                var values = json.Deserialize<Dictionary<string, string>>(args[1]);
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                var type = asm.GetType("HearthInstaller.Window", true);
                using (var window = (System.Windows.Forms.Form)Activator.CreateInstance(type)) {
                    // Blank game or server values are skipped so the window keeps its defaults,
                    // while profile below is applied even when empty.
                    foreach (var name in new[] { "game", "server" }) { var t = (System.Windows.Forms.TextBox)type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window); if (values.ContainsKey(name) && !string.IsNullOrWhiteSpace(values[name])) t.Text = values[name]; }
                    if (values.ContainsKey("profile")) {
                        var profile = (System.Windows.Forms.TextBox)type.GetField("profile", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                        profile.Text = values["profile"];
                        profile.ReadOnly = true;
                        foreach (System.Windows.Forms.Control c in window.Controls) if (c is System.Windows.Forms.Label && c.Text == "Your offline player ID") c.Text = "Discord player profile";
                    }
                    // Play is hidden here because playing goes through the separate play command.
                    var play = (System.Windows.Forms.Button)type.GetField("play", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                    play.Visible = false;
                    // Labels are matched by exact text, so if the loaded window uses different
                    // wording the rename simply does nothing.
                    foreach (System.Windows.Forms.Control c in window.Controls) {
                        if (c is System.Windows.Forms.Label && c.Text == "Hearth & Hold") c.Text = "Throne";
                        if (c is System.Windows.Forms.Label && c.Text.StartsWith("Choose your game and")) c.Text = "Select Skyrim, then Check files. Download folders are only needed for Install.";
                    }
                    var check = (System.Windows.Forms.Button)type.GetField("check", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                    check.Visible = false;
                    // The new button takes the hidden check button's bounds so it sits in the
                    // same place in the layout.
                    var quickCheck = new System.Windows.Forms.Button { Text = "Check files", Bounds = check.Bounds };
                    var gameInput = (System.Windows.Forms.TextBox)type.GetField("game", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                    var log = (System.Windows.Forms.TextBox)type.GetField("log", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                    // The async handler keeps the window responsive while verification runs on a
                    // worker thread.
                    quickCheck.Click += async delegate {
                        var gamePath = gameInput.Text.Trim().Trim('"');
                        var wasEnabled = new Dictionary<System.Windows.Forms.Control, bool>();
                        // Each control's prior Enabled state is recorded so the finally block
                        // restores it exactly, instead of enabling controls that started disabled.
                        foreach (System.Windows.Forms.Control c in window.Controls) { wasEnabled[c] = c.Enabled; c.Enabled = false; }
                        try {
                            if (string.IsNullOrWhiteSpace(gamePath) || !Path.IsPathRooted(gamePath) || !File.Exists(Path.Combine(gamePath, "SkyrimSE.exe"))) throw new Exception("Choose the Skyrim folder containing SkyrimSE.exe.");
                            log.Text = "Checking installed Skyrim, Script Extender, Address Library and client files...";
                            // Reflection wraps any exception the method throws in
                            // TargetInvocationException, which the catch unwraps to show the real
                            // message.
                            await System.Threading.Tasks.Task.Run(() => asm.GetType("HearthInstaller.Engine", true).GetMethod("VerifyInstalled", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { gamePath }));
                            string supportRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HearthAndHold", "Installer");
                            string latestPath = Path.Combine(supportRoot, "last-install.json");
                            var latest = File.Exists(latestPath) ? json.Deserialize<Dictionary<string,string>>(File.ReadAllText(latestPath)) : null;
                            // A receipt is written only when there is no record or the recorded
                            // Game differs from this folder after full-path normalisation,
                            // compared case-insensitively.
                            if (latest == null || !latest.ContainsKey("Game") || !string.Equals(Path.GetFullPath(latest["Game"]), Path.GetFullPath(gamePath), StringComparison.OrdinalIgnoreCase)) {
                                var settingsFile = Path.Combine(gamePath, "Data", "Platform", "Plugins", "skymp5-client-settings.txt");
                                var settings = json.Deserialize<Dictionary<string,object>>(File.ReadAllText(settingsFile));
                                // Settings with a non-blank master value are refused rather than
                                // given a new receipt.
                                if (settings.ContainsKey("master") && !string.IsNullOrWhiteSpace(Convert.ToString(settings["master"]))) throw new Exception("Signed-in settings require their original receipt. Repair this client before Play.");
                                // The "N" format gives 32 hex digits with no dashes, so every
                                // check gets its own backup folder.
                                string backup = Path.Combine(supportRoot, "Backups", "throne-existing-" + Guid.NewGuid().ToString("N"));
                                Directory.CreateDirectory(backup);
                                string hash;
                                using (FileStream fileStream = File.OpenRead(settingsFile)) using (SHA256 hashAlgorithm = SHA256.Create()) hash = BitConverter.ToString(hashAlgorithm.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
                                string receipt = Path.Combine(backup, "receipt.json");
                                File.WriteAllText(receipt, json.Serialize(new { Game = gamePath, State = "InstalledVerified", SettingsHash = hash, Files = new object[0] }));
                                // The pointer file is rewritten only after the receipt exists, so
                                // it never names a receipt that was not written.
                                File.WriteAllText(latestPath, json.Serialize(new { Game = gamePath, Receipt = receipt }));
                            }
                            log.AppendText(Environment.NewLine + "Check passed. Installed files match. No game files were changed.");
                        } catch (Exception e) {
                            var failure = e is TargetInvocationException ? e.InnerException : e;
                            log.AppendText(Environment.NewLine + failure.Message);
                        } finally { foreach (var state in wasEnabled) state.Key.Enabled = state.Value; }
                    };
                    window.Controls.Add(quickCheck);
                    // Fixed coordinates place this note beneath the existing layout.
                    window.Controls.Add(new System.Windows.Forms.Label { Text = "Return to Throne to play your selected server.", Left = 355, Top = 457, Width = 400, Height = 35 });
                    window.Text = "Throne - Client setup";
                    // Run blocks until the window closes.
                    System.Windows.Forms.Application.Run(window);
                    // The box is still readable because the form is disposed only when the using
                    // block ends; its text is reported whether or not a check passed.
                    var game = gameInput.Text.Trim().Trim('"');
                    Console.WriteLine(json.Serialize(new { ok = true, game = game }));
                }
            } else {
                var engine = asm.GetType("HearthInstaller.Engine", true);
                // Setup was handled above, so any command other than play here means verify.
                var method = engine.GetMethod(args[0] == "play" ? "Play" : "VerifyInstalled", BindingFlags.Static | BindingFlags.NonPublic);
                method.Invoke(null, new object[] { Path.GetFullPath(args[1]) });
                Console.WriteLine(json.Serialize(new { ok = true }));
            }
            return 0;
        } catch (Exception e) {
            // Only the unwrapped exception's message reaches the JSON output, and the process
            // returns 1.
            var failure = e is TargetInvocationException ? e.InnerException : e;
            Console.WriteLine(json.Serialize(new { ok = false, error = failure.Message }));
            return 1;
        }
    }
}
