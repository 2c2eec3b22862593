/*
 * Removes environment variables from a process start configuration before launch. DOTNET_ and
 * HOSTFXR_ entries are dropped except DOTNET_ROOT, and QSPICKER_ entries are dropped unless their
 * suffix is in the allow-list.
 */
using System.Diagnostics;

using App.Strings;

namespace App.Verification
{
    internal static class EnvironmentFilter
    {
        /// <summary>
        /// Suffixes are matched case-insensitively, after the QSPICKER_ prefix is cut off and
        /// hyphens are turned into underscores.
        /// </summary>
        private static readonly HashSet<string> allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "UsesLftd",
            StringTable.eyn(),
            "UseThinInstaller",
            "UseAutoApps",
            "tenda",
            "cli",
            StringTable.eys(),
        };

        public static void Sanitize(ProcessStartInfo startInfo)
        {
            // The keys are copied with ToList first because entries are removed while the loop
            // runs.
            foreach (var key in startInfo.Environment.Keys.ToList())
            {
                // DOTNET_ROOT is kept even though it matches the DOTNET_ prefix checked below.
                if (key.Equals("DOTNET_ROOT", StringComparison.OrdinalIgnoreCase)) continue;
                if (key.StartsWith("DOTNET_", StringComparison.OrdinalIgnoreCase)
                    || key.StartsWith("HOSTFXR_", StringComparison.OrdinalIgnoreCase))
                {
                    startInfo.Environment.Remove(key);
                }
                else if (key.StartsWith("QSPICKER_", StringComparison.OrdinalIgnoreCase) && !allowedKeys.Contains(key.Substring("QSPICKER_".Length).Replace('-', '_')))
                {
                    startInfo.Environment.Remove(key);
                }
            }

        }
    }
}
