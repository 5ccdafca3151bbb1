/*
 * Declares the bus messages that manage file moving rules: create, update, list, delete, enable or
 * disable, and listing the allowed root destinations. Every request that gets a reply (create,
 * update, list and root-path listing) derives from RequestMessage and has a response class with
 * two constructors, one carrying an Error and one carrying the result with a null error. Delete
 * and status changes derive from RoutedMessage instead. Rule data travels as FileMovingRule and
 * FileMetadataQuery, and the extension class turns a received GenericMessage into the typed
 * message that matches it.
 */
using System.Collections.Generic;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileMoving.FileMovingRulesManagementMessages
{
    /// <summary>
    /// Holds the editable rule fields but no Id, unlike the FileMovingRule returned in the
    /// response.
    /// </summary>
    public class FileMovingRuleCreateRequest : RequestMessage
    {
        public string RuleName { get; set; }

        public FileMetadataQuery RuleMatchingMetadata { get; set; }

        public string RootDestinationPathId { get; set; }

        public string DestinationPathRelativeToRoot { get; set; }

        public FileExistsConflictResolutionOption FileExistsConflictResolutionOption { get; set; }

        public bool DeleteOriginal { get; set; }

        public bool ReplaceInvalidChars { get; set; }

        public bool Enabled { get; set; }
    }

    public class FileMovingRuleCreateResponse : ResponseMessage
    {
        /// <summary>
        /// Failure form: Rule stays null, so a client checks the error before reading Rule.
        /// </summary>
        public FileMovingRuleCreateResponse(FileMovingRuleCreateRequest request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// Success form: passes a null Error to the base class.
        /// </summary>
        public FileMovingRuleCreateResponse(FileMovingRuleCreateRequest request, FileMovingRule rule) : base(request, null)
        {
            Rule = rule;
        }

        public FileMovingRule Rule { get; set; }
    }

    /// <summary>
    /// Replaces the stored rule with the given Id by the values of this request.
    /// </summary>
    public class FileMovingRuleUpdateRequest : FileMovingRuleCreateRequest
    {
        /// <summary>
        /// This Id is the only field added to the inherited create fields, so an update sends the
        /// whole rule and not just the changed values.
        /// </summary>
        public string Id { get; set; }
    }

    public class FileMovingRuleUpdateResponse : ResponseMessage
    {
        public FileMovingRuleUpdateResponse(FileMovingRuleUpdateRequest request, Error error) : base(request, error)
        {
        }

        public FileMovingRuleUpdateResponse(FileMovingRuleUpdateRequest request, FileMovingRule rule) : base(request, null)
        {
            Rule = rule;
        }

        public FileMovingRule Rule { get; set; }
    }

    /// <summary>
    /// Lists the rules with the given Ids, or all rules when Ids is null.
    /// </summary>
    public class FileMovingRuleListRulesRequest : RequestMessage
    {
        public List<string> Ids { get; set; }

        public string OrderBy { get; set; }

        public bool OrderByDescending { get; set; }

        /// <summary>
        /// Take and Skip are plain ints, so if left unset both are 0; how 0 is read is up to the
        /// handler.
        /// </summary>
        public int Take { get; set; }

        public int Skip { get; set; }
    }

    public class FileMovingRuleListRulesResponse : ResponseMessage
    {
        public FileMovingRuleListRulesResponse(FileMovingRuleListRulesRequest request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// The count is passed separately from rules, so TotalCount need not equal rules.Count.
        /// </summary>
        public FileMovingRuleListRulesResponse(FileMovingRuleListRulesRequest request, List<FileMovingRule> rules, int totalCount) : base(request, null)
        {
            Rules = rules;
            TotalCount = totalCount;
        }

        public List<FileMovingRule> Rules { get; set; }

        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Unlike the create, update and list requests, this derives from RoutedMessage and has no
    /// paired response class among these messages.
    /// </summary>
    public class FileMovingRuleDeleteRoutedMessage : RoutedMessage
    {
        public List<string> Ids { get; set; }
    }

    /// <summary>
    /// Has no fields; sending the message is the whole request.
    /// </summary>
    public class FileMovingRuleGetAllowedRootDestinationPathsRequest : RequestMessage
    {
    }

    public class FileMovingRuleGetAllowedRootDestinationPathsResponse : ResponseMessage
    {
        public FileMovingRuleGetAllowedRootDestinationPathsResponse(FileMovingRuleGetAllowedRootDestinationPathsRequest request, Error error) : base(request, error)
        {
        }

        /// <summary>
        /// Success form: each entry carries an Id, a DisplayName and a Path.
        /// </summary>
        public FileMovingRuleGetAllowedRootDestinationPathsResponse(FileMovingRuleGetAllowedRootDestinationPathsRequest request, List<FileMovingRootDestinationPath> rootDestinationPaths) : base(request, null)
        {
            RootDestinationPaths = rootDestinationPaths;
        }

        public List<FileMovingRootDestinationPath> RootDestinationPaths { get; set; }
    }

    /// <summary>
    /// Enables (Status true) or disables the rules with the given Ids.
    /// </summary>
    public class FileMovingRuleSetStatusRoutedMessage : RoutedMessage
    {
        /// <summary>
        /// Like the delete message, this is a RoutedMessage with no paired response class here; one
        /// Status value applies to every listed Id.
        /// </summary>
        public List<string> Ids { get; set; }

        public bool Status { get; set; }
    }

    public static class FileMovingRulesManagementMessageExtensions
    {
        /// <summary>
        /// Each extension only calls ToMessage&lt;T&gt; with its own type. The handler must pick
        /// the extension that matches the message it received, because the type parameter decides
        /// how the body is read.
        /// </summary>
        public static FileMovingRuleCreateRequest ToFileMovingRuleCreateRequest(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleCreateRequest>();
        }

        public static FileMovingRuleUpdateRequest ToFileMovingRuleUpdateRequest(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleUpdateRequest>();
        }

        public static FileMovingRuleListRulesRequest ToFileMovingRuleListRulesRequest(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleListRulesRequest>();
        }

        public static FileMovingRuleDeleteRoutedMessage ToFileMovingRuleDeleteRoutedMessage(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleDeleteRoutedMessage>();
        }

        public static FileMovingRuleGetAllowedRootDestinationPathsRequest ToFileMovingRuleGetAllowedRootDestinationPathsRequest(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleGetAllowedRootDestinationPathsRequest>();
        }

        public static FileMovingRuleSetStatusRoutedMessage ToFileMovingRuleSetStatusRoutedMessage(this GenericMessage message)
        {
            return message.ToMessage<FileMovingRuleSetStatusRoutedMessage>();
        }
    }
}
