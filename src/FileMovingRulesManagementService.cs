/*
 * A message-bus service exposes file-moving rule management, discovered through MEF as a
 * ManagedServiceBase. The constructor registers one callback per request type and then calls
 * Initialize. Each callback converts the incoming GenericMessage to its typed request, hands it to
 * the rules manager, and publishes either the returned response or a generic response built from
 * the returned error. The manager is only assigned in TrySetConfiguration, so the handlers depend
 * on configuration having been applied first.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using NationalInstruments.Skyline.FileMoving.FileMovingRulesManagementMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;

namespace NationalInstruments.Skyline.FileMoving
{
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-fmrm")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1400:Access modifier should be declared", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
    class FileMovingRulesManagementService : ManagedServiceBase
    {
        /// <summary>
        /// This single name serves as the exported ServiceName metadata, the service builder name
        /// and the work subscriber name.
        /// </summary>
        public const string Name = "FileMovingRulesManagement";

        private IFileMovingRulesManager _fileMovingRulesManager;

        private static ManagedServiceBuilder GetServiceBuilder()
        {
            // Work messages reach this service through a subscriber that authenticates them with
            // an ApiKeyAuthHandler.
            return new ManagedServiceBuilder(Name)
            {
                WorkSubscriberBuilder = new MessageSubscriberBuilder(Name)
                {
                    CreateAuthHandler = (ITraceLoggerProvider traceLoggerProvider) => new ApiKeyAuthHandler(traceLoggerProvider),
                },
            };
        }

        [ImportingConstructor]
        public FileMovingRulesManagementService(
    [Import] ManualResetEvent shutdownEvent) : base(GetServiceBuilder(), shutdownEvent)
        {
            // Each message type is routed to exactly one handler. Delete and set-status use
            // routed-message types instead of request types.
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleCreateRequest), OnCreateRuleRequest);
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleUpdateRequest), OnUpdateRuleRequest);
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleListRulesRequest), OnListRulesRequest);
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleDeleteRoutedMessage), OnDeleteRuleRequest);
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleGetAllowedRootDestinationPathsRequest), OnGetAllowedRootDestinationPathsRequest);
            RegisterWorkSubscriberCallback(typeof(FileMovingRuleSetStatusRoutedMessage), OnSetRulesStatusRequest);
            // Called after all callbacks are registered, so no message type is left without a
            // handler once initialization runs.
            Initialize();
        }

        /// <summary>
        /// Every configuration pass builds a new database client, root-path watcher and manager,
        /// and replaces the previous manager. The manager's own TrySetConfiguration result is
        /// returned as this method's error.
        /// </summary>
        protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            try
            {
                var databaseClient = new MongoDatabaseClient(this.TraceLogger);
                var rootDestinationPathsWatcher = new FileSystemRootDestinationPathsWatcher(ConfigurationHelper.FileMovingServiceConfigurationDirectory, this.TraceLogger);
                _fileMovingRulesManager = new FileMovingRulesManager(databaseClient, new RootDestinationPathsManager(rootDestinationPathsWatcher), this.TraceLogger);
                return _fileMovingRulesManager.TrySetConfiguration(sections);
            }
            catch (Errors.RootDestinationPathsConfigurationException e)
            {
                this.TraceLogger.Error("{0} {1}", Errors.FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration.Message, e);
                return new Error(Errors.FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration);
            }
        }

        private void OnCreateRuleRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleCreateRequest();
            var response = _fileMovingRulesManager.CreateRuleRequest(ruleRequest);
            PublishResponse(response);
        }

        private void OnUpdateRuleRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleUpdateRequest();
            var response = _fileMovingRulesManager.UpdateRuleRequest(ruleRequest);
            PublishResponse(response);
        }

        private void OnListRulesRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleListRulesRequest();
            var response = _fileMovingRulesManager.ListRulesRequest(ruleRequest);
            PublishResponse(response);
        }

        private void OnDeleteRuleRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleDeleteRoutedMessage();
            // Delete and set-status produce only an Error, so the reply is a generic response
            // paired with the original request.
            var err = _fileMovingRulesManager.DeleteRuleRequest(ruleRequest);
            PublishGenericResponse(ruleRequest, err);
        }

        private void OnGetAllowedRootDestinationPathsRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleGetAllowedRootDestinationPathsRequest();
            var response = _fileMovingRulesManager.GetAllowedRootDestinationPathsRequest(ruleRequest);
            PublishResponse(response);
        }

        private void OnSetRulesStatusRequest(GenericMessage message)
        {
            var ruleRequest = message.ToFileMovingRuleSetStatusRoutedMessage();
            var err = _fileMovingRulesManager.SetRulesStatusRequest(ruleRequest);
            PublishGenericResponse(ruleRequest, err);
        }
    }
}
