/*
 * Configures an installed Windows service by running sc.exe once per setting, with every value
 * passed through Quote. Each public method formats one sc subcommand and hands it to StartProcess.
 * StartProcess waits for the process and turns any start failure, timeout or nonzero exit code
 * into an InvalidServiceException that carries the argument string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fennetia.Container.Core.Services
{
    public static class ScExe
    {
        private static void StartProcess(ProcessStartInfo processStartInfo)
        {
            try
            {
                using (var process = Process.Start(processStartInfo))
                {
                    // Waits up to 10 s. If the process exits in that time, the untimed WaitForExit
                    // lets redirected output finish. A timeout or a failing exit code fails the
                    // configuration.
                    if (!(process?.WaitForExit((int) TimeSpan.FromSeconds(10).TotalMilliseconds) ?? false))
                    {
                        throw new TimeoutException("sc.exe did not exit within 10 s.");
                    }
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException($"sc.exe exited with code {process.ExitCode}.");
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is wrapped here, including the timeout and exit-code exceptions
                // thrown above, so callers see one exception type with the arguments that caused
                // it.
                throw new InvalidServiceException("Error with service arguments: '" + processStartInfo.Arguments + "'", e);
            }
        }

        public static void RecoveryActions(string name, IEnumerable<Tuple<string, int>> actions, int reset, string failureCommand, string rebootMessage)
        {
            // Each action becomes "type/delay" and the pairs are joined with "/". For example,
            // (restart, 60000) and (run, 1000) give "restart/60000/run/1000".
            StartProcess(ScProcessStartInfo($"failure {Quote(name)} actions= {Quote(string.Join("/", actions.Select(RecoveryAction)).TrimEnd('/'))} reset= {reset} command= {Quote(failureCommand)} reboot= {Quote(rebootMessage)}"));
        }

        public static void Description(string name, string description)
        {
            StartProcess(ScProcessStartInfo($"description {Quote(name)} {Quote(description)}"));
        }

        public static void RequiredPrivileges(string name, IEnumerable<string> requiredPrivileges)
        {
            StartProcess(ScProcessStartInfo($"privs {Quote(name)} {Quote(string.Join("/", requiredPrivileges).TrimEnd('/'))}"));
        }

        public static void ServiceIsolation(string name, string type)
        {
            StartProcess(ScProcessStartInfo($"sidtype {Quote(name)} {Quote(type)}"));
        }

        private static string RecoveryAction(Tuple<string, int> recoveryAction)
        {
            return $"{recoveryAction.Item1}/{recoveryAction.Item2}";
        }

        /// <summary>
        /// Escapes a value as a single quoted command-line argument. Backslashes in front of a
        /// quote are doubled and the quote gets its own backslash. Trailing backslashes are doubled
        /// so they cannot escape the closing quote. For example, a\"b becomes "a\\\"b" and C:\dir\
        /// becomes "C:\dir\\". A null value becomes an empty quoted argument.
        /// </summary>
        private static string Quote(string value)
        {
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Starts sc.exe directly, with no shell and no console window, and with standard output
        /// redirected.
        /// </summary>
        private static ProcessStartInfo ScProcessStartInfo(string arguments)
        {
            return new ProcessStartInfo
            {
                UseShellExecute = false,
                Arguments = arguments,
                FileName = "sc.exe",
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
        }
    }
}
