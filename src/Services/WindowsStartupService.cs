using System;
using Microsoft.Win32;

namespace CydeTec.Services
{
    /// <summary>
    /// Starts the program with Windows through the current user's Run key.
    /// </summary>
    public static class WindowsStartupService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "CydeTec";

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                return key?.GetValue(ValueName) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the quoted program path, with the --minimized flag App.OnStartup reads when
        /// asked, or removes the value. Returns false on any error.
        /// </summary>
        public static bool SetAutoStart(bool enable, bool startMinimized)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
                if (enable)
                {
                    string command = $"\"{Environment.ProcessPath}\"" + (startMinimized ? " --minimized" : "");
                    key.SetValue(ValueName, command);
                }
                else
                {
                    key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
