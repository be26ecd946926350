// Replacement of the client's CommonUtils library type HelperCommonConfiguration: the client's data
// folders (the client's own library, not in this repository). All of them sit under one root, the
// folder named by the environment variable IXNEVIA_DATA_ROOT, or "Ixnevia" under the user's local
// application data when it is unset; each is created when it is missing.
using System;
using System.IO;

namespace IxneVia.Client.CommonUtils
{
    public static class HelperCommonConfiguration
    {
        public const string kDataRootVariable = "IXNEVIA_DATA_ROOT";

        public static string IxneviaAppDataFolder => Ensure(DataRoot);

        public static string IxneviaRoamingAppDataFolder => Ensure(Path.Combine(DataRoot, "Roaming"));

        public static string LogsFolder => Ensure(Path.Combine(DataRoot, "Log"));

        public static string CrashPadFolder => Ensure(Path.Combine(DataRoot, "Crashpad"));

        public static string CrashesFolder => Ensure(Path.Combine(DataRoot, "Crashes"));

        private static string DataRoot
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(kDataRootVariable);
                if (!string.IsNullOrWhiteSpace(root))
                {
                    return Path.GetFullPath(root);
                }

                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(localAppData))
                {
                    localAppData = Path.GetTempPath();
                }
                return Path.Combine(localAppData, "Ixnevia");
            }
        }

        private static string Ensure(string folder)
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
