/*
 * Before a test, it records which of the server's Config folder, its backup folder, the server
 * folder and that folder's parent are missing, then saves each named file's bytes (null if absent)
 * and deletes the file. Dispose deletes whatever the test left under those names, writes back the
 * saved bytes, and removes the recorded folders only if they are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sytaro.Core.Helpers;

namespace Sytaro.ConfigurationManager.Tests
{
    /// <summary>
    /// Moves the named files out of the server's Config folder for the length of a test and puts
    /// them back afterwards; folders the test created are removed again when left empty.
    /// </summary>
    public sealed class ServerConfigFolderBackup : IDisposable
    {
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();
        private readonly List<string> _createdFolders = new List<string>();

        public ServerConfigFolderBackup(params string[] fileNames)
        {
            var config = FileStorageHelper.QuaviViaServerConfigPath;
            var server = Path.GetDirectoryName(config);
            // Config comes before the server folder and the server folder before its parent, so on
            // Dispose a child is removed before its parent is checked for emptiness.
            foreach (var folder in new[] { config, FileStorageHelper.QuaviViaServerBackupPath, server, Path.GetDirectoryName(server) })
                if (!Directory.Exists(folder)) _createdFolders.Add(folder);

            foreach (var name in fileNames)
            {
                var path = Path.Combine(config, name);
                // Null marks a file that did not exist, so Dispose leaves it deleted rather than
                // recreating it.
                _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                // The file is deleted so that the test starts as if no file had ever been saved.
                if (File.Exists(path)) File.Delete(path);
            }
        }

        public string PathOf(string fileName) => Path.Combine(FileStorageHelper.QuaviViaServerConfigPath, fileName);

        public void Dispose()
        {
            foreach (var entry in _saved)
            {
                // The file is deleted first, so a file the test created is removed even when there
                // are no original bytes to restore.
                if (File.Exists(entry.Key)) File.Delete(entry.Key);
                if (entry.Value != null) File.WriteAllBytes(entry.Key, entry.Value);
            }

            foreach (var folder in _createdFolders)
                if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
                    Directory.Delete(folder);
        }
    }
}
