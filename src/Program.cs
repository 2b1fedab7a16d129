/*
 * Removes a per-user install named Garroza in a fixed order: it makes sure only one copy runs per
 * session, stops a running Garroza process, deletes its Run autostart value, and then looks for
 * the matching Uninstall registry entry to launch the ClickOnce maintenance tool on it. A static
 * mutex records single-instance ownership between Main and ReleaseMutex. Any exception is printed
 * to standard error and sets exit code 1.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Process = System.Diagnostics.Process;

[assembly: Guid("5b0e8c3a-7d21-4f6e-9a43-c2d81f6b7e15")]

//// ReSharper disable once CheckNamespace
namespace Ralleza.Uninstall
{
    internal class Program
    {
        /// <summary>
        /// Holds the single-instance mutex only while this process owns it and is null otherwise,
        /// so ReleaseMutex can tell whether there is anything to release.
        /// </summary>
        static Mutex _instanceMutex;

        /// <summary>The main entry point for the application.</summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                //run only one instance
                bool isCreatedNew;
                // The name is built from the assembly's Guid attribute with the Local\ prefix, so
                // the lock applies within the current session only.
                _instanceMutex = new Mutex(true, @"Local\" + Assembly.GetExecutingAssembly().GetCustomAttribute<GuidAttribute>().Value, out isCreatedNew);
                if (!isCreatedNew)
                {
                    // This instance does not own the mutex, so clearing the field keeps it from
                    // being released. The early return leaves the exit code at 0.
                    _instanceMutex = null;
                    return;
                }
            
                //kill process garroza
                var processes = Process.GetProcessesByName("Garroza");
                foreach (var p in processes)
                {
                    // Only the first matching process is killed because of the break. If Kill
                    // throws, the catch block handles it and the remaining steps are skipped.
                    p.Kill();
                    break;
                }

                //delete autorun registry
                var runKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                if (runKey != null)
                {
                    // Passing false means a missing value is ignored instead of throwing.
                    runKey.DeleteValue("Garrozaapp", false);
                    runKey.Close();
                }

                //delete uninstall registry
                var uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstallKey != null)
                {
                    string[] subKeyNames = uninstallKey.GetSubKeyNames();
                    foreach (string keyName in subKeyNames)
                    {
                        RegistryKey regKey = uninstallKey.OpenSubKey(keyName, true);
                        if (regKey != null)
                        {
                            object appName = regKey.GetValue("DisplayName");
                            // A null NamePrefix setting adds nothing, so the name must then be
                            // exactly "Garroza".
                            if (appName != null && appName.ToString() == @"Garroza" + ConfigurationManager.AppSettings["NamePrefix"])
                            {
                                // For a value like "a#b", Split gives ["a","b"] and file becomes
                                // "b". A value with no '#' gives a single part, so file is null
                                // and nothing is launched.
                                string[] parts = (regKey.GetValue("ShortcutAppId") as string)?.Split('#');
                                string file = parts != null && parts.Length > 1 ? parts[1] : null;
                                if (!string.IsNullOrEmpty(file))
                                {
                                    var p = new Process
                                    {
                                        StartInfo =
                                        {
                                            WindowStyle = ProcessWindowStyle.Hidden,
                                            FileName = "rundll32.exe",
                                            Arguments = $@"dfshim.dll,ShArpMaintain {file}",
                                            UseShellExecute = false
                                        }
                                    };
                                    // The launched process is not waited on, so Main can finish
                                    // before the maintenance tool completes.
                                    p.Start();
                                }
                                regKey.Close();
                                // Only the first matching entry is handled, whether or not a
                                // process was started.
                                break;
                            }
                            regKey.Close();
                        }
                    }
                    uninstallKey.Close();
                }

                ReleaseMutex();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }

        /// <summary>
        /// Called from Main's thread, which created and owns the mutex. Releasing a mutex from a
        /// thread that does not own it would throw.
        /// </summary>
        private static void ReleaseMutex()
        {
            if (_instanceMutex != null)
            {
                _instanceMutex.ReleaseMutex();
                _instanceMutex.Close();
                _instanceMutex = null;
            }
        }
    }
}
