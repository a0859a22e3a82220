/*
 * Parses the setup command line into an Opts object, then fills any missing install folder, data
 * folder and port from an earlier install: its registry uninstall entry, data-path.txt, port.txt,
 * the start-server.cmd launcher and a kept registry key. The version.txt inside the embedded
 * payload.zip then replaces the built-in version string. Without administrator rights the program
 * relaunches itself elevated with the same arguments and returns that child's exit code. A silent
 * run calls Installer.Install or Installer.Uninstall, logs through Log into install.log beside the
 * data, and records update outcomes; otherwise the Wizard form gets the same Opts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AltaTo
{
    /// <summary>
    /// Carries the parsed and discovered settings from Main to Installer or Wizard; Target and Data
    /// stay null until Main resolves them.
    /// </summary>
    internal class Opts
    {
        /// <summary>
        /// Default port, used only when neither /port= nor an earlier install supplies one.
        /// </summary>
        public int Port = 8787;
        public bool Silent;
        public bool Sandbox;       // /sandbox: test option, rejected by this build
        public bool Uninstall;
        public bool NoAutostart;
        public bool NoFirewall;
        public bool NoShortcut;
        public string Target;
        public string Data;
        public bool SimulateFail;
        /// <summary>
        /// Set only after /port= passes ValidPort, so later lookups of saved or kept ports leave
        /// the chosen port alone.
        /// </summary>
        public bool PortGiven;
        public bool AllowLegacy;    // /allow-legacy-upgrade: test option, rejected by this build
        public string UpdateId;     // /update-id=<id>: names the update result file
    }

    internal static class Program
    {
        public const bool TestBuild = false;
        public const string AppName = "BK Restaurant POS";
        public const string TaskName = "LanriFenPOS";
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LanriFenPOS";
        /// <summary>
        /// Opened under HKLM for the DataDir and Port values that Main falls back on when the
        /// install folder offers none.
        /// </summary>
        public const string KeepKey = @"Software\SELRORIA\LanriFenPOS";
        public const string FirstLicensedVersion = "1.2.0-rc.14";
        public const bool LegacyUpgradeApproved = false;
        public static string Version = "1.2.0-rc.21"; // replaced by the payload's version.txt at runtime
        /// <summary>
        /// Null until Main picks a path; until then Log only buffers into LogText and notifies
        /// OnLog.
        /// </summary>
        public static string LogFile;
        public static StringBuilder LogText = new StringBuilder();
        /// <summary>
        /// Optional subscriber that receives every formatted log line; null means nobody is
        /// listening.
        /// </summary>
        public static Action<string> OnLog;

        // Installer version compare: loose x.y.z, and a "-rc.N" suffix sorts BELOW the bare 1.2.0.
        public static int CmpVer(string a, string b)
        {
            // Splits at the first '-' only, so "1.2.0-rc.14" gives core "1.2.0" and suffix
            // "rc.14"; null is treated as an empty version.
            string[] pa = (a ?? "").Split(new[] { '-' }, 2), pb = (b ?? "").Split(new[] { '-' }, 2);
            string[] na = pa[0].Split('.'), nb = pb[0].Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < na.Length) int.TryParse(na[i], out x);
                if (i < nb.Length) int.TryParse(nb[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            bool ha = pa.Length > 1, hb = pb.Length > 1;
            if (!ha && !hb) return 0;
            if (!ha) return 1;   // no suffix = release = higher than any suffix
            if (!hb) return -1;
            // SemVer 11.3 compare — numeric identifiers compare numerically, string identifiers ASCII,
            // numeric < string; the longer part wins when all shared fields are equal
            // (rc.10 must beat rc.2).
            string[] sa = pa[1].Split('.'), sb = pb[1].Split('.');
            // Trace "rc.21" against "rc.14": "rc" matches ordinally, then 21 beats 14 and the
            // result is 1; against "rc" alone, "rc.14" has the extra field and wins.
            for (int i = 0; i < Math.Max(sa.Length, sb.Length); i++)
            {
                if (i >= sa.Length) return -1;
                if (i >= sb.Length) return 1;
                int x, y;
                bool nx = int.TryParse(sa[i], out x), ny = int.TryParse(sb[i], out y);
                // A numeric field against a text field ranks lower, so "1" against "beta" gives
                // -1.
                int c = nx && ny ? x.CompareTo(y) : nx ? -1 : ny ? 1 : string.CompareOrdinal(sa[i], sb[i]);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            return 0;
        }

        public static void Log(string s)
        {
            // Time of day only; the date is not part of the line.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + s;
            LogText.AppendLine(line);
            // File errors are swallowed so a missing or locked log never stops the install;
            // LogText still keeps the line.
            try { if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8); } catch { }
            if (OnLog != null) OnLog(line);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Opts o = new Opts();
            string bad = null;
            // Parse CLI — anything unknown is ignored (forward compatible)
            foreach (string raw in args)
            {
                // Flags match on the lowercased copy, while values are cut from the trimmed
                // original so paths keep their case.
                string a = raw.Trim();
                string low = a.ToLowerInvariant();
                if (low == "/silent") o.Silent = true;
                else if (low == "/sandbox") o.Sandbox = true;
                else if (low == "/uninstall") o.Uninstall = true;
                else if (low == "/noautostart") o.NoAutostart = true;
                else if (low == "/nofirewall") o.NoFirewall = true;
                else if (low == "/noshortcut") o.NoShortcut = true;
                else if (low == "/simulate-fail") o.SimulateFail = true;
                else if (low == "/allow-legacy-upgrade") o.AllowLegacy = true;
                else if (low.StartsWith("/update-id="))
                {
                    // 11 is the length of "/update-id="; the id becomes part of a file name, so
                    // anything other than 1 to 64 letters, digits or hyphens is silently dropped.
                    string candidate = a.Substring(11).Trim('"');
                    if (Regex.IsMatch(candidate, @"^[A-Za-z0-9-]{1,64}\z")) o.UpdateId = candidate;
                }
                else if (low.StartsWith("/target=")) o.Target = a.Substring(8).Trim('"');
                else if (low.StartsWith("/data=")) o.Data = a.Substring(6).Trim('"');
                else if (low.StartsWith("/port="))
                {
                    int p;
                    // A non-numeric or out-of-range port is remembered in bad; with several bad
                    // ports only the last is reported.
                    if (int.TryParse(a.Substring(6).Trim('"'), out p) && ValidPort(p)) { o.Port = p; o.PortGiven = true; }
                    else bad = a;
                }
            }
            // HARD INVARIANT: this build is a release build — no test hooks, ever.
            if (o.Sandbox || o.SimulateFail || o.AllowLegacy)
            {
                if (!o.Silent) MessageBox.Show("ตัวติดตั้งนี้ไม่รองรับตัวเลือกสำหรับทดสอบ", AppName);
                // Test options are checked before the port, so an invalid port combined with a
                // test flag still exits with 3.
                return 3;
            }
            if (bad != null)
            {
                if (!o.Silent) MessageBox.Show("พอร์ตไม่ถูกต้อง: " + bad + " (ต้องเป็นตัวเลข 1–65534)", AppName);
                // Exit code 2 marks invalid arguments.
                return 2;
            }

            // Folder of the running executable, which counts as the install root during uninstall
            // when it holds app\version.txt.
            string self = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // If we're sitting in a valid installed app root, uninstall this copy
            if (o.Uninstall && o.Target == null && File.Exists(Path.Combine(self, "app", "version.txt")))
                o.Target = self;
            // /sandbox must name a disposable target explicitly, so a test can never reuse remembered production folders.
            if (o.Sandbox && o.Target == null)
            {
                if (!o.Silent) MessageBox.Show("โหมด /sandbox ต้องระบุ /target= (ทดสอบเท่านั้น)", AppName);
                return 2;
            }
            if (o.Target == null)
                o.Target = ReadInstalledTarget() ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName);
            if (o.Data == null)
            {
                // Data folder an earlier install recorded in data-path.txt or its launcher, or
                // null.
                string saved = ReadSavedData(o.Target);
                // Only the app's OWN current data folder counts — never a remembered address
                if (saved == null && !o.Sandbox)
                {
                    string kept = ReadKept("DataDir");
                    // A kept DataDir is adopted only if lanrifen.db still exists there.
                    if (kept != null && File.Exists(Path.Combine(kept, "lanrifen.db"))) saved = kept;
                }
                // A sandbox must never adopt production data just because that data happens to be on disk
                if (saved == null && o.Sandbox)
                {
                    if (!o.Silent) MessageBox.Show("โหมด /sandbox ต้องระบุ /data= (ทดสอบเท่านั้น)", AppName);
                    return 2;
                }
                // Final fallback is the machine-wide application data folder named after TaskName.
                o.Data = saved ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TaskName);
            }
            if (!o.PortGiven)
            {
                // ReadSavedPort returns 0 when no valid port is recorded, which keeps the default.
                int existing = ReadSavedPort(o.Target);
                if (existing > 0) o.Port = existing;
            }
            // Upgrade without /port=: reuse the kept port from the registry only when there is
            // no in-place port.txt/launcher port to reuse.
            if (!o.PortGiven && !o.Sandbox && ReadSavedPort(o.Target) <= 0)
            {
                int keptPort;
                // Example: no port.txt or launcher port and a kept value "9000" gives port 9000; a
                // kept "abc" or "70000" is ignored and 8787 remains.
                if (int.TryParse(ReadKept("Port") ?? "", out keptPort) && ValidPort(keptPort)) o.Port = keptPort;
            }

            // Null from the payload leaves the built-in version in place.
            Version = ReadPayloadVersion() ?? Version;

            // Elevate when installing machine-wide — never for a /sandbox dry run
            if (!o.Sandbox && !IsAdmin())
            {
                try
                {
                    // Relaunches the same executable with every original argument re-quoted; the
                    // "runas" verb with shell execute triggers the elevation prompt.
                    ProcessStartInfo psi = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, Quote(args));
                    psi.Verb = "runas"; psi.UseShellExecute = true;
                    Process p = Process.Start(psi);
                    // Waiting lets this process return the elevated child's own result code to
                    // whoever started setup.
                    p.WaitForExit();
                    return p.ExitCode;
                }
                catch
                {
                    // Declining the elevation prompt makes Process.Start throw, which ends here
                    // with exit code 5.
                    if (!o.Silent) MessageBox.Show("ต้องอนุญาตสิทธิ์ผู้ดูแลระบบ (Administrator) เพื่อติดตั้งโปรแกรม", AppName);
                    return 5;
                }
            }

            // Log file lives with the data so support can find it
            try { Directory.CreateDirectory(o.Data); LogFile = Path.Combine(o.Data, "install.log"); }
            catch { LogFile = Path.Combine(Path.GetTempPath(), "bkpos-install.log"); }

            // Silent runs skip the wizard and return the installer's code directly.
            if (o.Silent)
            {
                int code;
                // Any unexpected exception becomes code 99, and the log line names the data folder
                // so the shop's data can be found.
                try { code = o.Uninstall ? Installer.Uninstall(o) : Installer.Install(o); }
                catch (Exception ex) { Log("ตัวติดตั้งขัดข้อง: " + ex.Message + " — ข้อมูลร้านอยู่ที่ " + o.Data); code = 99; }
                WriteUpdateResult(o, code);
                return code;
            }

            Application.EnableVisualStyles();
            // The interactive path always exits 0 once the wizard window closes.
            Application.Run(new Wizard(o));
            return 0;
        }

        // For an update run (/update-id=), records the outcome in updates/result-<id>.json under the data folder.
        private static void WriteUpdateResult(Opts o, int rc)
        {
            // Only update-driven installs get a result file; uninstalls and ordinary runs skip it.
            if (o.UpdateId == null || o.Uninstall) return;
            try
            {
                string updDir = Path.Combine(o.Data, "updates");
                Directory.CreateDirectory(updDir);
                // Writing to a .tmp file and then moving it means a reader sees either no result
                // file or a finished one.
                string tmp = Path.Combine(updDir, "result-" + o.UpdateId + ".json.tmp");
                string final = Path.Combine(updDir, "result-" + o.UpdateId + ".json");
                // Hand-built JSON such as {"id":"abc","code":0,"version":"1.2.0-rc.21","at":<Unix
                // ms>}; the rollback field appears only when Installer.RollbackIncomplete is set.
                File.WriteAllText(tmp, "{\"id\":\"" + o.UpdateId + "\",\"code\":" + rc + ",\"version\":\"" + Version + "\",\"at\":" + (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds + (Installer.RollbackIncomplete ? ",\"rollback\":\"incomplete\"" : "") + "}", new UTF8Encoding(false));
                // File.Move fails if the destination exists, so an earlier result with the same id
                // is deleted first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(tmp, final);
            }
            catch (Exception ex) { Log("บันทึกผลการอัปเดตไม่สำเร็จ: " + ex.Message); }
        }

        private static string Quote(string[] a)
        {
            StringBuilder sb = new StringBuilder();
            // Each argument is wrapped in double quotes and joined with single spaces, so paths
            // with spaces survive the relaunch; backslashes before a quote or the closing quote are
            // doubled and quotes escaped, so a folder ending in \ stays one argument.
            foreach (string x in a) { if (sb.Length > 0) sb.Append(' '); sb.Append('"').Append(Regex.Replace(Regex.Replace(x, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1")).Append('"'); }
            return sb.ToString();
        }

        public static bool IsAdmin()
        {
            // Any failure to read the identity counts as not admin, which sends Main down the
            // elevation path.
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>
        /// Accepts 1 to 65534, so 0 and 65535 are rejected.
        /// </summary>
        public static bool ValidPort(int p) { return p >= 1 && p <= 65534; }

        private static string ReadLauncher(string target)
        {
            try
            {
                string file = Path.Combine(target, "start-server.cmd");
                // Returns the launcher script text, or null when it is absent or unreadable.
                if (File.Exists(file)) return File.ReadAllText(file, Encoding.UTF8);
            }
            catch { }
            return null;
        }

        // Prefer the authoritative data-path.txt; fall back to parsing the launcher
        // so an upgrade keeps the real DB.
        private static string ReadSavedData(string target)
        {
            try
            {
                string dp = Path.Combine(target, "data-path.txt");
                if (File.Exists(dp))
                {
                    string s = File.ReadAllText(dp, Encoding.UTF8).Trim();
                    // A data-path.txt holding only whitespace counts as absent, and the launcher
                    // is tried next.
                    if (s.Length > 0) return s;
                }
            }
            catch { }
            string l = ReadLauncher(target);
            if (l != null)
            {
                // Captures the quoted text after --data, so a launcher line with --data "D:\Shop"
                // yields D:\Shop.
                Match m = Regex.Match(l, @"--data ""([^""]+)""");
                if (m.Success) return m.Groups[1].Value.Trim();
            }
            return null;
        }

        private static int ReadSavedPort(string target)
        {
            int p;
            try
            {
                string f = Path.Combine(target, "port.txt");
                // A port.txt value must parse and pass ValidPort; otherwise the launcher's "--port
                // N" is tried.
                if (File.Exists(f) && int.TryParse(File.ReadAllText(f, Encoding.UTF8).Trim(), out p) && ValidPort(p)) return p;
            }
            catch { }
            string l = ReadLauncher(target);
            if (l != null)
            {
                Match m = Regex.Match(l, @"--port (\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out p) && ValidPort(p)) return p;
            }
            return 0;
        }

        private static string ReadKept(string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(KeepKey))
                {
                    if (k == null) return null;
                    // A missing value converts to an empty string, which is then reported as null
                    // like an absent key.
                    string v = Convert.ToString(k.GetValue(name));
                    return string.IsNullOrEmpty(v) ? null : v.Trim();
                }
            }
            catch { }
            return null;
        }

        // Read the real install folder from our own registry entry, so "Open folder" / uninstall
        // still work long after the installer was deleted.
        private static string ReadInstalledTarget()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegKey))
                {
                    if (k == null) return null;
                    string loc = k.GetValue("InstallLocation") as string;
                    // InstallLocation is trusted only while app\version.txt still exists there, so
                    // a deleted install falls back to the default folder.
                    if (!string.IsNullOrEmpty(loc) && File.Exists(Path.Combine(loc, "app", "version.txt"))) return loc;
                }
            }
            catch { }
            return null;
        }

        public static bool Inside(string root, string path)
        {
            // The trailing separator makes "C:\App2\x" fall outside "C:\App", and "C:\App" itself
            // is not counted as inside its own root.
            string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null when no payload.zip resource is embedded; the caller owns and disposes the stream.
        /// </summary>
        public static Stream Payload() { return Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"); }

        // Version shown without unpacking: read just the tiny version.txt entry from the zip
        private static string ReadPayloadVersion()
        {
            using (Stream s = Payload())
            {
                if (s == null) return null;
                using (System.IO.Compression.ZipArchive z = new System.IO.Compression.ZipArchive(s, System.IO.Compression.ZipArchiveMode.Read))
                {
                    // Reads a single entry from the archive without extracting the rest; a missing
                    // version.txt yields null.
                    System.IO.Compression.ZipArchiveEntry e = z.GetEntry("version.txt");
                    if (e == null) return null;
                    using (StreamReader r = new StreamReader(e.Open())) return r.ReadToEnd().Trim();
                }
            }
        }
    }
}
