/*
 * Checks the launcher's SetSettingIni step against Tomcat and PostgreSQL installs laid by hand
 * into the host registry and into the $WINHOST_DIR/services state files that the host patches
 * read. Each test lays its installs, then runs SetSettingIni through Dialogs.Run with one scripted
 * answer per dialog. It then reads back the HKEY_CURRENT_USER values the launcher wrote and the
 * service state files. The constructor clears and rebuilds the shared registry keys and folder
 * before each test, and the assembly runs tests one at a time, so each test starts from the same
 * state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The launcher's settings step on a 64-bit OS with the 64-bit package, run in this process
    /// with the host's patches. Each test lays an installed Tomcat or PostgreSQL into this
    /// process's host registry and folder as their installers leave them (Tomcat's 32-bit
    /// installer under Wow6432Node).
    /// </summary>
    public class ExistingInstallTests : IDisposable
    {
        static readonly string HostDir = Environment.GetEnvironmentVariable("WINHOST_DIR");
        /// <summary>
        /// Harmony patches are applied once per test process, not once per test.
        /// </summary>
        static readonly bool Patched = Patch();
        const string Proske = @"Software\garlaria\proske";

        static bool Patch()
        {
            WindowsHost.HostPatches.Apply();
            return true;
        }

        public ExistingInstallTests()
        {
            // Reading Patched forces the type initializer, and with it HostPatches.Apply, to have
            // run before the test body calls the launcher.
            Assert.True(Patched);
            // Clears whatever an earlier test or an aborted run left behind; Dispose tolerates
            // keys and folders that are already missing.
            Dispose();
            Directory.CreateDirectory(Path.Combine(HostDir, "services"));
            // Every test starts with the 64-bit PostgreSQL ODBC driver listed as installed under
            // HKEY_LOCAL_MACHINE.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers")
                .SetValue("PostgreSQL Unicode(x64)", "Installed");
        }

        public void Dispose()
        {
            foreach (string key in new[] { "Apache Software Foundation", "Wow6432Node", "PostgreSQL", "ODBC" })
            {
                // DeleteSubKeyTree with false does nothing for a missing key, so cleaning an
                // already clean registry does not throw.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\garlaria", false);
            // Removes the user environment variables that the patched SetEnvironmentVariable wrote
            // for the User target.
            Registry.CurrentUser.DeleteSubKeyTree("Environment", false);
            if (Directory.Exists(Path.Combine(HostDir, "services")))
            {
                Directory.Delete(Path.Combine(HostDir, "services"), true);
            }
        }

        /// <summary>
        /// Lays a Tomcat instance the way its installer leaves it. This covers a home folder under
        /// the host folder, a server.xml whose ports derive from http, and a Tomcat7.exe copied
        /// from the stub script. It also creates the Procrun and Tomcat keys under Wow6432Node and
        /// a service state file.
        /// </summary>
        static void LayTomcat(string version, string instance, int http, string state)
        {
            string home = Path.Combine(HostDir, instance);
            Directory.CreateDirectory(Path.Combine(home, "conf"));
            Directory.CreateDirectory(Path.Combine(home, "bin"));
            // Ports derive from the HTTP port. For 8180 the shutdown port is 8180 - 75 = 8105 and
            // the AJP port is 8180 - 71 = 8109, the values the first test expects as Port, PortA
            // and PortSD.
            File.WriteAllText(Path.Combine(home, "conf/server.xml"), "<Server port=\"" + (http - 75) + "\"><Service name=\"Catalina\">"
                + "<Connector port=\"" + http + "\" protocol=\"HTTP/1.1\"/><Connector port=\"" + (http - 71) + "\" protocol=\"AJP/1.3\"/>"
                + "</Service></Server>");
            Process.Start("cp", "\"" + SetupRun.Root + "/stubs/tomcat7.sh\" \"" + home + "/bin/Tomcat7.exe\"").WaitForExit();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Apache Software Foundation\Procrun 2.0\" + instance);
            // The version string becomes a key level and, with .1 appended, the Version value: 7.0
            // gives 7.0.1.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Apache Software Foundation\Tomcat\" + version + @"\" + instance);
            key.SetValue("InstallPath", home);
            key.SetValue("Version", version + ".1");
            // The file name is lower-cased the same way HostPatches.StateFile builds it. It is
            // written without a newline because ServiceState trims what it reads.
            File.WriteAllText(Path.Combine(HostDir, "services", instance.ToLowerInvariant()), state);
        }

        static void LayPgsql(string version, int port, string state)
        {
            // The service name keeps the first three characters of the version, so 9.2.4 gives
            // postgresql-x64-9.2, which is also the name of its state file.
            string name = "postgresql-x64-" + version.Substring(0, 3);
            RegistryKey install = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PostgreSQL\Installations\" + name);
            install.SetValue("Base Directory", @"C:\PostgreSQL\" + version);
            install.SetValue("Data Directory", @"C:\PostgreSQL\" + version + @"\data");
            install.SetValue("Version", version);
            install.SetValue("Super User", "postgres");
            // Port is stored as a DWord, so the registry returns it as an int.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PostgreSQL\Services\" + name).SetValue("Port", port, RegistryValueKind.DWord);
            File.WriteAllText(Path.Combine(HostDir, "services", name), state);
        }

        static string[] SetSettingIni(params Action<Form>[] answers)
        {
            // Runs Program.SetSettingIni(true, true) on a dialog thread and returns each dialog's
            // text in the order shown. A failure comes back as an Exception whose message starts
            // with "after" and whose inner exception is the launcher's.
            return Dialogs.Run(() => Launcher.Call("Program", "SetSettingIni", true, true), answers).ToArray();
        }

        static object Value(string key, string name)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            {
                // A missing key gives null rather than an exception, so tests can assert that
                // nothing was written.
                return k == null ? null : k.GetValue(name);
            }
        }

        static string State(string service)
        {
            // Trimmed because the patched Start writes the state followed by a newline.
            return File.ReadAllText(Path.Combine(HostDir, "services", service)).Trim();
        }

        [Fact]
        public void UsesTheOneExistingTomcat7AndStartsIt()
        {
            LayTomcat("7.0", "Tomcat7", 8180, "Stopped");

            // No dialog appears when the only Tomcat is a single 7.0 instance.
            Assert.Empty(SetSettingIni());

            string instance = Proske + @"\Tomcat\tomcat7";
            Assert.Equal(Path.Combine(HostDir, "Tomcat7"), Value(instance, "InstallPath"));
            Assert.Equal("7.0.1", Value(instance, "Version"));
            // The instance key holds the ports as ints, while the Tomcat key below holds them as
            // strings.
            Assert.Equal(new object[] { 8180, 8109, 8105 }, new[] { "Port", "PortA", "PortSD" }.Select(n => Value(instance, n)));
            Assert.Equal("7.0", Value("Environment", "ProskeTomcatMinVer"));
            Assert.Equal(new object[] { "tomcat7", "8180", "8109", "8105" },
                new[] { "ServiceName", "Port", "PortA", "PortSD" }.Select(n => Value(Proske + @"\Tomcat", n)));
            // The patched Start turned the Stopped state file into Running.
            Assert.Equal("Running", State("tomcat7"));
        }

        [Fact]
        public void OnlyALaterTomcatGetsANewTomcat7OnFreePorts()
        {
            LayTomcat("8.0", "Tomcat8", 8280, "Stopped");
            // With 8080 held, the new Tomcat7 is expected on 8090, with its AJP and shutdown ports
            // at 8019 and 8015.
            var held = Launcher.Hold(8080);
            try
            {
                Assert.Equal(new[] { "Tomcat7がありません。インストールしますか？" }, SetSettingIni(Dialogs.Press(DialogResult.Yes)));
            }
            finally
            {
                held.Stop();
            }

            // Choosing a new Tomcat7 leaves ProskeTomcatExist unset and the existing Tomcat8
            // service untouched.
            Assert.Null(Value("Environment", "ProskeTomcatExist"));
            Assert.Equal(new object[] { "Tomcat7", @"C:\Tomcat7", "8090", "8019", "8015" },
                new[] { "ServiceName", "InstallPath", "Port", "PortA", "PortSD" }.Select(n => Value(Proske + @"\Tomcat", n)));
            Assert.Equal("Stopped", State("tomcat8"));
        }

        [Fact]
        public void UsesTheOneExistingPgsqlAndStartsIt()
        {
            LayPgsql("9.2.4", 5433, "Stopped");

            // A single 9.2 install is taken without any dialog.
            Assert.Empty(SetSettingIni());

            string install = Proske + @"\Pgsql\postgresql-x64-9.2";
            // Port is expected as an int, the type it had under the Services key, while the Pgsql
            // key's Port below is a string.
            Assert.Equal(new object[] { @"C:\PostgreSQL\9.2.4", "9.2.4", 5433, @"C:\PostgreSQL\9.2.4\data", "postgres" },
                new[] { "InstallPath", "Version", "Port", "DataPath", "SuperUser" }.Select(n => Value(install, n)));
            Assert.Equal(new object[] { "9.2", "9.2" }, new[] { "ProskePgsqlMinVer", "ProskePgsqlMaxVer" }.Select(n => Value("Environment", n)));
            Assert.Equal(new object[] { "postgresql-x64-9.2", "5433" }, new[] { "ServiceName", "Port" }.Select(n => Value(Proske + @"\Pgsql", n)));
            Assert.Equal("Running", State("postgresql-x64-9.2"));
        }

        [Fact]
        public void OnlyALaterPgsqlCanBeLeftForANewPgsql92()
        {
            LayPgsql("9.4.1", 5432, "Running");
            bool noteShown = false;
            // Holding 5432 moves the new 9.2 install to 5433; the laid 9.4 install names 5432 only
            // in the registry and nothing listens on it.
            var held = Launcher.Hold(5432);
            try
            {
                Assert.Equal(new[] { "PostgreSQL選択", "PostgreSQL9.2をインストールしますか？" }, SetSettingIni(
                    form =>
                    {
                        // Records whether the note label and the second button were both visible
                        // when the selection dialog opened, then clicks that button with no row
                        // selected.
                        noteShown = form.Controls.Find("label2", true)[0].Visible && form.Controls.Find("button2", true)[0].Visible;
                        Dialogs.Pick(null, "button2")(form);
                    },
                    Dialogs.Press(DialogResult.Yes)));
            }
            finally
            {
                held.Stop();
            }

            Assert.True(noteShown);
            Assert.Null(Value("Environment", "ProskePgsqlExist"));
            Assert.Equal(new object[] { "postgresql-x64-9.2", @"C:\PostgreSQL", "5433", @"C:\PostgreSQL\data", "postgres" },
                new[] { "ServiceName", "InstallPath", "Port", "DataPath", "SuperUser" }.Select(n => Value(Proske + @"\Pgsql", n)));
        }

        [Fact]
        public void SeveralTomcatsAreChosenInTheDialogAndOthersLeftOut()
        {
            LayTomcat("7.0", "Tomcat7a", 8180, "Stopped");
            LayTomcat("7.0", "Tomcat7b", 8280, "Stopped");
            LayTomcat("6.0", "Tomcat6", 8380, "Stopped");
            // Only the two 7.0 instances are expected to reach the user registry; the 6.0 instance
            // and the one whose version is "current" are left out.
            LayTomcat("current", "TomcatX", 8480, "Stopped");

            // Clicking button1 with no row selected brings up a message box. After OK, the
            // selection form is the visible window again, and because it is not the window
            // answered last, it is recorded and answered a second time.
            Assert.Equal(new[] { "Tomcat選択", "使用するサービスを選択してください。", "Tomcat選択" }, SetSettingIni(
                Dialogs.Pick(null, "button1"), Dialogs.Press(DialogResult.OK), Dialogs.Pick("tomcat7b", "button1")));

            Assert.Equal(new[] { "tomcat7a", "tomcat7b" }, Registry.CurrentUser.OpenSubKey(Proske + @"\Tomcat").GetSubKeyNames().OrderBy(n => n));
            Assert.Equal(new object[] { "tomcat7b", "8280" }, new[] { "ServiceName", "Port" }.Select(n => Value(Proske + @"\Tomcat", n)));
            // Only the chosen instance is started; the other stays Stopped.
            Assert.Equal(new[] { "Stopped", "Running" }, new[] { "tomcat7a", "tomcat7b" }.Select(State));
        }

        [Fact]
        public void RefusingTomcat7AsksAgainOnOkAndAbortsOnCancel()
        {
            LayTomcat("8.0", "Tomcat8", 8280, "Running");
            string ask = "Tomcat7がありません。インストールしますか？", warn = "Tomcat8は推奨していません。「キャンセル」すると中断します。";

            // Assert.Throws matches the exact type, which here is the plain Exception that
            // Dialogs.Run wraps around the launcher's error.
            var e = Assert.Throws<Exception>(() => SetSettingIni(Dialogs.Press(DialogResult.No), Dialogs.Press(DialogResult.OK),
                Dialogs.Press(DialogResult.No), Dialogs.Press(DialogResult.Cancel)));

            Assert.IsType<WarningException>(e.InnerException);
            // Stripping "after" and splitting on the separator gives the dialog order: ask, warn
            // after No, ask again after OK, then warn again before Cancel.
            Assert.Equal(new[] { ask, warn, ask, warn }, e.Message.Substring("after ".Length).Split(new[] { " / " }, StringSplitOptions.None));
        }

        [Fact]
        public void AServiceThatNeverStartsEndsTheSettingsWithAnErrorAfterTwoMinutes()
        {
            // A Failing state file reads as Stopped and stays Failing after Start, so every wait
            // for Running times out.
            LayTomcat("7.0", "Tomcat7", 8180, "Failing");
            LayPgsql("9.2.4", 5433, "Failing");
            var waited = Stopwatch.StartNew();

            Assert.IsType<System.ServiceProcess.TimeoutException>(Assert.Throws<Exception>(() => SetSettingIni()).InnerException);
            File.WriteAllText(Path.Combine(HostDir, "services", "tomcat7"), "Running");
            // With Tomcat7 now running, the second run gets past it and times out on PostgreSQL
            // instead.
            Assert.IsType<System.ServiceProcess.TimeoutException>(Assert.Throws<Exception>(() => SetSettingIni()).InnerException);

            // A run that waited on both services would take at least four minutes on its own, so
            // the bound holds only if each run ends at its first two-minute timeout.
            Assert.InRange(waited.Elapsed, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));
            // Start never overwrites Failing, so the file keeps that state.
            Assert.Equal("Failing", State("postgresql-x64-9.2"));
        }

        [Fact]
        public void SeveralPgsqlsAreChosenInTheDialogAndOlderLeftOut()
        {
            LayPgsql("9.2.4", 5432, "Stopped");
            LayPgsql("9.3.1", 5433, "Stopped");
            LayPgsql("9.1.9", 5431, "Stopped");

            // Only one dialog is shown, because row 9.3 is chosen straight away.
            Assert.Equal(new[] { "PostgreSQL選択" }, SetSettingIni(Dialogs.Pick("9.3", "button1")));

            // The 9.1 install is left out, while the 9.2 and 9.3 installs are written and set the
            // minimum and maximum versions checked below.
            Assert.Equal(new[] { "postgresql-x64-9.2", "postgresql-x64-9.3" },
                Registry.CurrentUser.OpenSubKey(Proske + @"\Pgsql").GetSubKeyNames().OrderBy(n => n));
            Assert.Equal(new object[] { "9.2", "9.3" }, new[] { "ProskePgsqlMinVer", "ProskePgsqlMaxVer" }.Select(n => Value("Environment", n)));
            Assert.Equal(new object[] { "postgresql-x64-9.3", "5433" }, new[] { "ServiceName", "Port" }.Select(n => Value(Proske + @"\Pgsql", n)));
            Assert.Equal(new[] { "Stopped", "Running" }, new[] { "postgresql-x64-9.2", "postgresql-x64-9.3" }.Select(State));
        }
    }
}
