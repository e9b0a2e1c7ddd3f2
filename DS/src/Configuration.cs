/*
 * Holds the storage's settings in static fields with built-in defaults, and reads and writes them
 * as name=value lines in DS.settings in the assembly's folder. Load overwrites only the fields
 * whose names appear in the file. Save writes all five fields back in the same form, so its output
 * reads back through Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DS
{
    /// <summary>
    /// The storage's settings, kept as name=value lines in DS.settings beside this assembly.
    /// </summary>
    public static class Configuration
    {
        #region members
        public static string MappedDriveLetter = "";
        public static NotificationPriority LowestAllowedNotifications = NotificationPriority.unknown;
        public static bool NotifyLockUnlock = false;
        /// <summary>Milliseconds between two polls of the server for a central file.</summary>
        public static int PollingInterval = 30000;
        /// <summary>Milliseconds the host must leave the permission files alone before they are checked in.</summary>
        public static int PermissionIdleInterval = 5000;
        #endregion

        public static string SettingsFilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Configuration).Assembly.Location), "DS.settings"); }
        }

        public static void Load()
        {
            if (!File.Exists(SettingsFilePath))
            {
                return;
            }
            // Lines whose first non-space character is '#' and lines without '=' are skipped. Each
            // kept line splits at its first '=', so 'A = b=c' gives key 'A' and value 'b=c'. Keys
            // match case-sensitively, and a key repeated in the file makes ToDictionary throw.
            Dictionary<string, string> values = File.ReadAllLines(SettingsFilePath)
                .Where(l => !l.TrimStart().StartsWith("#") && l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            string sValue;
            if (values.TryGetValue("MappedDriveLetter", out sValue)) MappedDriveLetter = sValue;
            // Enum names match ignoring case, so 'NORMAL' reads as normal. An unknown name, a
            // non-numeric interval or a bool other than true/false throws and ends Load with the
            // earlier fields already set.
            if (values.TryGetValue("LowestAllowedNotifications", out sValue)) LowestAllowedNotifications = (NotificationPriority)Enum.Parse(typeof(NotificationPriority), sValue, true);
            if (values.TryGetValue("NotifyLockUnlock", out sValue)) NotifyLockUnlock = bool.Parse(sValue);
            if (values.TryGetValue("PollingInterval", out sValue)) PollingInterval = int.Parse(sValue);
            if (values.TryGetValue("PermissionIdleInterval", out sValue)) PermissionIdleInterval = int.Parse(sValue);
        }

        public static void Save()
        {
            // Overwrites the whole file and drops any comment lines. The enum is written by name
            // and the bool as True/False, and Load parses both back.
            File.WriteAllLines(SettingsFilePath, new string[] {
                "MappedDriveLetter=" + MappedDriveLetter,
                "LowestAllowedNotifications=" + LowestAllowedNotifications,
                "NotifyLockUnlock=" + NotifyLockUnlock,
                "PollingInterval=" + PollingInterval,
                "PermissionIdleInterval=" + PermissionIdleInterval });
        }
    }
}
