// Part of the replacement of the client's CommonUtils library (the client's own library, not in
// this repository): reads the on/off settings that the replaced types take from the environment.
using System;

namespace IxneVia.Client.CommonUtils
{
    internal static class Settings
    {
        /// <summary>True when the variable is "1", "true", "yes" or "on" (any case).</summary>
        internal static bool IsOn(string variable)
        {
            var value = Environment.GetEnvironmentVariable(variable)?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            return value == "1"
                || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
    }
}
