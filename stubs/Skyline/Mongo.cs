// Stand-in for the platform's data store helpers (DataStore.Core and DataStore.Providers.Mongo),
// built on MongoDB.Driver.
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public class InvalidObjectIdException : SkylineException
    {
        public InvalidObjectIdException(string objectId) : base("Invalid object id: " + objectId)
        {
            ObjectId = objectId;
        }

        public string ObjectId { get; }
    }
}

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    public static class MongoHelper
    {
        /// <summary>
        /// No list matches every document; an id that is no ObjectId throws InvalidObjectIdException.
        /// </summary>
        public static FilterDefinition<T> BuildMongoDbIdsFilter<T>(List<string> ids)
        {
            if (ids == null)
            {
                return Builders<T>.Filter.Empty;
            }
            var objectIds = new List<ObjectId>();
            foreach (var id in ids)
            {
                if (!ObjectId.TryParse(id, out var objectId))
                {
                    throw new InvalidObjectIdException(id);
                }
                objectIds.Add(objectId);
            }
            return Builders<T>.Filter.In("_id", objectIds);
        }

        public static SortDefinition<T> BuildMongoDbSortDefinition<T>(string field, bool descending)
        {
            if (string.IsNullOrEmpty(field))
            {
                return null;
            }
            return descending ? Builders<T>.Sort.Descending(field) : Builders<T>.Sort.Ascending(field);
        }
    }

    /// <summary>
    /// Reads "Mongo.ConnectionString" as it is (the server used here takes no credentials, so the
    /// default user and password are not added); "Mongo.Database" names the database.
    /// </summary>
    public class MongoConnectionSettings
    {
        public MongoConnectionSettings(Dictionary<string, string> section, string defaultUser, string defaultPassword, string defaultDatabase, ITraceLogger traceLogger)
        {
            Database = ConfigurationManagerService.GetValue(section, "Mongo.Database", defaultDatabase);
            ConnectionString = ConfigurationManagerService.GetValue(section, "Mongo.ConnectionString", string.Empty);
            if (ConnectionString.Length == 0)
            {
                traceLogger.Error("The configuration section names no MongoDB server.");
            }
        }

        public string ConnectionString { get; }

        public string Database { get; }
    }
}
