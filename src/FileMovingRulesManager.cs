/*
 * Handles create, update, list, delete and enable/disable requests for file-moving rules kept
 * through a database client, and lists the root destination paths a rule may target. Each request
 * method first checks the caller's policies for the view or modify action and, if it is missing,
 * returns an Unauthorized error without reaching storage. Otherwise it builds or queries rule
 * models and turns known exception types into typed error codes returned in the response rather
 * than thrown. Create and update both resolve the rule's root destination path and validate the
 * relative path template against it before writing, and TrySetConfiguration connects the database
 * client from the service's configuration section.
 */
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.FileMoving.FileMovingRulesManagementMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.Auth;
using System;
using System.Collections.Generic;
using System.Linq;
using ITraceLogger = NationalInstruments.Skyline.MessageBus.Interfaces.ITraceLogger;
using KeyNotFoundException = System.Collections.Generic.KeyNotFoundException;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileMovingRulesManager : IFileMovingRulesManager
    {
        /// <summary>
        /// Page size used when a list request asks for Take 0, so such a request returns at most
        /// 1000 rules.
        /// </summary>
        private const int ListRulesDefaultTake = 1000;

        private readonly IDatabaseClient _databaseClient;

        private readonly IRootDestinationPathsManager _rootDestinationPathsManager;
        private readonly ITraceLogger _traceLogger;

        private readonly TracePoint _fileMovingRulesManagerTracePoint;

        #region Authorization

        /// <summary>
        /// Action checked through PolicyEvaluator.HasAction for create, update, delete and
        /// set-status requests.
        /// </summary>
        private const string ModifyPrivilege = "filemoving:Modify";

        /// <summary>
        /// Action checked for listing rules and listing allowed root destination paths.
        /// </summary>
        private const string ViewPrivilege = "filemoving:View";

        #endregion

        public FileMovingRulesManager(IDatabaseClient databaseClient,
            IRootDestinationPathsManager rootDestinationPathsManager, ITraceLogger traceLogger)
        {
            _databaseClient = databaseClient;
            _traceLogger = traceLogger;
            // Unauthorized attempts are written through this trace point with Log, while failures
            // go through Error.
            _fileMovingRulesManagerTracePoint = _traceLogger.MakeTracePoint("FileMovingRulesManager");
            _rootDestinationPathsManager = rootDestinationPathsManager;
        }

        /// <summary>
        /// Connects the database client with the FileMoving configuration section and returns
        /// whatever ConnectToDatabase returns. Known failures become errors instead of exceptions:
        /// ArgumentException means invalid configuration, TimeoutException an authentication error,
        /// MongoException an initialization failure, and RootDestinationPathsConfigurationException
        /// an invalid root destination paths setup.
        /// </summary>
        public Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            try
            {
                var fileMovingServiceConfigurationSection = ConfigurationHelper.GetServiceSection(sections, FileMovingService.Name);
                return _databaseClient.ConnectToDatabase(fileMovingServiceConfigurationSection);
            }
            catch (ArgumentException e)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceInvalidConfiguration.Message,
                    e);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidConfiguration);
            }
            catch (TimeoutException e)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceAuthenticationError.Message,
                    e);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceAuthenticationError);
            }
            catch (MongoDB.Driver.MongoException e)
            {
                _traceLogger.Error("{0} {1}", FileMovingServiceErrorCodes.FileMovingServiceInitializationFailed.Message,
                    e);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInitializationFailed);
            }
            catch (RootDestinationPathsConfigurationException e)
            {
                // Logs the message and inner exception of the paths exception rather than the
                // whole exception object.
                _traceLogger.Error("{0} {1}", e.Message, e.InnerException);
                return new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration);
            }
        }

        /// <summary>
        /// Builds a rule from the request, validates its path against the chosen root, inserts it
        /// and returns the stored rule; failures are returned as an error in the response.
        /// </summary>
        public FileMovingRuleCreateResponse CreateRuleRequest(FileMovingRuleCreateRequest request)
        {
            try
            {
                // Auth check
                if (!PolicyEvaluator.HasAction(ModifyPrivilege, request.AuthResult.Policies))
                {
                    var error = new Error(WebServicesErrorCodes.Unauthorized);
                    _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to create rule " + request.RuleName);
                    return new FileMovingRuleCreateResponse(request, error);
                }

                // A fresh ObjectId is generated here, so the new rule's id comes from this call
                // and is returned to the caller in the response.
                var model = new FileMovingRuleModel(MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                    request.RuleName,
                    request.RuleMatchingMetadata,
                    request.RootDestinationPathId,
                    request.DestinationPathRelativeToRoot,
                    request.FileExistsConflictResolutionOption,
                    request.DeleteOriginal,
                    request.ReplaceInvalidChars,
                    request.Enabled);

                // The root is looked up and the template validated before InsertRule, so a rule
                // whose template fails validation is never stored; that failure surfaces as
                // InvalidDestinationPathException and maps to the invalid destination path error.
                var rootDestinationPath = _rootDestinationPathsManager.Get(request.RootDestinationPathId);

                model.ValidateRelativePathTemplate(rootDestinationPath);

                _databaseClient.InsertRule(model);

                return new FileMovingRuleCreateResponse(request, model.ToFileMovingRule());
            }
            catch (InvalidObjectIdException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidIdFormat, e.ObjectId);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleCreateResponse(request, error);
            }
            catch (InvalidDestinationPathException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidDestinationPath);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleCreateResponse(request, error);
            }
            catch (Exception e) when (e is SkylineException || e is MongoDB.Driver.MongoException || e is KeyNotFoundException || e is SystemException)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInsertionFailed);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleCreateResponse(request, error);
            }
        }

        /// <summary>
        /// Rebuilds the full rule from the request under request.Id and replaces the stored rule
        /// with it, so every field of the stored rule takes the request's value rather than being
        /// merged with the old one.
        /// </summary>
        public FileMovingRuleUpdateResponse UpdateRuleRequest(FileMovingRuleUpdateRequest request)
        {
            try
            {
                // Auth check
                if (!PolicyEvaluator.HasAction(ModifyPrivilege, request.AuthResult.Policies))
                {
                    var error = new Error(WebServicesErrorCodes.Unauthorized);
                    _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to update rule " + request.RuleName);
                    return new FileMovingRuleUpdateResponse(request, error);
                }

                var model = new FileMovingRuleModel(request.Id,
                    request.RuleName,
                    request.RuleMatchingMetadata,
                    request.RootDestinationPathId,
                    request.DestinationPathRelativeToRoot,
                    request.FileExistsConflictResolutionOption,
                    request.DeleteOriginal,
                    request.ReplaceInvalidChars,
                    request.Enabled);

                var rootDestinationPath = _rootDestinationPathsManager.Get(request.RootDestinationPathId);

                // Validation runs before Replace, so a rule whose template fails validation leaves
                // the stored rule unchanged.
                model.ValidateRelativePathTemplate(rootDestinationPath);

                _databaseClient.Replace(request.Id, model);

                return new FileMovingRuleUpdateResponse(request, model.ToFileMovingRule());
            }
            catch (InvalidObjectIdException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidIdFormat, e.ObjectId);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleUpdateResponse(request, error);
            }
            catch (InvalidDestinationPathException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidDestinationPath);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleUpdateResponse(request, error);
            }
            catch(Exception e) when (e is SkylineException || e is MongoDB.Driver.MongoException || e is SystemException)
            {
                // The update-failed error carries the request id so the caller can tell which rule
                // failed.
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceUpdateFailed, request.Id);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleUpdateResponse(request, error);
            }
        }

        public FileMovingRuleListRulesResponse ListRulesRequest(FileMovingRuleListRulesRequest request)
        {
            try
            {
                // Auth check
                if (!PolicyEvaluator.HasAction(ViewPrivilege, request.AuthResult.Policies))
                {
                    var error = new Error(WebServicesErrorCodes.Unauthorized);
                    _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to list rules");
                    return new FileMovingRuleListRulesResponse(request, error);
                }

                // Only 0 is swapped for the default; any other value, e.g. Take 50, is passed to
                // the database unchanged.
                var take = request.Take == 0 ? ListRulesDefaultTake : request.Take;

                var rules = _databaseClient.ListRules(request.Ids, request.OrderBy, request.OrderByDescending, take, request.Skip);

                // The count sent with the page is the number of rules returned by this query, e.g.
                // 1000 when a full default page comes back, not a count of all stored rules.
                return new FileMovingRuleListRulesResponse(request, rules.Select(t => t.ToFileMovingRule())
                    .ToList(), rules.Count());
            }
            catch (InvalidObjectIdException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidIdFormat, e.ObjectId);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleListRulesResponse(request, error);
            }
            catch (Exception e) when (e is SkylineException || e is MongoDB.Driver.MongoException)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceListFailed);
                _traceLogger.Error("{0} {1}", error, e);
                return new FileMovingRuleListRulesResponse(request, error);
            }
        }

        /// <summary>
        /// Returns null when every id was deleted, otherwise the error describing why not.
        /// </summary>
        public Error? DeleteRuleRequest(FileMovingRuleDeleteRoutedMessage request)
        {
            try
            {
                // Auth check
                if (!PolicyEvaluator.HasAction(ModifyPrivilege, request.AuthResult.Policies))
                {
                    var error = new Error(WebServicesErrorCodes.Unauthorized);
                    _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to delete rule");
                    return error;
                }

                // A null or empty id list throws InvalidObjectIdException, which the handler below
                // turns into an invalid id format error.
                VerifyIdListNotEmpty(request.Ids);

                long deletedListCount = _databaseClient.DeleteRules(request.Ids);

                // The database's deleted count must equal the number of ids sent; e.g. 3 ids with
                // 2 deleted yields the partial-deletion error even though two rules are gone.
                if (deletedListCount != request.Ids.Count)
                {
                    var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceDeleteCompletedPartially);
                    _traceLogger.Error(error);
                    return error;
                }

                return null;
            }
            catch (InvalidObjectIdException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidIdFormat, e.ObjectId);
                _traceLogger.Error("{0} {1}", error, e.ToString());
                return error;
            }
            catch (Exception e) when (e is SkylineException || e is MongoDB.Driver.MongoException)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceDeleteFailed);
                _traceLogger.Error("{0} {1}", error, e.ToString());
                return error;
            }
        }

        /// <summary>
        /// Has no try block, so any exception from the root destination paths manager propagates to
        /// the caller.
        /// </summary>
        public FileMovingRuleGetAllowedRootDestinationPathsResponse GetAllowedRootDestinationPathsRequest(
            FileMovingRuleGetAllowedRootDestinationPathsRequest request)
        {
            // Auth check
            if (!PolicyEvaluator.HasAction(ViewPrivilege, request.AuthResult.Policies))
            {
                var error = new Error(WebServicesErrorCodes.Unauthorized);
                _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to get allowed root destination paths");
                return new FileMovingRuleGetAllowedRootDestinationPathsResponse(request, error);
            }

            // Every configured root path is converted to the message form sent back to the client.
            var paths = _rootDestinationPathsManager.GetAllRootDestinationPaths().ToList()
                .ConvertAll(path => path.ToFileMovingRootDestinationPath());
            return new FileMovingRuleGetAllowedRootDestinationPathsResponse(request, paths);
        }

        /// <summary>
        /// Sets the status of the listed rules, returning null on full success and an error
        /// otherwise, following the same flow as DeleteRuleRequest.
        /// </summary>
        public Error? SetRulesStatusRequest(FileMovingRuleSetStatusRoutedMessage request)
        {
            try
            {
                // Auth check
                if (!PolicyEvaluator.HasAction(ModifyPrivilege, request.AuthResult.Policies))
                {
                    var error = new Error(WebServicesErrorCodes.Unauthorized);
                    _traceLogger.Log(_fileMovingRulesManagerTracePoint, "Unauthorized to set rules status");
                    return error;
                }

                VerifyIdListNotEmpty(request.Ids);

                long modifiedCount = _databaseClient.SetRulesStatus(request.Ids, request.Status);

                // As with delete, a modified count that differs from the number of ids, e.g. 1 of
                // 2, is reported as partial completion.
                if (modifiedCount != request.Ids.Count)
                {
                    var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceSetRulesStatusCompletedPartially);
                    _traceLogger.Error(error);
                    return error;
                }

                return null;
            }
            catch (InvalidObjectIdException e)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceInvalidIdFormat, e.ObjectId);
                _traceLogger.Error("{0} {1}", error, e.ToString());
                return error;
            }
            catch (Exception e) when (e is SkylineException || e is MongoDB.Driver.MongoException)
            {
                var error = new Error(FileMovingServiceErrorCodes.FileMovingServiceSetRulesStatusFailed);
                _traceLogger.Error("{0} {1}", error, e.ToString());
                return error;
            }
        }

        /// <summary>
        /// Throwing rather than returning lets each caller reuse its InvalidObjectIdException
        /// handler for the empty-list case.
        /// </summary>
        private void VerifyIdListNotEmpty(List<string> ids)
        {
            if (ids == null || !ids.Any())
            {
                throw new InvalidObjectIdException("No id provided.");
            }
        }
    }
}
