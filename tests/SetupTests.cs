/*
 * Runs the built setup.exe under Mono as a child process, in a per-test folder that is both its
 * working directory and its TMPDIR, then checks its exit code, its standard output and the
 * caltavex.log it writes. The dpinst program writes "dpinst switches:" and "dpinst installs" lines
 * to that same output, so the output shows what dpinst was given. Run sets the architecture, the
 * language and optional message-box dismissal through the environment, and Log and CommandLine
 * read results back. Tests that run setup twice delete the log between runs, because each run
 * appends to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace driverInstall.Tests
{
    // Runs the built setup.exe under mono as a user does, in a fresh folder that is both its
    // working directory and its TMPDIR.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// Four levels up from an output folder such as .../tests/bin/Debug/net8.0/ is the folder
        /// that holds tests, so this picks src/bin/Debug/net48/setup.exe and reuses the test
        /// build's configuration folder name.
        /// </summary>
        static readonly string SetupExe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/setup.exe"));

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty folder, and
        /// Dispose removes it along with everything setup left in it.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid())).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Throws if setup wrote no log in this folder.
        /// </summary>
        string Log => File.ReadAllText(Path.Combine(folder, "caltavex.log"));

        (int exitCode, string output) Run(string arguments, string architecture = "AMD64", string lang = "en_US.UTF-8", bool pressReturnOnMessageBoxes = false)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Setup extracts into the temp folder, so the extracted files land where the
            // assertions can see them and Dispose can remove them.
            start.Environment["TMPDIR"] = folder;
            start.Environment["PROCESSOR_ARCHITECTURE"] = architecture;
            // Lets Mono resolve Windows-style backslash paths and differences in letter case.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["LANG"] = lang;
            // LC_ALL would override LANG and hide the language under test.
            start.Environment.Remove("LC_ALL");
            if (pressReturnOnMessageBoxes)
            {
                // A message box waits for a click: under Xvfb, xdotool presses Return until the display ends
                start.FileName = "xvfb-run";
                // sh receives setup.exe as $0 and the arguments as $*. The background loop presses
                // Return once a second until xdotool fails, which happens when xvfb-run ends the
                // display; -a makes xvfb-run pick a free display.
                start.Arguments = "-a sh -c \"(while xdotool key Return; do sleep 1; done) >/dev/null 2>&1 & mono \\\"$0\\\" $*\" \"" + SetupExe + "\" " + arguments;
            }
            using Process setup = Process.Start(start);
            // Reading to the end before waiting keeps a full output pipe from blocking the child
            // process.
            string output = setup.StandardOutput.ReadToEnd();
            Assert.True(setup.WaitForExit(60000), "setup did not end");
            return (setup.ExitCode, output);
        }

        /// <summary>
        /// Returns the rest of the first "command name = " line, or an empty string when no such
        /// line is logged.
        /// </summary>
        static string CommandLine(string log) => Regex.Match(log, "command name = (.*)").Groups[1].Value;

        [Theory]
        [InlineData("AMD64", "x64", "amd64", "64 bit OS")]
        [InlineData("x86", "x86", "i386", "32 bit OS")]
        public void InstallsThePackageOfTheSystemsArchitecture(string architecture, string extractFolder, string packageFolder, string logged)
        {
            var (exitCode, output) = Run("", architecture);

            Assert.Equal(0, exitCode);
            Assert.Contains("dpinst installs " + Path.Combine(folder, extractFolder, packageFolder, "sample.inf"), output);
            Assert.Contains(logged, Log);
            Assert.Contains("Installation was successfull. Resultcode = 0", Log);
            // The extraction folder must be gone once the install has finished.
            Assert.False(Directory.Exists(Path.Combine(folder, extractFolder)));
        }

        [Fact]
        public void InstallerThatCannotStartIsLoggedAndReturnedAsFailure()
        {
            // A folder where dpinst.exe goes: its extraction and its start fail, each with a message box
            Directory.CreateDirectory(Path.Combine(folder, "x64", "dpinst.exe"));
            var (exitCode, _) = Run("", pressReturnOnMessageBoxes: true);

            // Unix keeps only the low 8 bits of an exit code, so setup's -1 arrives here as 255.
            Assert.Equal(255, exitCode);
            Assert.Contains("Installation was not completely successfull. Resultcode = -1", Log);
            Assert.False(Directory.Exists(Path.Combine(folder, "x64")));
        }

        [Fact]
        public void SilentAndArpSwitchesFollowTheCommandLine()
        {
            var (_, output) = Run("/s /e");
            Assert.Contains("dpinst switches: /SW", output);
            Assert.DoesNotContain("/SA", CommandLine(Log));

            // The log keeps appending and CommandLine takes the first match, so deleting the log
            // makes the next check read this run's command line.
            File.Delete(Path.Combine(folder, "caltavex.log"));
            (_, output) = Run("");
            Assert.Contains("dpinst switches: /SA", output);
            Assert.DoesNotContain("/SW", CommandLine(Log));
        }

        [Fact]
        public void SetupIniSwitchesOptionsOnOnlyWithExactOne()
        {
            // With both keys set to exactly 1, the command line ends in /SW and has no /SA.
            File.WriteAllText(Path.Combine(folder, "setup.ini"), "SilentInstall=1\nCreateARP=1\n");
            Run("");
            Assert.EndsWith("dpinst.exe /SW", CommandLine(Log));

            File.Delete(Path.Combine(folder, "caltavex.log"));
            // A commented-out line and the value "true" both count as off, so the command line
            // ends in /SA.
            File.WriteAllText(Path.Combine(folder, "setup.ini"), ";SilentInstall=1\nCreateARP=true\n");
            Run("");
            Assert.EndsWith("dpinst.exe /SA", CommandLine(Log));
        }

        [Fact]
        public void UnlistedLanguageFallsBackToEnglish()
        {
            Run("");
            Assert.DoesNotContain("/l", CommandLine(Log));

            File.Delete(Path.Combine(folder, "caltavex.log"));
            var (_, output) = Run("", lang: "de_DE.UTF-8");
            // This text comes from the "dpinst switches:" line that dpinst prints.
            Assert.Contains("/l 0x0409", output);
            Assert.Contains("Locale not supporterd in the whitelist, fall back to en-us 0x0409", Log);
        }

        [Fact]
        public void RunsAppendToOneLog()
        {
            Run("");
            Run("");
            Assert.Equal(2, Regex.Matches(Log, "Installation started").Count);
        }

        [Fact]
        public void LogFileFromF2WhereverItStandsWhenItsFolderExists()
        {
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            // The relative /f2 path resolves against the working folder, and that log takes the
            // place of caltavex.log.
            Run("/f2:logs/install.log /s");
            Assert.Contains("Installation was successfull", File.ReadAllText(Path.Combine(folder, "logs/install.log")));
            Assert.False(File.Exists(Path.Combine(folder, "caltavex.log")));

            // When the named folder does not exist, setup writes to caltavex.log instead.
            Run("/f2:missing/install.log");
            Assert.Contains("Installation was successfull", Log);
        }
    }
}
