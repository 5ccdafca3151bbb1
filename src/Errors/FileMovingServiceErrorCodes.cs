/*
 * Registers the file moving service's error codes once, as static readonly fields, each under the
 * "FileMoving" category with its own name and a message shown to users. FileMovingHelper wraps a
 * code in a new Error and also logs the code's Message, so this text appears both in replies and
 * in the trace log. The InvalidIdFormat message has a {0} placeholder for the rejected id.
 */
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileMoving.Errors
{
    public static class FileMovingServiceErrorCodes
    {
        /// <summary>
        /// FileMovingHelper returns this when reading the configuration section or connecting
        /// throws an ArgumentException.
        /// </summary>
        public static readonly ErrorCode FileMovingServiceInvalidConfiguration = ErrorCode
            .Register("FileMoving", "InvalidConfiguration", "The provided configuration is invalid. " +
            "Please check FileMoving.json in the Config directory.");

        /// <summary>
        /// FileMovingHelper reports a TimeoutException during connection as this authentication
        /// failure.
        /// </summary>
        public static readonly ErrorCode FileMovingServiceAuthenticationError = ErrorCode
            .Register("FileMoving", "AuthenticationFailed", "Unable to authenticate connection to the database. " +
            "Please check FileMoving.json in the Config directory.");

        public static readonly ErrorCode FileMovingServiceInvalidIdFormat = ErrorCode
            .Register("FileMoving", "InvalidIdFormat", "Invalid id format: '{0}'.");

        public static readonly ErrorCode FileMovingServiceInsertionFailed = ErrorCode
            .Register("FileMoving", "InsertRuleFailed", "Cannot insert rule in the database. See log for more details.");

        public static readonly ErrorCode FileMovingServiceUpdateFailed = ErrorCode
            .Register("FileMoving", "UpdateRuleFailed", "Cannot update rule in the database. See log for more details.");

        public static readonly ErrorCode FileMovingServiceListFailed = ErrorCode
            .Register("FileMoving", "ListRulesFailed", "Cannot retrieve rules from the database. See log for more details.");

        public static readonly ErrorCode FileMovingServiceDeleteFailed = ErrorCode
            .Register("FileMoving", "DeleteRulesFailed", "Cannot delete rules from the database. See log for more details.");

        /// <summary>
        /// Reports that a bulk delete removed fewer rules than were requested, unlike DeleteFailed,
        /// which reports that the delete could not be done at all.
        /// </summary>
        public static readonly ErrorCode FileMovingServiceDeleteCompletedPartially = ErrorCode
           .Register("FileMoving", "DeleteRulesCompletedPartially", "Not all the specified rules could be deleted from the database. Some of them might have already been deleted before. See log for more details.");

        public static readonly ErrorCode FileMovingServiceInvalidDestinationPath = ErrorCode
            .Register("FileMoving", "InvalidDestinationPath",
            "The provided destination path is invalid. The relative path must be under one of the allowed root destination paths.");

        /// <summary>
        /// Returned when a RootDestinationPathsConfigurationException escapes configuration, after
        /// that exception's own message and inner exception are logged.
        /// </summary>
        public static readonly ErrorCode FileMovingServiceInvalidRootDestinationPathsConfiguration = ErrorCode
            .Register("FileMoving", "InvalidRootDestinationPathsConfiguration", "Allowed root destination paths are invalid or missing. See log for more details.");

        /// <summary>
        /// Used for any other MongoException raised while configuring.
        /// </summary>
        public static readonly ErrorCode FileMovingServiceInitializationFailed = ErrorCode
            .Register("FileMoving", "ServiceInitializationFailed", "The file moving service failed to initialize. See log for more details.");

        public static readonly ErrorCode FileMovingServiceSetRulesStatusCompletedPartially = ErrorCode
           .Register("FileMoving", "SetRulesStatusCompletedPartially", "Not all the specified rules from the database could be updated with the specified status. See log for more details.");

        public static readonly ErrorCode FileMovingServiceSetRulesStatusFailed = ErrorCode
            .Register("FileMoving", "SetRulesStatusFailed", "Cannot set the status for the given rules. See log for more details.");
    }
}
