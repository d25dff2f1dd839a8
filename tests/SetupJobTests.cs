/*
 * Drives the launcher's start-up in two ways. Most tests start it as a separate process in a fresh
 * host folder through SetupRun, answer its windows with xdotool, then check the commands recorded
 * in host.log and the user registry Mono keeps in that folder. The busy test instead calls
 * Program.Main in this process while another thread holds the install mutex.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class SetupJobTests
    {
        [Theory]
        [InlineData("x86", "x64")]
        [InlineData("x64", "x86")]
        public void RefusesAPackageThatDoesNotFitTheOs(string package, string os)
        {
            using (var run = new SetupRun())
            {
                run.Start(package, os);
                // The package and OS mismatch shows an error box; after OK, the launcher exits
                // with code 0 and host.log records nothing.
                run.Answer("エラー", "OK");
                run.WaitForExit();
                Assert.Empty(run.Log);
            }
        }

        [Fact]
        public void StartDuringAnotherInstallShowsBusyAndRunsNothing()
        {
            using (var held = new ManualResetEvent(false))
            using (var done = new ManualResetEvent(false))
            {
                // The mutex is taken and released on a thread of its own because only the owning
                // thread may release it. The held event ensures it is owned before the launcher
                // checks it, and done keeps it owned until the launcher has returned.
                var holder = new Thread(() =>
                {
                    using (var mutex = new Mutex(false, "GARLARIA_Proske_Inst_Proc"))
                    {
                        mutex.WaitOne();
                        held.Set();
                        done.WaitOne();
                        mutex.ReleaseMutex();
                    }
                });
                holder.Start();
                held.WaitOne();
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);

                // Had the launcher gone on, it would have failed to start the runtime installer,
                // which is not beside the test runner.
                var shown = Dialogs.Run(() => Launcher.Call("Program", "Main"), Dialogs.Press(DialogResult.OK));

                done.Set();
                holder.Join();
                Assert.Equal(new[] { "インストールの実行中です。" }, shown);
            }
        }

        [Fact]
        public void FreshMachineGetsFreePortsThenTheDriverAndThePackage()
        {
            // Ports held in this process are busy for the launcher process too, so it is expected
            // to pick 8090, 8019 and 8015 for Tomcat and 5433 for PostgreSQL.
            var http = Launcher.Hold(8080);
            var pgsql = Launcher.Hold(5432);
            try
            {
                using (var run = new SetupRun())
                {
                    run.Start("x64", "x64");
                    // The driver prompt comes before any msiexec runs.
                    run.WaitFor("確認");
                    Assert.Equal(new[] { "vcredist_x64.exe /passive /norestart" }, run.Log);
                    // UserValues waits for Mono to write the registry key to disk before reading
                    // it.
                    var tomcat = run.UserValues(@"Software\garlaria\proske\Tomcat");
                    Assert.Equal("8090", tomcat["Port"]);
                    Assert.Equal("8019", tomcat["PortA"]);
                    Assert.Equal("8015", tomcat["PortSD"]);
                    Assert.Equal("5433", run.UserValues(@"Software\garlaria\proske\Pgsql")["Port"]);

                    run.Answer("確認", "Yes");
                    run.WaitForExit();

                    string[] log = run.Log;
                    // The three entries are the runtime installer, the ODBC driver msi and the
                    // package msi, whose log file name ends in a 14-digit number.
                    Assert.Equal(3, log.Length);
                    Assert.Equal("msiexec.exe /i " + run.MediaDir + @"/psqlodbc_x64\psqlodbc_x64.msi /passive /norestart", log[1]);
                    Assert.Matches("^" + Regex.Escape("msiexec.exe /i " + run.MediaDir + @"\evtavan_x64.msi /l*vx "
                        + run.HostDir + "/temp/garlaria_proske_setup_") + @"\d{14}\.log$", log[2]);
                    // After the install, the launcher's settings key under HKEY_CURRENT_USER is
                    // gone.
                    Assert.False(run.UserKeyExists(@"Software\garlaria\proske"));
                }
            }
            finally
            {
                http.Stop();
                pgsql.Stop();
            }
        }

        [Fact]
        public void DriverRefusedAbortsAndClearsWithoutMsiexec()
        {
            using (var run = new SetupRun())
            {
                run.Start("x86", "x86");
                run.Answer("確認", "No");
                // "処理を中止しました。" is a box with no title and one OK button.
                run.Answer("", "OK");
                run.WaitForExit();
                Assert.Equal(new[] { "vcredist_x86.exe /passive /norestart" }, run.Log);
                // Refusing the driver stops before any msiexec runs and still removes the settings
                // key.
                Assert.False(run.UserKeyExists(@"Software\garlaria\proske"));
            }
        }
    }
}
