/*
 * The server's folders under the common application data folder (C:\ProgramData on Windows), the
 * same root as the default log path.
 */
using System;
using System.IO;

namespace Sytaro.Core.Helpers
{
    public static class FileStorageHelper
    {
        private static readonly string QuaviViaServerPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Sytaro", "QuaviViaServer");

        public static string QuaviViaServerConfigPath => Path.Combine(QuaviViaServerPath, "Config");

        public static string QuaviViaServerBackupPath => Path.Combine(QuaviViaServerPath, "Backup");

        public static void EnsurePathsExist()
        {
            Directory.CreateDirectory(QuaviViaServerConfigPath);
            Directory.CreateDirectory(QuaviViaServerBackupPath);
        }
    }
}
