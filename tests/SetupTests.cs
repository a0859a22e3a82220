/*
 * Runs the built setup program as a shop would: silent runs start AltaTo.exe under mono with real
 * arguments into temporary folders, and the wizard is driven through its own Next button. The run
 * gets its own HOME (desktop, stand-in state) and Mono registry folder, and stubs/ on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AltaTo.Tests
{
    public class SetupTests : IDisposable
    {
        static readonly string Run = Path.Combine(Path.GetTempPath(), "altato-tests-" + Process.GetCurrentProcess().Id);
        static readonly string Home = Path.Combine(Run, "home");
        // PATH without any folder that holds the stand-ins.
        static readonly string PlainPath = string.Join(":", Array.FindAll(Environment.GetEnvironmentVariable("PATH").Split(':'), d => !File.Exists(Path.Combine(d, "schtasks"))));
        /// <summary>
        /// xUnit builds a new instance for each test, so each test installs into its own folder
        /// under Run, and Dispose deletes that folder afterwards.
        /// </summary>
        readonly string root = Path.Combine(Run, Guid.NewGuid().ToString("N"));
        readonly string target;
        /// <summary>
        /// Not readonly, because the uninstall test moves the data folder inside the install
        /// folder.
        /// </summary>
        string data;

        static SetupTests()
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "schtasks"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            // The stubs folder goes first on PATH, so the schtasks and netsh it holds are found
            // before any others and record tasks and firewall rules under Home/.stubs.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + PlainPath);
            // Both the setup runs and the stubs inherit this HOME, so the desktop shortcut lands
            // in Home/Desktop and the recorded tasks and rules land in Home/.stubs.
            Environment.SetEnvironmentVariable("HOME", Home);
            // The test's own Registry reads below see what the child setup runs wrote only because
            // both processes use this same folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Run, "registry"));
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        public SetupTests()
        {
            target = Path.Combine(root, "POS");
            data = Path.Combine(root, "ShopData");
        }

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        [Fact]
        public void ArgumentErrorsExitBeforeAnyInstall()
        {
            // Exit code 3 marks a rejected option; none of these runs may create any folder.
            Assert.Equal(3, Setup("/silent", "/sandbox", "/target=" + target, "/data=" + data));
            // Test options are checked before the port.
            Assert.Equal(3, Setup("/silent", "/allow-legacy-upgrade", "/port=70000", "/target=" + target));
            // Port 70000 is above 65535, so a run whose options are otherwise valid exits with
            // code 2.
            Assert.Equal(2, Setup("/silent", "/port=70000", "/target=" + target, "/data=" + data));
            // None of the three runs created anything, so root is still absent.
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void ElevatedRelaunchKeepsAFolderEndingInABackslash()
        {
            // Calls the private Quote through reflection with a folder that ends in a backslash.
            string line = (string)typeof(Program).GetMethod("Quote", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { @"/target=C:\POS\", "/silent" } });
            // The trailing backslash is doubled before the closing quote; a single one would
            // escape the quote, and the relaunched process would get a broken argument.
            Assert.Equal(@"""/target=C:\POS\\"" ""/silent""", line);
        }

        [Fact]
        public void FreshInstallWritesAppLauncherRegistryTaskRulesAndShortcut()
        {
            Assert.Equal(0, Setup("/silent", "/target=" + target, "/data=" + data, "/port=9100"));
            Assert.Equal("1.2.0-rc.21", Read(target, "app", "version.txt"));
            Assert.True(File.Exists(Path.Combine(target, "app", "PRIVACY_AND_RETENTION.md")));
            Assert.Equal(data, Read(target, "data-path.txt"));
            Assert.Equal("9100", Read(target, "port.txt"));
            // The launcher passes the data folder and port to server.cmd, quoting the folder so
            // that spaces in it are kept.
            Assert.Contains("--data \"" + data + "\" --port 9100", Read(target, "start-server.cmd"));
            string copy = Path.Combine(target, "AltaTo.exe");
            Assert.True(File.Exists(copy));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Program.RegKey))
            {
                Assert.Equal(target, k.GetValue("InstallLocation"));
                Assert.Equal("1.2.0-rc.21", k.GetValue("DisplayVersion"));
                Assert.Equal("\"" + copy + "\" /uninstall", k.GetValue("UninstallString"));
            }
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Program.KeepKey))
            {
                Assert.Equal(data, k.GetValue("DataDir"));
                Assert.Equal("9100", k.GetValue("Port"));
            }
            // The stub's task file must name the launcher, which is the command the start-up task
            // runs.
            Assert.Contains(Path.Combine(target, "start-server.cmd"), Read(Home, ".stubs", "tasks", Program.TaskName));
            string rules = Read(Home, ".stubs", "firewall");
            // Port 9100 gives firewall rules for 9100, 9101 (+1) and 9103 (+3), each limited to
            // localsubnet.
            foreach (string p in new[] { "9100", "9101", "9103" }) Assert.Contains("localport=" + p + " remoteip=localsubnet", rules);
            // Under Mono the common desktop is empty, so the shortcut falls back to this run's
            // HOME desktop.
            Assert.Contains("URL=http://localhost:9100/", Read(Home, "Desktop", Program.AppName + ".url"));
            Assert.Contains("ติดตั้งเสร็จแล้ว", Read(data, "install.log"));
        }

        [Fact]
        public void UpgradeKeepsDataAndPortBacksUpAndWritesTheUpdateResult()
        {
            Earlier("1.2.0-rc.14");
            // Neither /data nor /port is passed, yet the data folder and port 9200 that Earlier
            // wrote are kept, as the next asserts show.
            Assert.Equal(0, Setup("/silent", "/target=" + target, "/update-id=up-1"));
            Assert.Equal("1.2.0-rc.21", Read(target, "app", "version.txt"));
            Assert.Equal("9200", Read(target, "port.txt"));
            Assert.Equal(data, Read(target, "data-path.txt"));
            Assert.Equal("shop", Read(data, "lanrifen.db"));
            // The backup folder name is the old version, a dash and a timestamp, so only the
            // prefix can be matched.
            Assert.Equal("shop", Read(Directory.GetDirectories(Path.Combine(data, "backup"), "1.2.0-rc.14-*")[0], "lanrifen.db"));
            // After a successful upgrade the saved copy of the old app is deleted.
            Assert.False(Directory.Exists(Path.Combine(target, "app.rollback")));
            string result = Read(data, "updates", "result-up-1.json");
            Assert.Contains("\"id\":\"up-1\",\"code\":0,\"version\":\"1.2.0-rc.21\"", result);
            // RollbackIncomplete stays false, so the result file carries no rollback field.
            Assert.DoesNotContain("rollback", result);
        }

        [Fact]
        public void LegacyInstallIsRefusedAndLeftUntouched()
        {
            // rc.9 sorts below rc.14 only when the numbers are compared as numbers.
            Earlier("1.2.0-rc.9");
            // Code 17 is returned before the backup and before anything in Target is touched.
            Assert.Equal(17, Setup("/silent", "/target=" + target, "/update-id=legacy-1"));
            Assert.Equal("1.2.0-rc.9", Read(target, "app", "version.txt"));
            // Only what Earlier made remains: app, data-path.txt and port.txt, with no launcher
            // and no copied setup program.
            Assert.Equal(3, Directory.GetFileSystemEntries(target).Length);
            Assert.False(Directory.Exists(Path.Combine(data, "backup")));
            Assert.Contains("\"code\":17", Read(data, "updates", "result-legacy-1.json"));
        }

        [Fact]
        public void FailedUpgradePutsTheOldInstallBack()
        {
            Earlier("1.2.0-rc.14");
            // Without the stand-ins on PATH the scheduled task step fails after app\ was replaced.
            Assert.Equal(99, Start(typeof(Program).Assembly.Location, PlainPath, "/silent", "/target=" + target, "/update-id=fail-1"));
            // The payload and launcher were written before the failing step, so the old app had to
            // be moved back from app.rollback.
            Assert.Equal("1.2.0-rc.14", Read(target, "app", "version.txt"));
            // Earlier put only version.txt in app, so a single file shows that no payload file is
            // left behind.
            Assert.Single(Directory.GetFiles(Path.Combine(target, "app")));
            Assert.Equal("9200", Read(target, "port.txt"));
            // The launcher and the copied setup program were not in app.rollback, so the rollback
            // deleted them, and app.rollback itself is gone.
            Assert.Equal(3, Directory.GetFileSystemEntries(target).Length);
            string result = Read(data, "updates", "result-fail-1.json");
            Assert.Contains("\"code\":99", result);
            Assert.DoesNotContain("rollback", result);
        }

        [Fact]
        public void UninstallFromTheInstallFolderRemovesTheAppAndKeepsTheData()
        {
            // With the data folder inside Target, this checks that Remove skips it while deleting
            // everything else.
            data = Path.Combine(target, "data");
            Assert.Equal(0, Setup("/silent", "/target=" + target, "/data=" + data, "/port=9400"));
            File.WriteAllText(Path.Combine(data, "lanrifen.db"), "shop");
            // Runs the setup program copied into Target, the same one the UninstallString points
            // to.
            Assert.Equal(0, Start(Path.Combine(target, "AltaTo.exe"), null, "/silent", "/uninstall"));
            // Only the data folder is left in Target.
            Assert.Equal(new[] { data }, Directory.GetFileSystemEntries(target));
            Assert.Equal("shop", Read(data, "lanrifen.db"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Program.RegKey));
            // Uninstall deletes only RegKey; KeepKey still holds DataDir for a later reinstall.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Program.KeepKey)) Assert.Equal(data, k.GetValue("DataDir"));
            Assert.False(File.Exists(Path.Combine(Home, ".stubs", "tasks", Program.TaskName)));
            Assert.DoesNotContain("name=" + Program.TaskName, Read(Home, ".stubs", "firewall"));
            Assert.False(File.Exists(Path.Combine(Home, "Desktop", Program.AppName + ".url")));
        }

        [Fact]
        public void WizardInstallsThroughItsStepsToTheDonePage()
        {
            Wizard w = new Wizard(new Opts { Target = target, Data = data, Port = 9500 });
            w.Show();
            // Leaves the first page.
            Next(w);
            // Mono reads the desktop folder once a process, before this run's HOME was set.
            ((CheckBox)Field(w, "cbSc")).Checked = false;
            // Starts the install.
            Next(w);
            // Closing the window while it installs is refused.
            w.Close();
            Assert.False(w.IsDisposed);
            // Closing during the install was refused, so the form stays alive until the done page
            // is reached.
            Assert.Equal("ติดตั้งเสร็จแล้ว", WaitDone(w));
            Assert.Equal("1.2.0-rc.21", Read(target, "app", "version.txt"));
            Assert.Equal("9500", Read(target, "port.txt"));
            w.Close();
        }

        [Fact]
        public void WizardUninstallsToTheDonePage()
        {
            Assert.Equal(0, Setup("/silent", "/target=" + target, "/data=" + data, "/noshortcut"));
            Wizard w = new Wizard(new Opts { Target = target, Data = data, Uninstall = true });
            w.Show();
            Next(w);
            Assert.Equal("ถอนการติดตั้งเรียบร้อย", WaitDone(w));
            Assert.False(Directory.Exists(Path.Combine(target, "app")));
            // The install log lives in the data folder, so uninstall keeps it.
            Assert.True(File.Exists(Path.Combine(data, "install.log")));
            w.Close();
        }

        // An install of the given version as an earlier setup left it, found only through its files.
        void Earlier(string version)
        {
            // Earlier writes no registry keys, no launcher and no copied setup program.
            Directory.CreateDirectory(Path.Combine(target, "app"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(target, "app", "version.txt"), version);
            File.WriteAllText(Path.Combine(target, "data-path.txt"), data);
            File.WriteAllText(Path.Combine(target, "port.txt"), "9200");
            File.WriteAllText(Path.Combine(data, "lanrifen.db"), "shop");
        }

        static int Setup(params string[] args) { return Start(typeof(Program).Assembly.Location, null, args); }

        // Runs a setup program under mono, with PATH replaced when path is given, and returns its exit code.
        static int Start(string exe, string path, params string[] args)
        {
            // Each argument is wrapped in double quotes so that paths with spaces stay as one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", args) + "\"");
            psi.UseShellExecute = false;
            // A null path keeps the inherited PATH, which has the stubs first.
            if (path != null) psi.EnvironmentVariables["PATH"] = path;
            using (Process p = Process.Start(psi))
            {
                // There is no timeout; a hung setup run hangs the test.
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Trim drops the trailing newline, so values compare against bare strings.
        /// </summary>
        static string Read(params string[] parts) { return File.ReadAllText(Path.Combine(parts)).Trim(); }

        static object Field(Wizard w, string name) { return typeof(Wizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w); }

        /// <summary>
        /// PerformClick runs the button's click handler on this thread before returning.
        /// </summary>
        static void Next(Wizard w) { ((Button)Field(w, "next")).PerformClick(); }

        static string WaitDone(Wizard w)
        {
            // The deadline is 60 seconds; if it passes, the title that is returned shows up as a
            // mismatch in the assert.
            DateTime end = DateTime.Now.AddSeconds(60);
            // DoEvents pumps the message loop so the wizard can act on the finished install and
            // move to step 3, the done page.
            while ((int)Field(w, "step") != 3 && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            return ((Label)Field(w, "title")).Text;
        }
    }
}
