/*
 * Reads the file-moving service's settings from the parsed configuration sections.
 * GetServiceSection picks out the named section and throws if it is absent. GetRulesCollectionName
 * reads the Mongo rules collection name from a section and falls back to a fixed default;
 * MongoDatabaseClient.ConnectToDatabase calls it on the section it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileMoving
{
    internal static class ConfigurationHelper
    {
        public static readonly string FileMovingServiceConfigurationDirectory = Path.Combine(SkylinePathConstants.DataDirectory, "FileMoving");
        public static readonly string MongoRulesCollectionName = "Mongo.RulesCollection";
        public static readonly string DefaultMongoRulesCollectionName = "nifilemoving";

        public static Dictionary<string, string> GetServiceSection(List<SectionKeyValues> configSections, string serviceName)
        {
            var serviceSection = ConfigurationManagerService.GetSection(configSections, serviceName);
            // A missing section is an error rather than an empty dictionary, so callers cannot go
            // on silently using defaults for every setting.
            if (serviceSection == null)
            {
                throw new ArgumentException("Section " + serviceName + " not found in configuration sections", "serviceName");
            }
            return serviceSection;
        }

        public static string GetRulesCollectionName(Dictionary<string, string> serviceSection)
        {
            // When the "Mongo.RulesCollection" key is absent, the default is passed to GetValue,
            // so the collection name comes out as "nifilemoving".
            return ConfigurationManagerService.GetValue(serviceSection, MongoRulesCollectionName, DefaultMongoRulesCollectionName);
        }
    }
}
