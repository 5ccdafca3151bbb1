/*
 * Handles two things: configuring the database client and acting on a newly available file.
 * TrySetConfiguration takes the "FileMoving" section, connects, and turns known exception types
 * into registered Error values after logging them. FileAvailable loads the enabled rules and the
 * allowed root paths, has RulesEngine build one FileAction, and runs it through a
 * FileActionExecutor whose messages it returns. Successes and errors from both stages go to the
 * trace log, not to the caller.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileMovingHelper : IFileMovingHelper
    {
        private IDatabaseClient _databaseClient;
        private IRootDestinationPathsManager _rootDestinationPathsManager;
        private IFileSystem _fileSystem;
        private ITraceLogger _traceLogger;

        /// <summary>
        /// Trace point for per-rule success messages and the S3 notice; the constructor creates it
        /// once from the logger.
        /// </summary>
        TracePoint _traceRuleExecutionInfo;

        public FileMovingHelper(IDatabaseClient databaseClient,
            IRootDestinationPathsManager rootDestinationPathsManager,
            IFileSystem fileSystem,
            ITraceLogger traceLogger)
        {
            _databaseClient = databaseClient;
            _fileSystem = fileSystem;
            _traceLogger = traceLogger;
            _rootDestinationPathsManager = rootDestinationPathsManager;

            _traceRuleExecutionInfo = _traceLogger.MakeTracePoint("RuleExecutionInfo");
        }

        /// <summary>
        /// On success, returns whatever ConnectToDatabase returns. Each catch logs the code's
        /// message with the exception and returns a new Error for that code. Exception types not
        /// listed here reach the caller.
        /// </summary>
        public Error TrySetConfiguration(List<SkylineMessageLibrary.ConfigurationMessages.SectionKeyValues> sections)
        {
            try
            {
                Dictionary<string, string> config = ConfigurationHelper.GetServiceSection(sections, "FileMoving");

                return _databaseClient.ConnectToDatabase(config);
            }
            catch (ArgumentException argumentException)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceInvalidConfiguration.Message, argumentException);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidConfiguration);
            }
            catch (TimeoutException timeoutException)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceAuthenticationError.Message, timeoutException);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceAuthenticationError);
            }
            catch (MongoException mongoException)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceInitializationFailed.Message, mongoException);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInitializationFailed);
            }
            catch (RootDestinationPathsConfigurationException rootDestinationPathsConfigurationException)
            {
                // Logs the exception's own message and its inner exception rather than the
                // exception itself, so the outer stack trace is not written.
                _traceLogger.Error("{0} {1}", rootDestinationPathsConfigurationException.Message, rootDestinationPathsConfigurationException.InnerException);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration);
            }
        }

        /// <summary>
        /// Returns an empty sequence when the path is missing or when a SkylineException or
        /// MongoException is caught; other exceptions propagate.
        /// </summary>
        public IEnumerable<RoutedMessage> FileAvailable(FileAvailableBroadcast message, FileGetServerPathResponse response)
        {
            IEnumerable<RoutedMessage> outgoingRoutedMessageList = new List<RoutedMessage>();

            string filePath = response.Path;

            // A null Path means the server path lookup failed. No rule can be matched without it,
            // so the file is skipped.
            if (filePath == null)
            {
                _traceLogger.Error("Failed to obtain the server file path for the following file id: {0}", message.Metadata.Id);
                return outgoingRoutedMessageList;
            }

            try
            {
                IEnumerable<FileMovingRuleModel> rules = _databaseClient.GetEnabledRules();
                IEnumerable<FileMovingRootDestinationPathModel> allowedRootDestinationPaths = _rootDestinationPathsManager.GetAllRootDestinationPaths();

                RulesEngine rulesEngine = new RulesEngine();
                FileAction fileAction = rulesEngine.ApplyRulesOnFile(rules, filePath, message.Metadata, allowedRootDestinationPaths);
                FileActionExecutor fileActionExecutor = new FileActionExecutor(_fileSystem);

                // For files stored in Amazon S3, rules are still matched, but Execute is skipped
                // and the returned sequence stays empty.
                if (!fileAction.SourcePath.StartsWith("s3://"))
                {
                    outgoingRoutedMessageList = outgoingRoutedMessageList.Concat(fileActionExecutor.Execute(fileAction));
                }
                else
                {
                    _traceLogger.Log(_traceRuleExecutionInfo, "File moving rules are disabled when file storage is Amazon S3.");
                }

                // Logging runs after execution so that the executor's results and the rules
                // engine's per-rule failures are both reported. Union also drops repeated
                // exception objects.
                fileActionExecutor.SuccessfullyExecutedActions.ToList().ForEach(m => _traceLogger.Log(_traceRuleExecutionInfo, m));
                fileActionExecutor.Errors.Union(rulesEngine.Errors).ToList().ForEach(e => _traceLogger.Error("File moving handler failed with exception: " + e));
            }
            catch (Exception e) when (e is SkylineException || e is MongoException)
            {
                // The when filter lets other exception types propagate. These two are only logged,
                // and outgoingRoutedMessageList is returned as it stands at that point.
                _traceLogger.Error("File moving handler failed with exception: {0}", e);
            }

            return outgoingRoutedMessageList;
        }
    }
}
