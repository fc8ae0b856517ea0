/*
 * A Windows Forms setup window collects a Skyrim folder, two extracted download folders, a server
 * host, an offline player ID and a backup option, then passes them to Engine. Check, Install and
 * Play all go through Run, which validates on the UI thread and does the file work on a
 * thread-pool task while controls are disabled. Progress is written to a read-only log box via
 * Report. Main can also run headless modes for self-testing, verifying an installed client or
 * saving a screenshot of the window.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace HearthInstaller {
    public class Window : Form {
        TextBox game = new TextBox(), skse = new TextBox(), address = new TextBox(), server = new TextBox(), profile = new TextBox(), log = new TextBox();
        CheckBox disable = new CheckBox();
        Button check = new Button(), install = new Button(), play = new Button();
        /// <summary>
        /// Set only inside Run, and read by Run and FormClosing so a second operation or closing
        /// the window cannot overlap a running one.
        /// </summary>
        bool busy;

        public Window() {
            Text = "Hearth & Hold — Prototype Setup";
            ClientSize = new System.Drawing.Size(800, 650);
            MinimumSize = new System.Drawing.Size(816, 689);
            Font = new System.Drawing.Font("Segoe UI", 10F);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label { Text = "Hearth & Hold", UseMnemonic = false, Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold), Left = 24, Top = 16, Width = 720, Height = 42 });
            Controls.Add(new Label { Text = "Choose your game and the two extracted official downloads, then install.", Left = 26, Top = 65, Width = 740, Height = 25 });
            Row("Skyrim folder (contains SkyrimSE.exe)", game, 105, true);
            Row("SKSE 2.3.1 folder (contains skse64_loader.exe)", skse, 175, true);
            Row("Address Library v13 extracted folder", address, 245, true);
            // Narrowed after Row gave it full width, so the box ends before the player ID box at
            // x=520.
            Row("Server address", server, 315, false); server.Width = 460; server.Text = "203.0.113.10";
            // The server row label spans x 26 to 766 and would cover this label, so it is raised
            // in z-order.
            var idLabel = new Label { Text = "Your offline player ID", Left = 520, Top = 315, Width = 240, Height = 24 }; Controls.Add(idLabel); idLabel.BringToFront();
            profile.SetBounds(520, 340, 240, 28); Controls.Add(profile);
            Controls.Add(new Label { Text = "Use an unused ID agreed with the owner; 1 belongs to the owner. Keep your ID for later logins.", Left = 26, Top = 377, Width = 748, Height = 28 });
            disable.Text = "Back up and disable Engine Fixes and Crash Logger for this test"; disable.SetBounds(26, 410, 750, 30); disable.Checked = true; Controls.Add(disable);
            check.Text = "Check files"; check.SetBounds(26, 452, 150, 38);
            install.Text = "Install"; install.SetBounds(190, 452, 150, 38);
            play.Text = "Play"; play.SetBounds(354, 452, 150, 38);
            Controls.AddRange(new Control[] { check, install, play });
            log.SetBounds(26, 505, 748, 98); log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; Controls.Add(log);
            Controls.Add(new Label { Text = "Unsigned prototype. Does not change antivirus or workplace policy. Backups are kept automatically.", Left = 26, Top = 615, Width = 750, Height = 24, Font = new System.Drawing.Font("Segoe UI", 9F) });
            // Flags per button: Check is (false, false), Install writes, Play launches.
            check.Click += async (s, e) => await Run(false, false); install.Click += async (s, e) => await Run(true, false); play.Click += async (s, e) => await Run(false, true);
            FormClosing += (s, e) => { if (busy) { e.Cancel = true; MessageBox.Show("Please allow the current file operation to finish."); } };
            string last = Path.Combine(Engine.StateRoot, "last-install.json");
            // A missing or unreadable state file, or one that fails to parse, is ignored so the
            // window still opens with an empty game field.
            try { if (File.Exists(last)) game.Text = Engine.Json.Deserialize<LocalState>(File.ReadAllText(last)).Game; } catch { }
        }
        /// <summary>
        /// Places a label at y and the box 25 pixels lower; browse rows shrink the box to 630 wide
        /// to make room for a folder picker that starts at the current text if that folder exists.
        /// </summary>
        void Row(string label, TextBox box, int y, bool browse) {
            Controls.Add(new Label { Text = label, Left = 26, Top = y, Width = 740, Height = 24 });
            box.SetBounds(26, y + 25, browse ? 630 : 748, 28); Controls.Add(box);
            if (browse) {
                var b = new Button { Text = "Browse…", Left = 670, Top = y + 23, Width = 104, Height = 32 };
                b.Click += (s, e) => { using (var d = new FolderBrowserDialog { Description = label }) { if (Directory.Exists(box.Text)) d.SelectedPath = box.Text; if (d.ShowDialog() == DialogResult.OK) box.Text = d.SelectedPath; } };
                Controls.Add(b);
            }
        }
        /// <summary>
        /// Calls from the worker task repost themselves to the UI thread, because the log box may
        /// only be changed there.
        /// </summary>
        void Report(string message) { if (InvokeRequired) BeginInvoke(new Action<string>(Report), message); else log.AppendText(message + Environment.NewLine); }
        async Task Run(bool write, bool launch) {
            if (busy) return;
            // Play skips this so id stays 0; otherwise "0", "-3" or "abc" are rejected and "7"
            // passes.
            int id = 0; if (!launch && (!int.TryParse(profile.Text, out id) || id < 1)) { MessageBox.Show("Enter your assigned positive offline player ID."); return; }
            if (write && id == 1 && MessageBox.Show("ID 1 belongs to the server owner. Continue only if you are that owner.", "Player identity", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // All inputs are read here on the UI thread, because the worker task must not touch
            // controls; surrounding quotes from pasted paths are stripped.
            string g = game.Text.Trim().Trim('"'), s = skse.Text.Trim().Trim('"'), a = address.Text.Trim().Trim('"'), host = server.Text.Trim(); bool d = disable.Checked;
            // The log stays enabled so it can still be scrolled while work runs.
            busy = true; foreach (Control c in Controls) if (c != log) c.Enabled = false; log.Clear();
            Report(launch ? "Verifying installed client…" : "Checking game and package files…");
            try {
                await Task.Run(delegate() {
                    // Play goes straight to Engine.Play without building a plan.
                    if (launch) { Engine.Play(g); Report("Script Extender started."); return; }
                    var plan = Engine.Plan(g, s, a, host, id, d); Report("All source files verified.");
                    // Engine.Closed runs before Install, and Install receives Report to log its
                    // progress.
                    if (write) { Engine.Closed(); Engine.Install(plan, g, Report); } else Report("Check passed. Game files were not changed.");
                });
            } catch (Exception ex) { Report(ex.Message); MessageBox.Show(this, ex.Message, "Setup could not complete", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
            finally { busy = false; foreach (Control c in Controls) c.Enabled = true; }
        }
    }

    static class Program {
        /// <summary>
        /// Returns 0 on success; any exception is printed to standard error and gives exit code 1.
        /// </summary>
        [STAThread] static int Main(string[] args) {
            try {
                if (args.Length > 0 && args[0] == "--self-test") { Engine.Tests(); return 0; }
                // Both headless modes run before visual styles are set up, since they create no
                // window.
                if (args.Length == 2 && args[0] == "--verify-installed") { Engine.VerifyInstalled(args[1]); Console.WriteLine("Installed client matches embedded manifest."); return 0; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // DoEvents lets the shown form lay out and paint once before it is captured to the
                // image path given in args[1].
                if (args.Length == 2 && args[0] == "--preview") { using (var form = new Window()) { form.Show(); Application.DoEvents(); using (var image = new System.Drawing.Bitmap(form.Width, form.Height)) { form.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, form.Width, form.Height)); image.Save(args[1]); } form.Close(); } return 0; }
                Application.Run(new Window()); return 0;
            } catch (Exception ex) { Console.Error.WriteLine(ex.ToString()); return 1; }
        }
    }
}
