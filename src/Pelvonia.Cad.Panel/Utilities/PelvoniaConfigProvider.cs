using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelvonia.Cad.Panel.Constants;

namespace Pelvonia.Cad.Panel.Utilities
{
    /// <summary>
    /// Provides pelvonia.conf content for a repo folder. An existing local config is used
    /// as it is. When not logged in to Odoo and no local config exists, the embedded
    /// default config is copied into place.
    /// </summary>
    internal static class PelvoniaConfigProvider
    {
        public const string ConfigFileName = "pelvonia.conf";

        /// <summary>
        /// Ensures the repo path has pelvonia.conf. If logged in to Odoo, nothing is copied.
        /// If not logged in and no local config exists, copies the embedded default.
        /// Returns the config path for the resolved repo, or null.
        /// </summary>
        public static string EnsureConfigExists(string repoPath, bool isLoggedInToOdoo)
        {
            // A blank repo path falls back to the DLL directory only when not logged in. When
            // logged in with a blank path the result is null and nothing is touched.
            string pathToUse = !string.IsNullOrWhiteSpace(repoPath)
                ? repoPath
                : (!isLoggedInToOdoo
                    ? PathConstants.GetDllDirectory()
                    : null);
            if (string.IsNullOrWhiteSpace(pathToUse))
                return null;

            string configPath = Path.Combine(pathToUse, ConfigFileName);
            // An existing file is returned whatever the login state and is never overwritten by
            // the embedded default.
            if (File.Exists(configPath))
                return configPath;

            // Logged in: do NOT copy embedded.
            if (isLoggedInToOdoo)
                return null;

            // Not logged in: offer embedded default.
            if (CopyEmbeddedConfigTo(configPath))
                return configPath;

            return null;
        }

        /// <summary>
        /// Returns the path to the resolved config file. Ensures it exists when not logged in.
        /// </summary>
        public static string GetConfigPath(string repoPath, bool isLoggedInToOdoo)
        {
            // Same as EnsureConfigExists, so asking for the path can create the file as a side
            // effect.
            return EnsureConfigExists(repoPath, isLoggedInToOdoo);
        }

        /// <summary>
        /// Returns the contents of the config. Ensures it exists when not logged in.
        /// Returns null when logged in and no local config.
        /// </summary>
        public static string GetConfigContent(string repoPath, bool isLoggedInToOdoo)
        {
            string path = EnsureConfigExists(repoPath, isLoggedInToOdoo);
            // Any failure, whether no path, no file or a read error, comes back as null, so
            // callers can't tell these cases apart.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            try
            {
                return File.ReadAllText(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the embedded default content.
        /// </summary>
        public static string GetEmbeddedDefaultContent()
        {
            return EmbeddedResourceHelper.GetDefaultConfigContent();
        }

        /// <summary>
        /// Copies embedded default config to the given path.
        /// </summary>
        public static bool CopyEmbeddedConfigTo(string targetPath)
        {
            return EmbeddedResourceHelper.ExtractDefaultConfigTo(targetPath);
        }

        /// <summary>
        /// Returns whether the repo path has a pelvonia.conf file.
        /// </summary>
        public static bool ConfigExists(string repoPath)
        {
            if (string.IsNullOrWhiteSpace(repoPath))
                return false;
            return File.Exists(Path.Combine(repoPath, ConfigFileName));
        }

        /// <summary>
        /// Returns config lines for the resolved repo. Copies embedded when not logged in and no local config.
        /// </summary>
        public static string[] GetConfigLines(string repoPath, bool isLoggedInToOdoo)
        {
            // Failures yield an empty array, never null, so callers can iterate without a null
            // check.
            string path = GetConfigPath(repoPath, isLoggedInToOdoo);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return System.Array.Empty<string>();
            try
            {
                return File.ReadAllLines(path);
            }
            catch
            {
                return System.Array.Empty<string>();
            }
        }

        /// <summary>
        /// Writes raw content to the repo's pelvonia.conf.
        /// </summary>
        public static bool WriteConfigContent(string repoPath, string content)
        {
            if (string.IsNullOrWhiteSpace(repoPath))
                return false;
            try
            {
                string configPath = Path.Combine(repoPath, ConfigFileName);
                string dir = Path.GetDirectoryName(configPath);
                // The directory is the repo folder itself, so creating it lets a write to a repo
                // folder that does not exist yet succeed.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(configPath, content, System.Text.Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes raw lines to the repo's pelvonia.conf.
        /// </summary>
        public static bool WriteConfigLines(string repoPath, IEnumerable<string> lines)
        {
            if (string.IsNullOrWhiteSpace(repoPath))
                return false;
            try
            {
                string configPath = Path.Combine(repoPath, ConfigFileName);
                string dir = Path.GetDirectoryName(configPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllLines(configPath, lines, System.Text.Encoding.UTF8);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads existing config lines from the repo. Returns empty list if file does not exist.
        /// </summary>
        public static List<string> ReadExistingConfigLines(string repoPath)
        {
            // Unlike GetConfigLines, this neither uses the DLL-directory fallback nor copies the
            // embedded default.
            if (string.IsNullOrWhiteSpace(repoPath))
                return new List<string>();
            string configPath = Path.Combine(repoPath, ConfigFileName);
            if (!File.Exists(configPath))
                return new List<string>();
            try
            {
                return File.ReadAllLines(configPath).ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Gets the path to pelvonia.conf for a given repo path, or null if repoPath is empty.
        /// </summary>
        public static string GetConfigFilePath(string repoPath)
        {
            // The path is built without checking that the file exists.
            if (string.IsNullOrWhiteSpace(repoPath))
                return null;
            return Path.Combine(repoPath, ConfigFileName);
        }
    }
}
