/*
 * Holds one process-wide table of translation strings, keyed by text, along with the code of the
 * language that filled it. JSON files must be a flat object of string values. XML is flattened
 * into dotted keys built from the element path. LoadUniversal tries a remote download first, then
 * the Languages folder beside the executable, then embedded resources, then an en-US fallback, and
 * the first source that yields any entries wins. T reads the table and falls back when a key is
 * missing. A second table of user-agreement links is loaded lazily on first lookup and then looked
 * up by normalized language code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;

namespace Dubbing_Studio.Localization
{
    public static class LocalizationManager
    {
        /// <summary>
        /// Starts empty, so T returns the fallback or the key itself before any load succeeds. Most
        /// loaders replace this whole table rather than merging into it.
        /// </summary>
        private static Dictionary<string, string> _translations = new();
        /// <summary>
        /// Null means the links have not been loaded yet. LoadUserAgreementLinks and
        /// GetUserAgreementLink both rely on that.
        /// </summary>
        private static Dictionary<string, string> _userAgreementLinks;
        /// <summary>
        /// Stays null until a loader succeeds. It is then set by whichever source won.
        /// </summary>
        public static string LanguageCode { get; private set; }

        /// <summary>
        /// The table is cleared before parsing, so if both formats fail the table is left empty and
        /// FileLoadException is thrown. Both attempts rewind the stream to position 0, so the
        /// stream must be seekable.
        /// </summary>
        public static void LoadFromStream(Stream stream, string extension, string languageCode = null)
        {
            _translations = new Dictionary<string, string>();
            // JSON is tried first. XML content makes the JSON parse throw, which is swallowed, and
            // the XML attempt then reads the same stream again from the start.
            if (!TryLoadJsonStream(stream, languageCode) && !TryLoadXmlStream(stream, languageCode))
            {
                throw new FileLoadException("Failed to load localization from stream as both JSON and XML.");
            }
        }

        /// <summary>
        /// Deserializes the whole stream as a flat string-to-string map and copies its entries into
        /// the current table. A nested object or a non-string value makes deserialization throw,
        /// which is caught, and the method returns false.
        /// </summary>
        private static bool TryLoadJsonStream(Stream stream, string languageCode = null)
        {
            try
            {
                // leaveOpen keeps the stream alive when the reader is disposed, because
                // TryLoadXmlStream may still need to read it.
                using (var sr = new StreamReader(stream, detectEncodingFromByteOrderMarks: true, leaveOpen: true))
                {
                    // Rewinds before the first read, so a stream already consumed by a caller is
                    // still read from the beginning.
                    stream.Position = 0;
                    string json = sr.ReadToEnd();
                    // A JSON document that is just null deserializes to null and counts as a
                    // failure.
                    var translations = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (translations != null)
                    {
                        foreach (var kvp in translations)
                            _translations[kvp.Key] = kvp.Value;
                        LanguageCode = languageCode ?? "unknown";
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool TryLoadXmlStream(Stream stream, string languageCode = null)
        {
            try
            {
                stream.Position = 0;
                var xDoc = XDocument.Load(stream);
                var root = xDoc.Root;
                // The explicit argument wins, then the root element's Name attribute, and
                // otherwise "unknown".
                LanguageCode = languageCode ?? root?.Attribute("Name")?.Value ?? "unknown";
                // Writes straight into the live table, which LoadFromStream has just cleared.
                FlattenXml(root, "", _translations);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The table is cleared first. The file extension alone decides the format, because each
        /// loader ignores files without its own extension, so a file named "de.txt" fails both and
        /// throws.
        /// </summary>
        public static void LoadFromFile(string filePath)
        {
            _translations = new Dictionary<string, string>();
            if (!TryLoadJson(filePath) && !TryLoadXml(filePath))
            {
                throw new FileLoadException($"Failed to load localization from '{filePath}' as both JSON and XML.");
            }
        }

        private static bool TryLoadJson(string filePath)
        {
            try
            {
                // The extension check ignores case, so both ".json" and ".JSON" are accepted.
                if (Path.GetExtension(filePath).Equals(".json", StringComparison.OrdinalIgnoreCase))
                {
                    string json = File.ReadAllText(filePath);
                    var translations = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (translations != null)
                    {
                        foreach (var kvp in translations)
                            _translations[kvp.Key] = kvp.Value;
                        // The language code comes from the file name, so "Languages/de-DE.json"
                        // gives "de-DE".
                        LanguageCode = Path.GetFileNameWithoutExtension(filePath);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static bool TryLoadXml(string filePath)
        {
            try
            {
                if (Path.GetExtension(filePath).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                {
                    var xDoc = XDocument.Load(filePath);
                    var root = xDoc.Root;
                    // The root Name attribute takes priority. Without it, the file name minus its
                    // extension is used.
                    LanguageCode = root != null && root.Attribute("Name") != null
                        ? root.Attribute("Name").Value
                        : Path.GetFileNameWithoutExtension(filePath);
                    // A fresh table, so a language loaded before leaves no keys behind.
                    var translations = new Dictionary<string, string>();
                    FlattenXml(root, "", translations);
                    // The table is swapped only after loading and flattening finish, so a parse
                    // error in XDocument.Load leaves the previous language intact.
                    _translations = translations;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Recursively walks the child elements and builds keys from their local names joined with
        /// dots. The root's own name is not part of any key. Only leaf elements produce entries, so
        /// text directly inside an element that has children, and all attributes, are dropped. For
        /// example, &lt;Root&gt;&lt;Main&gt;&lt;Title&gt;Hi&lt;/Title&gt;&lt;/Main&gt;&lt;/Root&gt;
        /// gives "Main.Title" = "Hi". Repeated paths overwrite each other, so the last one wins.
        /// </summary>
        private static void FlattenXml(XElement element, string prefix, Dictionary<string, string> dict)
        {
            if (element == null) return;
            foreach (var child in element.Elements())
            {
                string key = string.IsNullOrEmpty(prefix) ? child.Name.LocalName : $"{prefix}.{child.Name.LocalName}";
                if (!child.HasElements)
                    dict[key] = child.Value;
                else
                    FlattenXml(child, key, dict);
            }
        }

        /// <summary>
        /// A missing key returns the fallback, or the key itself when no fallback is given, so an
        /// untranslated entry still shows readable text. A null key throws from
        /// Dictionary.TryGetValue.
        /// </summary>
        public static string T(string key, string fallback = null)
        {
            if (_translations != null && _translations.TryGetValue(key, out var value))
                return value;
            return fallback ?? key;
        }

        /// <summary>
        /// Returns true only when the requested language itself was loaded. It returns false when
        /// the en-US fallback was loaded, and also when nothing was found. In the last case the
        /// table and LanguageCode keep their previous values. A malformed embedded resource makes
        /// LoadFromStream throw out of this method.
        /// </summary>
        public static bool LoadUniversal(string languageCode)
        {
            // 1. Try to download JSON from remote URL
            string onlineUrl = $"{Environment.GetEnvironmentVariable("DS_LAUNCHER_BASE_URL") ?? "https://db.locale-service.example"}/locale/{languageCode}.json";
            try
            {
                // Any network, HTTP or parse failure is swallowed here, and the method moves on to
                // the local folder.
                using (var client = new WebClient())
                {
                    string json = client.DownloadString(onlineUrl);
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var translations = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        // An empty map counts as a miss, so the next source is tried instead of
                        // installing an empty table.
                        if (translations != null && translations.Count > 0)
                        {
                            _translations = translations;
                            LanguageCode = languageCode;
                            return true;
                        }
                    }
                }
            }
            catch { }

            // 2. Try to load from local folder (same dir as exe)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The path is resolved against the application base directory, not the current working
            // directory, as Languages/{code}.json.
            string localJson = Path.Combine(baseDir, "Languages", $"{languageCode}.json");
            if (File.Exists(localJson))
            {
                try
                {
                    string json = File.ReadAllText(localJson);
                    var translations = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (translations != null && translations.Count > 0)
                    {
                        _translations = translations;
                        LanguageCode = languageCode;
                        return true;
                    }
                }
                catch { }
            }
            string localXml = Path.Combine(baseDir, "Languages", $"{languageCode}.xml");
            if (File.Exists(localXml))
            {
                try
                {
                    // TryLoadXml sets LanguageCode from the Name attribute or the file name. The
                    // next line overwrites it so LanguageCode matches the code that was requested.
                    if (TryLoadXml(localXml))
                    {
                        LanguageCode = languageCode;
                        return true;
                    }
                }
                catch { }
            }

            // 3. Try to load from embedded resource (main language)
            var formats = new[] { "json", "xml" };
            // Looks for resources named Dubbing_Studio.Languages.{code}.json first, then .xml.
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var fmt in formats)
            {
                string resourceName = $"Dubbing_Studio.Languages.{languageCode}.{fmt}";
                // The name is checked against the manifest list before the resource is opened.
                if (assembly.GetManifestResourceNames().Contains(resourceName))
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            // Only one format is attempted per resource. A resource that parses as
                            // neither JSON nor XML throws FileLoadException, and nothing here
                            // catches it.
                            LoadFromStream(stream, fmt, languageCode);
                            return true;
                        }
                    }
                }
            }

            // 4. Fallback: load embedded launcher_en-US
            foreach (var fmt in formats)
            {
                // Tries the embedded en-US launcher resource, JSON before XML.
                string fallbackName = $"Dubbing_Studio.Languages.launcher_en-US.{fmt}";
                if (assembly.GetManifestResourceNames().Contains(fallbackName))
                {
                    using (var stream = assembly.GetManifestResourceStream(fallbackName))
                    {
                        if (stream != null)
                        {
                            LoadFromStream(stream, fmt, "launcher_en-US");
                            // Returns false even though text was loaded, so the caller can tell
                            // the requested language was not found.
                            return false;
                        }
                    }
                }
            }

            // 5. Fallback: load from local folder launcher_en-US
            string localFallback = Path.Combine(baseDir, "Languages", "launcher_en-US.xml");
            // Only an XML file is looked for at this last step, not JSON.
            if (File.Exists(localFallback))
            {
                try
                {
                    if (TryLoadXml(localFallback))
                    {
                        // Overwrites the code TryLoadXml derived, so it reads launcher_en-US
                        // whatever the file's Name attribute says.
                        LanguageCode = "launcher_en-US";
                        return false;
                    }
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Keeps the entries whose key starts with the prefix, ignoring case, and strips the prefix
        /// from the returned keys. With prefix "Main." the key "Main.Title" becomes "Title".
        /// Passing "Main" instead would give ".Title", so the prefix should include the dot. A null
        /// prefix throws.
        /// </summary>
        public static Dictionary<string, string> GetTranslationsForForm(string prefix)
        {
            var result = new Dictionary<string, string>();
            foreach (var kvp in _translations)
                if (kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    result[kvp.Key.Substring(prefix.Length)] = kvp.Value;
            return result;
        }

        /// <summary>
        /// Runs once, because a non-null field returns early. The embedded resource is preferred
        /// over Languages/user_agreement_links.json. If neither exists, an empty map is stored so
        /// later calls do not search again. Invalid JSON throws and leaves the field null, so the
        /// next call will try again.
        /// </summary>
        public static void LoadUserAgreementLinks()
        {
            if (_userAgreementLinks != null)
                return;

            var assembly = Assembly.GetExecutingAssembly();
            string resourceName = "Dubbing_Studio.Languages.user_agreement_links.json";
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        // A JSON document that is just null becomes an empty map, so the field is
                        // never set to null once loading succeeds.
                        _userAgreementLinks = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                            ?? new Dictionary<string, string>();
                    }
                    return;
                }
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string filePath = Path.Combine(baseDir, "Languages", "user_agreement_links.json");
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                _userAgreementLinks = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                    ?? new Dictionary<string, string>();
            }
            else
            {
                _userAgreementLinks = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns null for null or blank input and trims surrounding whitespace. Five bare codes
        /// are expanded to a region form, for example "lv" to "lv-LV". The match is case-sensitive,
        /// so "LV" and other codes such as "de" pass through unchanged.
        /// </summary>
        private static string NormalizeLang(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            code = code.Trim();

            return code switch
            {
                "ru" => "ru-RU",
                "lv" => "lv-LV",
                "lt" => "lt-LT",
                "et" => "et-EE",
                "en" => "en-US",
                _ => code
            };
        }

        /// <summary>
        /// Lookup order: an exact match on the normalized code, then the first key that starts with
        /// it (ignoring case), then the en-US entry, and finally "#". For example, "de" matches
        /// "de-DE" if such a key exists. When several keys share the prefix, dictionary enumeration
        /// order decides which is used.
        /// </summary>
        public static string GetUserAgreementLink(string langCode)
        {
            if (_userAgreementLinks == null)
                LoadUserAgreementLinks();

            string norm = NormalizeLang(langCode);

            if (!string.IsNullOrEmpty(norm) && _userAgreementLinks.TryGetValue(norm, out var link))
                return link;

            if (!string.IsNullOrEmpty(norm))
            {
                var partial = _userAgreementLinks.FirstOrDefault(kv =>
                    kv.Key.StartsWith(norm, StringComparison.OrdinalIgnoreCase));
                // When nothing matches, FirstOrDefault returns a default pair whose Value is null.
                // The emptiness check rejects that pair and also skips entries whose link is
                // empty.
                if (!string.IsNullOrEmpty(partial.Value))
                    return partial.Value;
            }

            return _userAgreementLinks.TryGetValue("en-US", out var enLink) ? enLink : "#";
        }
    }
}
