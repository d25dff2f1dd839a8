/*
 * Runs UpdateInUCode.exe under mono twice on one temporary file. Each run is expected to append
 * the same SQL update of unique_code, holding a 64-digit uppercase hex value and followed by a
 * blank line.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class UpdateInUCodeTests
    {
        [Fact]
        public void AppendsTheStatementOnEachRun()
        {
            string file = Path.GetTempFileName();
            try
            {
                Run(file);
                string first = File.ReadAllText(file);
                Assert.Matches("^update m_database_server_information set\nunique_code = '[0-9A-F]{64}';\n\n$", first);
                Run(file);
                // The file equals the first run's text twice over, so both runs produced the same
                // value and the file was appended to, not replaced.
                Assert.Equal(first + first, File.ReadAllText(file));
            }
            finally
            {
                // GetTempFileName created the file, so it is removed here even when an assertion
                // fails.
                File.Delete(file);
            }
        }

        static void Run(string file)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(SetupRun).Assembly.Location), "UpdateInUCode.exe");
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
