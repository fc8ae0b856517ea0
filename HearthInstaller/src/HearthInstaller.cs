/*
 * Installs a server client into a game folder and launches it. Plan checks running processes, the
 * game version, the server mod hashes and the user's inputs, then builds a list of Items from a
 * bundled payload, the loader folder, the address folder and a settings file built in memory.
 * Install backs up and verifies every target before changing any of them, applies each item with a
 * hash check, and on failure restores the touched targets in reverse order. Progress is kept in a
 * JSON receipt under StateRoot. Play needs the pointer file last-install.json to name a receipt
 * marked InstalledVerified for the same folder, and it re-verifies every file before starting the
 * loader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
namespace HearthInstaller {
 public class Entry {
  public string path;
  public string sha256;
 }
 public class Mod {
  public string filename;
  public string sha256;
 }
 public class Mods {
  public Mod[] mods;
 }
 /// <summary>
 /// Field names must match the keys of the embedded manifest.json, because JavaScriptSerializer
 /// maps JSON to public fields by name.
 /// </summary>
 public class Manifest {
  public string supportedGame;
  public Entry[] bundledFiles;
  public Entry[] officialSkseImport;
  public Entry[] officialAddressImport;
  public Mods serverMods;
 }
 /// <summary>
 /// An item does one of three things: Disable deletes Target, a non-null Bytes is written to it,
 /// and otherwise Source is copied over it. Hash is the lowercase hex hash the result must have.
 /// </summary>
 public class Item {
  public string Source;
  public string Target;
  public string Hash;
  public byte[] Bytes;
  public bool Disable;
 }
 /// <summary>
 /// A null Backup means Target did not exist before installing, so rollback deletes it instead of
 /// restoring it.
 /// </summary>
 public class Saved {
  public string Target;
  public string Backup;
  public string Hash;
 }
 public class Receipt {
  public string Game;
  public string State;
  public string SettingsHash;
  public List<Saved> Files = new List<Saved>();
 }
 public class LocalState {
  public string Game;
  public string Receipt;
 }

internal static class Engine {
 internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4000000 };
 internal static string Root = AppDomain.CurrentDomain.BaseDirectory;
 internal static string StateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HearthAndHold", "Installer");

 internal static string Resource(string name) {
  using (var stream = typeof(Engine).Assembly.GetManifestResourceStream(name)) using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
 }
 internal static Manifest ReadManifest() { return Json.Deserialize<Manifest>(Resource("manifest.json")); }
 /// <summary>
 /// Returns the SHA-256 as lowercase hex without dashes. Manifest hashes are lowercased before
 /// comparison, so the manifest may use either case.
 /// </summary>
 internal static string Hash(string path) {
  using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create())
   return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
 }
 internal static string Hash(byte[] bytes) {
  using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
 }
 /// <summary>
 /// Resolves a relative path under root and rejects rooted paths, drive colons, escapes and reparse
 /// points. The trailing separator added to r stops a sibling such as C:\G2 from passing the prefix
 /// test for root C:\G. Example: "..\escape" under C:\G resolves to C:\escape, which lacks the
 /// prefix "C:\G\" and throws.
 /// </summary>
 internal static string Safe(string root, string relative) {
  if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(":")) throw new Exception("Invalid relative file path.");
  string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, f = Path.GetFullPath(Path.Combine(r, relative));
  if (!f.StartsWith(r, StringComparison.OrdinalIgnoreCase)) throw new Exception("File path leaves its selected folder.");
  // Walks up from the target's folder to the root folder itself and checks each existing level for
  // a reparse point.
  for (string d = Path.GetDirectoryName(f); d != null && d.Length >= r.TrimEnd('\\').Length; d = Path.GetDirectoryName(d)) {
   if (Directory.Exists(d) && (File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked directories are not supported: " + d);
  }
  if (File.Exists(f) && (File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) throw new Exception("Linked files are not supported.");
  return f;
 }
 internal static void Closed() {
  foreach (string n in new[] { "SkyrimSE", "skse64_loader" }) {
   Process[] running = Process.GetProcessesByName(n);
   // The handles are disposed in finally, so they are released even when the throw leaves the
   // method.
   try { if (running.Length > 0) throw new Exception("Close Skyrim and its Script Extender loader first."); }
   finally { foreach (Process p in running) p.Dispose(); }
  }
 }
 internal static void GameCheck(string game, Manifest m) {
  string exe = Safe(game, "SkyrimSE.exe");
  if (!File.Exists(exe)) throw new Exception("Choose the folder containing SkyrimSE.exe.");
  FileVersionInfo v = FileVersionInfo.GetVersionInfo(exe);
  string version = v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart + "." + v.FilePrivatePart;
  if (version != m.supportedGame) throw new Exception("Skyrim " + m.supportedGame + " is required. Found " + version + ".");
  foreach (Mod md in m.serverMods.mods) {
   string p = Safe(game, "Data\\" + md.filename);
   if (!File.Exists(p) || Hash(p) != md.sha256.ToLowerInvariant()) throw new Exception("Game data does not match the server: " + md.filename);
  }
 }
 internal static List<Item> Plan(string game, string skse, string address, string server, int profile, bool disable) {
  // The process, version and mod checks run first, so a bad game folder is reported before any
  // input errors.
  Closed(); Manifest m = ReadManifest(); GameCheck(game, m);
  if (profile < 1) throw new Exception("Enter your assigned positive offline player ID.");
  if (Uri.CheckHostName(server) == UriHostNameType.Unknown || server == "0.0.0.0") throw new Exception("Enter a valid server hostname or IP address, without a port.");
  if (!File.Exists(Safe(skse, "skse64_loader.exe"))) throw new Exception("Choose the extracted SKSE folder containing skse64_loader.exe, not its outer folder.");
  List<Item> plan = new List<Item>();
  foreach (Entry e in m.bundledFiles) Add(plan, Safe(Path.Combine(Root, "payload"), e.path), Safe(game, e.path), e.sha256);
  foreach (Entry e in m.officialSkseImport) Add(plan, Safe(skse, e.path), Safe(game, e.path), e.sha256);
  foreach (Entry e in m.officialAddressImport) {
   // Up to three places are tried for each file: the manifest path, the path with its first five
   // characters dropped (for a user who picked the inner Data folder), and the bare file name. The
   // first existing one with the right hash wins.
   string[] candidates = new[] { Safe(address, e.path), Safe(address, e.path.Substring(5)), Safe(address, Path.GetFileName(e.path)) }.Distinct().Where(File.Exists).ToArray();
   string src = candidates.FirstOrDefault(p => Hash(p) == e.sha256.ToLowerInvariant());
   if (src == null) throw new Exception("Choose the extracted Address Library folder containing the matching version file (or its Data folder).");
   Add(plan, src, Safe(game, e.path), e.sha256);
  }
  // settings.json must contain a gameData object, since the cast throws otherwise.
  Dictionary<string, object> s = Json.Deserialize<Dictionary<string, object>>(Resource("settings.json"));
  s["server-ip"] = server; s["server-port"] = 7777;
  ((Dictionary<string, object>)s["gameData"])["profileId"] = profile;
  byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(s));
  plan.Add(new Item { Target = Safe(game, "Data\\Platform\\Plugins\\skymp5-client-settings.txt"), Bytes = bytes, Hash = Hash(bytes) });
  // Optional plugins are only queued when present, so no item ever targets a missing file for
  // deletion.
  if (disable) foreach (string name in new[] { "EngineFixes.dll", "CrashLogger.dll" }) {
   string target = Safe(game, "Data\\SKSE\\Plugins\\" + name);
   if (File.Exists(target)) plan.Add(new Item { Target = target, Disable = true });
  }
  return plan;
 }
 private static void Add(List<Item> plan, string source, string target, string hash) {
  if (!File.Exists(source) || Hash(source) != hash.ToLowerInvariant()) throw new Exception("Missing or incorrect dependency/client file: " + source);
  plan.Add(new Item { Source = source, Target = target, Hash = hash.ToLowerInvariant() });
 }
 /// <summary>
 /// failAfter makes the loop throw after item n is applied, so tests can check rollback. -1 never
 /// matches.
 /// </summary>
 internal static string Install(List<Item> items, string game, Action<string> report, int failAfter = -1) {
  // The time stamp plus eight hex characters of a GUID give each run its own backup folder.
  string backup = Path.Combine(StateRoot, "Backups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
  Directory.CreateDirectory(backup);
  Receipt receipt = new Receipt { Game = game, State = "BackingUp" };
  string receiptPath = Path.Combine(backup, "receipt.json");
  Action save = delegate { File.WriteAllText(receiptPath, Json.Serialize(receipt), new UTF8Encoding(false)); };
  List<Saved> saved = new List<Saved>();
  foreach (Item it in items) {
   Saved s = new Saved { Target = it.Target };
   // Backups are named by position, e.g. the third item gives "0002.backup". A bad copy throws
   // here, before the try block, when no game file has yet been changed.
   if (File.Exists(it.Target)) { s.Hash = Hash(it.Target); s.Backup = Path.Combine(backup, receipt.Files.Count.ToString("D4") + ".backup"); File.Copy(it.Target, s.Backup); if (Hash(s.Backup) != s.Hash) throw new Exception("Backup verification failed. No game files changed."); }
   receipt.Files.Add(s);
  }
  receipt.State = "BackupsVerified"; save();
  try {
   for (int n = 0; n < items.Count; n++) {
    Item it = items[n]; Saved before = receipt.Files[n];
    // Each target is re-checked against its backup state before it is touched. These checks run
    // before saved.Add, so a file changed by something else is left alone during rollback.
    if (before.Backup != null && (!File.Exists(it.Target) || Hash(it.Target) != before.Hash)) throw new Exception("A game file changed during installation. Close mod managers and retry.");
    if (before.Backup == null && File.Exists(it.Target)) throw new Exception("A new file appeared during installation.");
    saved.Add(before);
    if (it.Disable) { File.Delete(it.Target); report("Backed up and disabled " + Path.GetFileName(it.Target)); }
    else { Directory.CreateDirectory(Path.GetDirectoryName(it.Target)); if (it.Bytes != null) File.WriteAllBytes(it.Target, it.Bytes); else File.Copy(it.Source, it.Target, true); if (Hash(it.Target) != it.Hash) throw new Exception("Installed file verification failed."); }
    if (n == failAfter) throw new Exception("TEST: injected installation failure");
   }
   // The settings hash is stored so Play can refuse to launch if the file is edited later. This
   // assumes the plan contains the settings item.
   receipt.SettingsHash = Hash(Safe(game, "Data\\Platform\\Plugins\\skymp5-client-settings.txt"));
   Directory.CreateDirectory(Safe(game, "Data\\Platform\\PluginsDev")); receipt.State = "InstalledVerified"; save();
   // Written only after success. This pointer is what Play reads, so a failed run never replaces
   // the last good install.
   File.WriteAllText(Path.Combine(StateRoot, "last-install.json"), Json.Serialize(new LocalState { Game = game, Receipt = receiptPath }));
   report("Installed and verified. Backup receipt: " + receiptPath);
   return receiptPath;
  } catch (Exception e) {
   List<string> errors = new List<string>();
   // Only items whose step began are undone, latest first. Each backup is re-hashed before it is
   // restored, and a failing target is recorded without stopping the other restores.
   foreach (Saved s in saved.AsEnumerable().Reverse())
    try { if (s.Backup != null) { if (Hash(s.Backup) != s.Hash) throw new Exception("Backup hash changed"); File.Copy(s.Backup, s.Target, true); if (Hash(s.Target) != s.Hash) throw new Exception("Restore hash mismatch"); } else if (File.Exists(s.Target)) File.Delete(s.Target); }
    catch (Exception x) { errors.Add(s.Target + ": " + x.Message); }
   receipt.State = errors.Count == 0 ? "RolledBack" : "RollbackIncomplete"; save();
   // The original message, the final state and any per-file restore errors are combined so the
   // caller sees them all.
   throw new Exception(e.Message + "\r\n" + receipt.State + ". Receipt: " + receiptPath + (errors.Count == 0 ? "" : "\r\n" + string.Join("\r\n", errors)));
  }
 }
 internal static void VerifyInstalled(string game) {
  Manifest m = ReadManifest(); GameCheck(game, m);
  // Re-hashes every manifest file in the game folder, which catches files deleted or replaced
  // since installing.
  foreach (Entry e in m.bundledFiles.Concat(m.officialSkseImport).Concat(m.officialAddressImport)) {
   string p = Safe(game, e.path);
   if (!File.Exists(p)) throw new Exception("Installed file is missing: " + e.path + "\r\nRun Install before Play. If this happens again after a successful install, ask your security administrator to review what removed the file.");
   if (Hash(p) != e.sha256.ToLowerInvariant()) throw new Exception("Installed file changed: " + e.path + "\r\nRun Install before Play to restore the verified file.");
  }
 }
 internal static void Play(string game) {
  Closed();
  string pointer = Path.Combine(StateRoot, "last-install.json");
  if (!File.Exists(pointer)) throw new Exception("Click Install before Play.");
  LocalState local = Json.Deserialize<LocalState>(File.ReadAllText(pointer));
  Receipt rec = Json.Deserialize<Receipt>(File.ReadAllText(local.Receipt));
  // Paths are compared as full paths, ignoring case, so a different spelling of the same folder
  // still matches.
  if (!string.Equals(Path.GetFullPath(game), Path.GetFullPath(local.Game), StringComparison.OrdinalIgnoreCase) || rec.State != "InstalledVerified") throw new Exception("Select the last verified installation.");
  VerifyInstalled(game);
  if (Hash(Safe(game, "Data\\Platform\\Plugins\\skymp5-client-settings.txt")) != rec.SettingsHash) throw new Exception("Settings changed since installation. Review and reinstall to verify them.");
  ProcessStartInfo startInfo = new ProcessStartInfo(Safe(game, "skse64_loader.exe"));
  startInfo.WorkingDirectory = game;
  startInfo.UseShellExecute = true;
  Process.Start(startInfo);
 }
 internal static void Tests() {
  string temp = Path.Combine(Path.GetTempPath(), "HH-installer-test-" + Guid.NewGuid().ToString("N"));
  // Redirects StateRoot to the temporary folder, so real receipts and the pointer file are not
  // touched.
  Directory.CreateDirectory(temp); StateRoot = Path.Combine(temp, "state");
  try {
   bool traversal = false; try { Safe(temp, "..\\escape"); } catch { traversal = true; }
   if (!traversal) throw new Exception("Path traversal accepted");
   string game = Path.Combine(temp, "game"), existing = Path.Combine(game, "existing.dll"), added = Path.Combine(game, "new.dll"), optional = Path.Combine(game, "optional.dll");
   Directory.CreateDirectory(game); File.WriteAllText(existing, "original"); File.WriteAllText(optional, "optional");
   byte[] replacement = Encoding.UTF8.GetBytes("replacement");
   List<Item> items = new List<Item> { new Item { Target = existing, Bytes = replacement, Hash = Hash(replacement) }, new Item { Target = added, Bytes = replacement, Hash = Hash(replacement) }, new Item { Target = optional, Disable = true } };
   // Failing at index 2 happens after all three items are applied, so the rollback must restore
   // the changed file, delete the new one and bring back the deleted one.
   try { Install(items, game, delegate(string ignored) { }, 2); throw new Exception("Fault injection did not fail"); } catch (Exception e) { if (!e.Message.Contains("RolledBack")) throw; }
   if (File.ReadAllText(existing) != "original" || File.Exists(added) || File.ReadAllText(optional) != "optional") throw new Exception("Rollback did not restore all targets");
   // The settings item is needed because Install hashes that file after the loop and would throw
   // if it were missing.
   byte[] settings = Encoding.UTF8.GetBytes("{}"); items.Add(new Item { Target = Safe(game, "Data\\Platform\\Plugins\\skymp5-client-settings.txt"), Bytes = settings, Hash = Hash(settings) });
   string receipt = Install(items, game, delegate(string ignored) { }, -1);
   if (File.Exists(optional) || File.ReadAllText(existing) != "replacement" || !File.Exists(added) || Json.Deserialize<Receipt>(File.ReadAllText(receipt)).State != "InstalledVerified") throw new Exception("Successful install failed");
   Console.WriteLine("PASS: traversal rejection, partial-write rollback, optional-plugin restore, successful backup/install, receipt.");
  } finally { if (Path.GetFullPath(temp).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) Directory.Delete(temp, true); }
 }
}
}
