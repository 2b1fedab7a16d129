/*
 * Tests the built uninstall executable against a seeded current-user registry. The constructor and
 * Dispose set up and clear that state around each fact. RunProgram runs it as a separate process
 * and returns its output, and RunWithEntry writes an uninstall entry first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Ralleza.Uninstall.Tests
{
    // Mono keeps an open registry key in memory: each step opens and closes its own.
    public class ProgramTests : IDisposable
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string EntryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\test-entry";
        /// <summary>
        /// The test output directory, from which the stubs directory is resolved four levels up.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Exe = Path.Combine(Bin, "Ralleza.Uninstall.exe");

        public ProgramTests()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // "Garrozaapp" is the value the program should remove, and "Other" is a control
                // that must survive.
                key.SetValue("Garrozaapp", "Garroza.appref-ms");
                key.SetValue("Other", "other.exe");
            }
        }

        public void Dispose()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Passing false tolerates values the program has already deleted.
                key.DeleteValue("Garrozaapp", false);
                key.DeleteValue("Other", false);
            }
            // Passing false tolerates facts that never called RunWithEntry and so never created
            // the entry.
            Registry.CurrentUser.DeleteSubKeyTree(EntryKey, false);
        }

        static object RunValue(string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // GetValue returns null once the value is gone, which RemovesAutostartValueOnly
                // relies on.
                return key.GetValue(name);
            }
        }

        // Runs the built program as it is run here: under mono, stubs/ first on PATH.
        static string RunProgram()
        {
            var start = new ProcessStartInfo("mono", $"\"{Exe}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            // Uses ":" as the Unix PATH separator; putting stubs first lets its executables shadow
            // same-named ones.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];
            using (var p = Process.Start(start))
            {
                // Reading all output before WaitForExit prevents a hang if the child fills the
                // redirected pipe.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        static string RunWithEntry(string displayName, string shortcutAppId)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(EntryKey))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("ShortcutAppId", shortcutAppId);
            }
            return RunProgram();
        }

        [Fact]
        public void SecondCopyExitsWhileMutexIsHeld()
        {
            var program = Assembly.LoadFrom(Exe);
            // The mutex is named "Local\" plus the assembly's Guid attribute and created already
            // owned, so the in-process entry point finds it held. The surviving autostart value
            // shows the entry point changed nothing.
            using (var mutex = new Mutex(true, @"Local\" + program.GetCustomAttribute<GuidAttribute>().Value))
            {
                program.EntryPoint.Invoke(null, new object[] { new string[0] });
                Assert.NotNull(RunValue("Garrozaapp"));
                mutex.ReleaseMutex();
            }
        }

        [Fact]
        public void KillsRunningApp()
        {
            var file = Path.Combine(Bin, "Garroza");
            // A copy of /bin/sleep named Garroza gives a process called Garroza that would
            // otherwise live 60 seconds; it must end within 5 seconds.
            File.Copy("/bin/sleep", file, true);
            using (var app = Process.Start(new ProcessStartInfo(file, "60") { UseShellExecute = false }))
            {
                RunProgram();
                Assert.True(app.WaitForExit(5000));
            }
        }

        [Fact]
        public void RemovesAutostartValueOnly()
        {
            RunProgram();
            Assert.Null(RunValue("Garrozaapp"));
            Assert.Equal("other.exe", RunValue("Other"));
        }

        [Fact]
        public void StartsRemovalOfMatchingEntry()
        {
            // The expected command line ends with the part of ShortcutAppId after the '#'.
            var output = RunWithEntry("Garroza", "http://localhost/Garroza.application#Garroza.application, Culture=neutral");
            Assert.Contains("rundll32.exe dfshim.dll,ShArpMaintain Garroza.application, Culture=neutral", output);
        }

        [Fact]
        public void StartsNothingForOtherNameOrIdWithoutHash()
        {
            // A different DisplayName, or an id with no '#', must yield no rundll32 line.
            Assert.DoesNotContain("rundll32.exe", RunWithEntry("Garroza Beta", "http://localhost/Garroza.application#Garroza.application"));
            Assert.DoesNotContain("rundll32.exe", RunWithEntry("Garroza", "http://localhost/Garroza.application"));
        }
    }
}
