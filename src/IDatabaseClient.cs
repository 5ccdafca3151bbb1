using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.MessageBus;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving
{
    /// <summary>
    /// Storage for file moving rules. The file moving helper only reads enabled rules through
    /// GetEnabledRules; the other members serve rule management.
    /// </summary>
    public interface IDatabaseClient
    {
        /// <summary>
        /// Connects to the database based on the provided configuration. Creates the database if it does not exist.
        /// </summary>
        Error ConnectToDatabase(Dictionary<string, string> section);

        /// <summary>
        /// Performs a request on the database to delete the provided rules
        /// </summary>
        /// <returns>Number of deleted rules</returns>
        long DeleteRules(IEnumerable<string> ids);

        /// <summary>
        /// Retrieves rules from the database based on information received from UI.
        /// </summary>
        IEnumerable<FileMovingRuleModel> ListRules(IEnumerable<string> ids, string orderBy, bool orderDescending, int take, int skip);

        /// <summary>
        /// Retrieves all the rules from the database for integration tests.
        /// </summary>
        IEnumerable<FileMovingRuleModel> GetAllRules();

        /// <summary>
        /// Retrieves all the enabled rules from the database.
        /// </summary>
        IEnumerable<FileMovingRuleModel> GetEnabledRules();

        /// <summary>
        /// Adds a rule to the collection in the database.
        /// </summary>
        /// <param name="rule">Rule to be inserted</param>
        void InsertRule(FileMovingRuleModel rule);

        /// <summary>
        /// Replaces a rule for the given provided id in the document db with the new rule
        /// </summary>
        void Replace(string id, FileMovingRuleModel newRule);

        /// <summary>
        /// Performs a request on the database to set the status of the given rules to the given status
        /// </summary>
        /// <returns>Number of updated rules</returns>
        long SetRulesStatus(List<string> ids, bool status);
    }
}
