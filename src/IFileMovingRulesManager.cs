/*
 * Contract for rule management requests: configuration, creating, updating and listing rules,
 * deleting them, setting their status, and reporting the allowed root destination paths. Requests
 * that return data get a matching response type. Delete and status changes arrive as routed
 * messages and report only an Error.
 */
using NationalInstruments.Skyline.FileMoving.FileMovingRulesManagementMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving
{
    internal interface IFileMovingRulesManager
    {
        Error TrySetConfiguration(List<SectionKeyValues> sections);

        FileMovingRuleCreateResponse CreateRuleRequest(FileMovingRuleCreateRequest request);

        FileMovingRuleUpdateResponse UpdateRuleRequest(FileMovingRuleUpdateRequest request);

        FileMovingRuleListRulesResponse ListRulesRequest(FileMovingRuleListRulesRequest request);

        Error DeleteRuleRequest(FileMovingRuleDeleteRoutedMessage request);

        FileMovingRuleGetAllowedRootDestinationPathsResponse GetAllowedRootDestinationPathsRequest(FileMovingRuleGetAllowedRootDestinationPathsRequest request);

        Error SetRulesStatusRequest(FileMovingRuleSetStatusRoutedMessage request);
    }
}
