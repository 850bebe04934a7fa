using System;
using System.IO;

namespace AldaVo
{
    public static class AppPaths
    {
        public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        public static string MariaDbDir => Path.Combine(InstallDir, "runtime", "mariadb");
        public static string ApacheDir => Path.Combine(InstallDir, "runtime", "apache");
        public static string LogsDir => Path.Combine(InstallDir, "logs");
        public static string DataDir => Path.Combine(InstallDir, "data");
        public static string DbCredentialsFile => Path.Combine(DataDir, "db_credentials.json");
        public static string LicenseFile => Path.Combine(DataDir, "license.json");
    }
}
