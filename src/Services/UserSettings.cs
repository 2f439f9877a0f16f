/*
 * Reads one setting from a per-user JSON file under the roaming application-data folder and
 * returns null whenever it cannot get a value.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Dubbing_Studio.Services
{
    /// <summary>
    /// Reads only the Language from user settings of the current user profile (same logic as main app).
    /// </summary>
    internal static class UserSettings
    {
        private static readonly string PathToJson =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SubtitleEditor", "appsettings.user.json");

        /// <summary>
        /// Returns null when the file is missing, the JSON fails to parse, the case-sensitive
        /// "Language" key is absent or holds null, or its value is not a string. GetString throws
        /// in that last case, and the catch swallows it.
        /// </summary>
        public static string? TryLoadLanguage()
        {
            try
            {
                if (!File.Exists(PathToJson))
                    return null;

                using var stream = File.OpenRead(PathToJson);
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.TryGetProperty("Language", out var langProp))
                {
                    return langProp.GetString();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
