/*
 * Does the work behind a silent run and the wizard's progress step. Install unpacks the embedded
 * payload.zip into Target\app, writes the launcher, data-path.txt and port.txt that Main reads
 * back, copies this setup program beside them for a later /uninstall, then adds the start-up task,
 * firewall rules and desktop shortcut, and last the registry entries. Over an earlier install it
 * refuses an unapproved legacy upgrade, backs up the shop data, and puts the old app back when a
 * later step fails. Uninstall removes what Install made and keeps the shop data and kept key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace AltaTo
{
    internal static class Installer
    {
        /// <summary>
        /// Set when a failed upgrade could not put the old install back; the update result file
        /// then says "rollback":"incomplete".
        /// </summary>
        public static bool RollbackIncomplete;

        // Files Install writes beside app\; the copied setup program is added by Files().
        static readonly string[] TopFiles = { "start-server.cmd", "data-path.txt", "port.txt" };

        public static int Install(Opts o)
        {
            string app = Path.Combine(o.Target, "app");
            string old = null;
            if (File.Exists(Path.Combine(app, "version.txt"))) old = File.ReadAllText(Path.Combine(app, "version.txt"), Encoding.UTF8).Trim();
            Program.Log("ติดตั้ง " + Program.AppName + " " + Program.Version + " ที่ " + o.Target + " (ข้อมูลร้าน " + o.Data + ", พอร์ต " + o.Port + ")");
            if (old != null)
            {
                Program.Log("พบรุ่นเดิม " + old + " — อัปเกรดโดยเก็บข้อมูลร้านไว้");
                // An install older than the first licensed version is only upgraded when approved.
                if (Program.CmpVer(old, Program.FirstLicensedVersion) < 0 && !Program.LegacyUpgradeApproved)
                {
                    Program.Log("ไม่อัปเกรด: รุ่นเดิม " + old + " ต่ำกว่า " + Program.FirstLicensedVersion + " ซึ่งยังไม่ได้รับอนุมัติให้อัปเกรด — ไม่มีการเปลี่ยนแปลงใด ๆ ใช้รุ่นเดิมต่อได้");
                    return 17;
                }
                string db = Path.Combine(o.Data, "lanrifen.db");
                if (File.Exists(db))
                {
                    string bak = Path.Combine(o.Data, "backup", old + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
                    Directory.CreateDirectory(bak);
                    File.Copy(db, Path.Combine(bak, "lanrifen.db"));
                    Program.Log("สำรองข้อมูลร้านไว้ที่ " + bak);
                }
            }

            // The old app and files wait here until the new install is complete.
            string save = Path.Combine(o.Target, "app.rollback");
            bool touched = false;
            try
            {
                Directory.CreateDirectory(o.Target);
                Directory.CreateDirectory(o.Data);
                if (old != null)
                {
                    if (Directory.Exists(save)) Directory.Delete(save, true);
                    Directory.CreateDirectory(save);
                    foreach (string f in Files()) if (File.Exists(Path.Combine(o.Target, f))) File.Copy(Path.Combine(o.Target, f), Path.Combine(save, f));
                    Directory.Move(app, Path.Combine(save, "app"));
                    touched = true;
                }
                else if (Directory.Exists(app)) Directory.Delete(app, true);

                Program.Log("แตกไฟล์โปรแกรมไปที่ " + app);
                using (Stream s = Program.Payload())
                {
                    if (s == null) throw new InvalidOperationException("ไม่พบ payload.zip ในตัวติดตั้ง");
                    using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) z.ExtractToDirectory(app);
                }

                UTF8Encoding utf8 = new UTF8Encoding(false);
                string launcher = Path.Combine(o.Target, "start-server.cmd");
                File.WriteAllText(Path.Combine(o.Target, "data-path.txt"), o.Data, utf8);
                File.WriteAllText(Path.Combine(o.Target, "port.txt"), o.Port.ToString(), utf8);
                File.WriteAllText(launcher, "@echo off\r\ncd /d \"%~dp0app\"\r\ncall server.cmd --data \"" + o.Data + "\" --port " + o.Port + "\r\n", utf8);
                string self = Assembly.GetExecutingAssembly().Location;
                string copy = Path.Combine(o.Target, Path.GetFileName(self));
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase)) File.Copy(self, copy, true);

                if (!o.NoAutostart)
                {
                    Program.Log("ตั้งให้เซิร์ฟเวอร์เริ่มเองเมื่อเปิดเครื่อง");
                    Run("schtasks", "/Create /F /TN " + Program.TaskName + " /SC ONSTART /RU SYSTEM /RL HIGHEST /TR \"\\\"" + launcher + "\\\"\"", true);
                }
                if (!o.NoFirewall)
                {
                    // Rules of an earlier install go first; then staff, HTTPS (+1) and customer QR (+3), shop network only.
                    Program.Log("เปิดพอร์ต " + o.Port + ", " + (o.Port + 1) + ", " + (o.Port + 3) + " ใน Firewall เฉพาะเครือข่ายในร้าน");
                    Run("netsh", "advfirewall firewall delete rule name=" + Program.TaskName, false);
                    foreach (int p in new[] { o.Port, o.Port + 1, o.Port + 3 })
                        Run("netsh", "advfirewall firewall add rule name=" + Program.TaskName + " dir=in action=allow protocol=TCP localport=" + p + " remoteip=localsubnet", true);
                }
                if (!o.NoShortcut)
                {
                    Program.Log("สร้างทางลัดบนเดสก์ท็อป");
                    Directory.CreateDirectory(Path.GetDirectoryName(Shortcut()));
                    File.WriteAllText(Shortcut(), "[InternetShortcut]\r\nURL=http://localhost:" + o.Port + "/\r\n", utf8);
                }

                // Registry last, so a failed step leaves the old entry in place.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Program.RegKey))
                {
                    k.SetValue("DisplayName", Program.AppName);
                    k.SetValue("DisplayVersion", Program.Version);
                    k.SetValue("InstallLocation", o.Target);
                    k.SetValue("UninstallString", "\"" + copy + "\" /uninstall");
                }
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Program.KeepKey))
                {
                    k.SetValue("DataDir", o.Data);
                    k.SetValue("Port", o.Port.ToString());
                }
            }
            catch (Exception ex)
            {
                if (touched)
                {
                    Program.Log("ติดตั้งไม่สำเร็จ (" + ex.Message + ") — กำลังคืนรุ่นเดิม " + old);
                    try
                    {
                        if (Directory.Exists(app)) Directory.Delete(app, true);
                        Directory.Move(Path.Combine(save, "app"), app);
                        foreach (string f in Files())
                        {
                            if (File.Exists(Path.Combine(save, f))) File.Copy(Path.Combine(save, f), Path.Combine(o.Target, f), true);
                            else if (File.Exists(Path.Combine(o.Target, f))) File.Delete(Path.Combine(o.Target, f));
                        }
                        Directory.Delete(save, true);
                        Program.Log("คืนรุ่นเดิมเรียบร้อย");
                    }
                    catch (Exception rex)
                    {
                        RollbackIncomplete = true;
                        Program.Log("คืนรุ่นเดิมไม่ครบ: " + rex.Message + " — ไฟล์รุ่นเดิมอยู่ที่ " + save);
                    }
                }
                throw;
            }
            if (touched) Directory.Delete(save, true);
            Program.Log("ติดตั้งเสร็จแล้ว: " + Program.AppName + " " + Program.Version + " — เปิดใช้ที่ http://localhost:" + o.Port + "/");
            return 0;
        }

        public static int Uninstall(Opts o)
        {
            Program.Log("ถอนการติดตั้ง " + Program.AppName + " จาก " + o.Target + " — ข้อมูลร้านยังเก็บไว้ที่ " + o.Data);
            Run("schtasks", "/Delete /F /TN " + Program.TaskName, false);
            Run("netsh", "advfirewall firewall delete rule name=" + Program.TaskName, false);
            if (File.Exists(Shortcut())) File.Delete(Shortcut());
            Remove(o, Path.Combine(o.Target, "app"));
            foreach (string f in Files()) Remove(o, Path.Combine(o.Target, f));
            Registry.LocalMachine.DeleteSubKeyTree(Program.RegKey, false);
            Program.Log("ถอนการติดตั้งเรียบร้อย — ติดตั้งใหม่ภายหลังจะใช้ข้อมูลร้านเดิมต่อ");
            return 0;
        }

        static string[] Files()
        {
            string[] a = new string[TopFiles.Length + 1];
            TopFiles.CopyTo(a, 0);
            a[TopFiles.Length] = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            return a;
        }

        static string Shortcut()
        {
            // Mono has no common desktop, so the shortcut then goes to this user's desktop.
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            if (desk == "") desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return Path.Combine(desk, Program.AppName + ".url");
        }

        // Deletes a file or folder of the install, never outside Target and never the data folder or one that holds it.
        static void Remove(Opts o, string path)
        {
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar), data = Path.GetFullPath(o.Data).TrimEnd(Path.DirectorySeparatorChar);
            if (!Program.Inside(o.Target, full) || string.Equals(full, data, StringComparison.OrdinalIgnoreCase) || Program.Inside(full, data))
            {
                Program.Log("ข้าม " + full + " (เก็บไว้)");
                return;
            }
            if (Directory.Exists(full)) Directory.Delete(full, true);
            else if (File.Exists(full)) File.Delete(full);
        }

        // Runs a system tool; a failure stops the install only when must is set.
        static void Run(string file, string args, bool must)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(file, args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new Exception(file + " " + args + " จบด้วยรหัส " + p.ExitCode);
                }
            }
            catch (Exception ex)
            {
                if (must) throw;
                Program.Log("ข้าม: " + ex.Message);
            }
        }
    }
}
