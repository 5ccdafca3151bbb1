// Stand-in for the platform's configuration and paths (SkylineUtilities,
// SkylineMessageLibrary.ConfigurationMessages, Shared.Helper). The home folder comes from the
// SKYLINE_HOME environment variable (default: the current directory); it holds Config/, whose
// *.json files each hold sections ({"Section": {"Key": "Value"}}), and Data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class SkylinePathConstants
    {
        public static string HomeDirectory => Environment.GetEnvironmentVariable("SKYLINE_HOME") ?? Directory.GetCurrentDirectory();

        public static string ConfigurationDirectory => Path.Combine(HomeDirectory, "Config");

        public static string DataDirectory => Path.Combine(HomeDirectory, "Data");
    }

    public static class SkylineEnvironmentConstants
    {
        public const string DefaultServiceGroupName = "Default";
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    public class SectionKeyValues
    {
        public string Name { get; set; }

        public Dictionary<string, string> KeyValues { get; set; }
    }

    public static class ConfigurationManagerService
    {
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections?.FirstOrDefault(s => s.Name == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> section, string key, string defaultValue)
        {
            return section.TryGetValue(key, out var value) ? value : defaultValue;
        }

        /// <summary>
        /// Reads the named sections, or all of them for null, from the configuration directory.
        /// </summary>
        public static List<SectionKeyValues> ReadSections(List<string> names)
        {
            var sections = new List<SectionKeyValues>();
            var directory = SkylineUtilities.SkylinePathConstants.ConfigurationDirectory;
            if (!Directory.Exists(directory))
            {
                return sections;
            }
            foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (var section in JObject.Parse(File.ReadAllText(file)).Properties())
                {
                    if (names == null || names.Contains(section.Name))
                    {
                        sections.Add(new SectionKeyValues
                        {
                            Name = section.Name,
                            KeyValues = ((JObject)section.Value).Properties().ToDictionary(p => p.Name, p => p.Value.ToString()),
                        });
                    }
                }
            }
            return sections;
        }
    }
}

namespace NationalInstruments.Skyline.Shared.Helper
{
    public static class EnumerableHelper
    {
        public static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            return new[] { item };
        }
    }
}
