/*
 * Runs the FileMoving service on the message bus: it reacts to file-available broadcasts by asking
 * the file ingestion service for the file's server path and publishing the routed messages the
 * helper builds from it. Configuration reads a whitelisted API key, creates the user services
 * facade, and builds the helper over a Mongo database client, the file system and a root
 * destination paths watcher on the configuration directory, then lets the helper connect. Outgoing
 * requests and routed messages carry a session key obtained from the whitelisted API key with
 * file:* rights.
 */
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.Shared.Helper;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using NationalInstruments.Skyline.FileMoving.Errors;
using System.ComponentModel.Composition;
using System.Threading;

namespace NationalInstruments.Skyline.FileMoving
{
    /// <summary>
    /// Exported through MEF as a ManagedServiceBase, tagged with the service name and the option
    /// -fm.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-fm")]
    public class FileMovingService : ManagedServiceBase
    {
        public const string Name = "FileMoving";
        // Created at service configuration time.
        private IFileMovingHelper _fileMovingHelper;

        private IUserServicesFacade _userServicesFacade;
        private string _whitelistedApiKey;

        /// <summary>
        /// Requests configuration, limits it to the FileMoving section, and gives the work
        /// subscriber an API-key auth handler.
        /// </summary>
        private static ManagedServiceBuilder? GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name)
            {
                NoConfigurationRequest = false,
                ConfigurationSections = new List<string> { Name },
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler =
                        traceLoggerProvider => new ApiKeyAuthHandler(traceLoggerProvider)
                }
            };
        }

        [ImportingConstructor]
        public FileMovingService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            // The callback is registered before Initialize runs.
            RegisterWorkSubscriberCallback(typeof(FileAvailableBroadcast), OnFileAvailable);
            Initialize();
        }

        protected override Error? TrySetConfiguration(List<SectionKeyValues> sections)
        {
            var fileMovingServiceConfigurationSection = ConfigurationHelper.GetServiceSection(sections, Name);
            // Null when the section has no WhitelistedApiKey entry.
            _whitelistedApiKey = ConfigurationManagerService.GetValue(fileMovingServiceConfigurationSection,
                "WhitelistedApiKey", null);

            var userServicesFacadeFactory = new UserServicesFacadeFactory(TraceLogger);
            _userServicesFacade = userServicesFacadeFactory.Create();

            try
            {
                var databaseClient = new MongoDatabaseClient(TraceLogger);
                var fileSystem = new FileSystemImplementation();
                var fileSystemRootDestinationPathsWatcher =
                    new FileSystemRootDestinationPathsWatcher(ConfigurationHelper.FileMovingServiceConfigurationDirectory, TraceLogger);

                _fileMovingHelper = new FileMovingHelper(databaseClient,
                                new RootDestinationPathsManager(fileSystemRootDestinationPathsWatcher),
                                fileSystem,
                                TraceLogger);

                // Returns the helper's configuration result; only a
                // RootDestinationPathsConfigurationException raised while building the pieces is
                // turned into an error here, and other exceptions propagate.
                return _fileMovingHelper.TrySetConfiguration(sections);
            }
            catch(RootDestinationPathsConfigurationException e)
            {
                TraceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration.Message, e);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration);
            }
        }

        private void OnFileAvailable(GenericMessage message)
        {
            FileAvailableBroadcast fileAvailableBroadcast = message.ToFileAvailableBroadcast();
            string messageServiceGroup = fileAvailableBroadcast.Metadata.ServiceGroup;

            // Only broadcasts with no service group or exactly the default group (ordinal,
            // case-sensitive) are handled; all others are ignored without logging.
            if (string.IsNullOrEmpty(messageServiceGroup) || string.Equals(messageServiceGroup, SkylineEnvironmentConstants.DefaultServiceGroupName, StringComparison.Ordinal))
            {
                var fileGetServerPathRequest = new FileGetServerPathRequest(fileAvailableBroadcast.Metadata.Id);

                // A session key is requested for every handled broadcast, granting file:* actions.
                string sessionKey = _userServicesFacade.GetSessionKey(_whitelistedApiKey, GetFileServicePolicies("file:*"));
                fileGetServerPathRequest.Header.ApiKey = sessionKey;

                // If no response arrives, the broadcast is logged and dropped, and no routed
                // messages are published.
                FileGetServerPathResponse? fileGetServerPathResponse = PublishSynchronousMessage(fileGetServerPathRequest)?.ToFileGetServerPathResponse();
                if (fileGetServerPathResponse == null)
                {
                    TraceLogger.Error("File Ingestion Service did not respond to FileGetServerPathRequest");
                    return;
                }

                IEnumerable<RoutedMessage> routedMessages = _fileMovingHelper.FileAvailable(fileAvailableBroadcast, fileGetServerPathResponse);

                foreach (var routedMessage in routedMessages)
                {
                    // Each routed message is sent under the same session key used for the server
                    // path request.
                    routedMessage.Header.ApiKey = sessionKey;
                    PublishRoutedMessage(routedMessage, true);
                }
            }
        }

        /// <summary>
        /// Wraps the given actions in a single policy holding one statement with "*" as its
        /// resource list and "*" as its last argument.
        /// </summary>
        private IEnumerable<AuthPolicy> GetFileServicePolicies(params string[] actions)
        {
            var authStat = new AuthStatement(actions,
                new[]
                {
                    "*"
                }, "*");
            return new[] { new AuthPolicy(authStat.ToEnumerable()) };
        }
    }
}
