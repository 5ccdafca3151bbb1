/*
 * Stores file-moving rules in a MongoDB collection and serves list, insert, replace,
 * enable/disable and delete operations on it. ConnectToDatabase must run first: it builds the
 * connection from the service section, opens the collection named by ConfigurationHelper and sets
 * the collection field that every other method uses. Id filters come from MongoHelper, and
 * ListRules maps an "id" sort key to Mongo's "_id".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileMoving
{
    internal class MongoDatabaseClient : IDatabaseClient
    {
        private const string DefaultMongoUser = "nifilemoving";
        private const string DefaultMongoPassword = "<mongo-password>";
        private const string DefaultMongoDatabase = "nifilemoving";
        private readonly ITraceLogger _traceLogger;
        private IMongoCollection<FileMovingRuleModel> _rulesCollection;
        private string _rulesCollectionName;

        public MongoDatabaseClient(ITraceLogger traceLogger)
        {
            _traceLogger = traceLogger;
        }

        public long DeleteRules(IEnumerable<string> ids)
        {
            var filter = MongoHelper.BuildMongoDbIdsFilter<FileMovingRuleModel>(ids.ToList());
            // Returns the number of documents removed; ids that match nothing add nothing to it.
            return _rulesCollection.DeleteMany(filter).DeletedCount;
        }

        public IEnumerable<FileMovingRuleModel> ListRules(IEnumerable<string> ids, string orderBy, bool orderDescending, int take, int skip)
        {
            FilterDefinition<FileMovingRuleModel> filter = MongoHelper.BuildMongoDbIdsFilter<FileMovingRuleModel>(ids?.ToList());
            var find = _rulesCollection.Find(filter);

            // Rules are keyed by _id in Mongo, so an "id" sort request in any letter case is
            // translated; other names pass through unchanged.
            if (!string.IsNullOrEmpty(orderBy) && orderBy.Equals("id", StringComparison.OrdinalIgnoreCase))
            {
                orderBy = "_id";
            }

            SortDefinition<FileMovingRuleModel> sort = MongoHelper.BuildMongoDbSortDefinition<FileMovingRuleModel>(
                orderBy,
                orderDescending);
            if (sort != null)
            {
                find.Sort(sort);
            }

            // Skip is applied before Limit: with skip 20 and take 10, the third page of ten rules
            // comes back in the chosen order.
            return find.Skip(skip).Limit(take).ToList();
        }

        public IEnumerable<FileMovingRuleModel> GetAllRules()
        {
            return _rulesCollection.Find(new BsonDocument()).ToList();
        }

        public IEnumerable<FileMovingRuleModel> GetEnabledRules()
        {
            return _rulesCollection.Find(x => x.Enabled).ToList();
        }

        public void InsertRule(FileMovingRuleModel rule)
        {
            _rulesCollection.InsertOne(rule);
        }

        public void Replace(string id, FileMovingRuleModel newRule)
        {
            var filter = MongoHelper.BuildMongoDbIdsFilter<FileMovingRuleModel>(new List<string> { id });
            var result = _rulesCollection.ReplaceOne(filter, newRule);

            // A MatchedCount of 0 means no document has that id, so nothing was replaced.
            if (result.MatchedCount == 0)
            {
                throw new ArgumentException($"Rule with " + id + " does not exist.", id);
            }
        }

        public long SetRulesStatus(List<string> ids, bool status)
        {
            var filter = MongoHelper.BuildMongoDbIdsFilter<FileMovingRuleModel>(ids);
            var update = Builders<FileMovingRuleModel>.Update.Set("enabled", status);
            var result = _rulesCollection.UpdateMany(filter, update);

            // Counts matched documents, so rules already in the requested state are included in
            // the number.
            return result.MatchedCount;
        }

        public Error ConnectToDatabase(Dictionary<string, string> section)
        {
            var connectionSettings = new MongoConnectionSettings(section, DefaultMongoUser, DefaultMongoPassword, DefaultMongoDatabase, _traceLogger);
            // An empty connection string is reported as an Error value rather than an exception; a
            // null return means success.
            if (string.IsNullOrEmpty(connectionSettings.ConnectionString))
            {
                _traceLogger.Error("Invalid database configuration. Please check FileMoving.json in Config directory");
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidConfiguration);
            }

            var database = new MongoClient(connectionSettings.ConnectionString).GetDatabase(connectionSettings.Database);
            _rulesCollectionName = ConfigurationHelper.GetRulesCollectionName(section);
            _rulesCollection = database.GetCollection<FileMovingRuleModel>(_rulesCollectionName);
            // MongoClient connects lazily, so this query forces a round trip and lets connection
            // or permission failures surface from ConnectToDatabase rather than on first use.
            VerifyCollectionAccess(_rulesCollection);
            return null;
        }
        private void VerifyCollectionAccess<TDocument>(IMongoCollection<TDocument> collection)
        {
            var accessFilter = new BsonDocument();
            // The result is discarded; only the round trip to the server matters.
            collection.Find(accessFilter).FirstOrDefault();
        }
    }
}
