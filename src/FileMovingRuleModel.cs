using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;

namespace NationalInstruments.Skyline.FileMoving
{
    /// <summary>
    /// Rule as stored in MongoDB; the Bson attributes fix the stored element names, so renaming a
    /// property here does not change the documents.
    /// </summary>
    public class FileMovingRuleModel
    {
        /// <summary>
        ///     Gets or sets the unique identifier of the rule.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        ///     Gets or sets the rule name.
        /// </summary>
        [BsonElement("ruleName")]
        public string RuleName { get; set; }

        /// <summary>
        ///     Gets or sets the query used to match the file.
        /// </summary>
        [BsonElement("ruleMatchingMetadata")]
        public FileMetadataQuery RuleMatchingMetadata { get; set; }

        /// <summary>
        ///     Gets or sets the unique identifier of the destination directory.
        /// </summary>
        [BsonElement("rootDestinationPathId")]
        public string RootDestinationPathId { get; set; }

        /// <summary>
        ///     Gets or sets the relative path of the destination directory.
        /// </summary>
        [BsonElement("destinationPathRelativeToRoot")]
        public string DestinationPathRelativeToRoot { get;  set; }

        /// <summary>
        ///     Gets or sets whether the original file should be deleted after moving.
        /// </summary>
        [BsonElement("deleteOriginal")]
        public bool DeleteOriginal { get; set; }

        /// <summary>
        ///     Gets or sets whether or not to replace invalid characters in the destination relative path,
        ///     if there are any.
        /// </summary>
        /// <remarks>
        ///     If this is true, invalid characters will be replaced with underscores ("_").
        /// </remarks>
        [BsonElement("replaceInvalidChars")]
        public bool ReplaceInvalidChars { get; set; }

        /// <summary>
        /// Gets or sets the flag indicating whether the file moving rule is enabled or not.
        /// </summary>
        [BsonElement("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the method to resolve conflict in destination path when moving file from source path to destination archive.
        /// </summary>
        [BsonElement("fileExistsConflictResolutionOption")]
        public FileExistsConflictResolutionOption FileExistsConflictResolutionOption { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMovingRuleModel" /> class.
        /// </summary>
        /// <param name="id">Unique identifier that identifies each file Moving rule.</param>
        /// <param name="ruleName">Name of the rule that facilitates the movement of the file.</param>
        /// <param name="ruleMatchingMetadata">Metadata about the file moving rule.</param>
        /// <param name="rootDestinationPathId">Id indicating the destination path where file would be relocated.</param>
        /// <param name="destinationPathRelativeToRoot">Destination path relative to root.</param>
        /// <param name="fileExistsConflictResolutionOption">Method to resolve the conflict when there is a previously present file with the same name as current file in destination directory.</param>
        /// <param name="deleteOriginal">Flag indicating whether the original file should be deleted or not.</param>
        /// <param name="replaceInvalidChars">Flag indicating whether or not to replace invalid characters.</param>
        /// <param name="enabled">Flag indicating whether the file moving rule is enabled or not.</param>
        public FileMovingRuleModel(
            string id,
            string ruleName,
            FileMetadataQuery ruleMatchingMetadata,
            string rootDestinationPathId,
            string destinationPathRelativeToRoot,
            FileExistsConflictResolutionOption fileExistsConflictResolutionOption,
            bool deleteOriginal,
            bool replaceInvalidChars,
            bool enabled)
        {
            // Values are assigned as given, with no validation; the destination template is
            // checked separately against a root path.
            this.Id = id;
            this.RuleName = ruleName;
            this.RuleMatchingMetadata = ruleMatchingMetadata;
            this.RootDestinationPathId = rootDestinationPathId;
            this.DestinationPathRelativeToRoot = destinationPathRelativeToRoot;
            this.FileExistsConflictResolutionOption = fileExistsConflictResolutionOption;
            this.DeleteOriginal = deleteOriginal;
            this.ReplaceInvalidChars = replaceInvalidChars;
            this.Enabled = enabled;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMovingRuleModel" /> class based on <see cref="FileMovingRule" />.
        /// </summary>
        /// <param name="rule">The <see cref="FileMovingRule" /> used to create the <see cref="FileMovingRuleModel" /> instance.</param>
        public FileMovingRuleModel(FileMovingRule rule) : this(
            rule.Id,
            rule.RuleName,
            rule.RuleMatchingMetadata,
            rule.RootDestinationPathId,
            rule.DestinationPathRelativeToRoot,
            rule.FileExistsConflictResolutionOption,
            rule.DeleteOriginal,
            rule.ReplaceInvalidChars,
            rule.Enabled) { }

        /// <summary>
        /// Creates a new instance of the <see cref="FileMovingRule" /> class using the <see cref="FileMovingRuleModel" />.
        /// </summary>
        /// <returns>Returns a new instance of the <see cref="FileMovingRule" /> class.</returns>
        public FileMovingRule ToFileMovingRule()
        {
            // Shares the query object with the model instead of copying it, so changes through one
            // are seen by the other.
            return new FileMovingRule
            {
                Id = this.Id,
                RuleName = this.RuleName,
                RuleMatchingMetadata = this.RuleMatchingMetadata,
                RootDestinationPathId = this.RootDestinationPathId,
                DestinationPathRelativeToRoot = this.DestinationPathRelativeToRoot,
                FileExistsConflictResolutionOption = this.FileExistsConflictResolutionOption,
                DeleteOriginal = this.DeleteOriginal,
                ReplaceInvalidChars = this.ReplaceInvalidChars,
                Enabled = this.Enabled
            };
        }

        /// <inheritdoc/>
        public bool Equals(FileMovingRuleModel other)
        {
            if (other == null)
            {
                return false;
            }

            // object.Equals tolerates null on either side, so rules with unset strings still
            // compare.
            return object.Equals(this.Id, other.Id) &&
                   object.Equals(this.RuleName, other.RuleName) &&
                   object.Equals(this.RuleMatchingMetadata, other.RuleMatchingMetadata) &&
                   object.Equals(this.RootDestinationPathId, other.RootDestinationPathId) &&
                   object.Equals(this.DestinationPathRelativeToRoot, other.DestinationPathRelativeToRoot) &&
                   object.Equals(this.DeleteOriginal, other.DeleteOriginal) &&
                   object.Equals(this.ReplaceInvalidChars, other.ReplaceInvalidChars) &&
                   object.Equals(this.Enabled, other.Enabled) &&
                   object.Equals(this.FileExistsConflictResolutionOption, other.FileExistsConflictResolutionOption);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            return Equals(obj as FileMovingRuleModel);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Like Equals, this tolerates null reference fields, which hash as 0.
            return (Id?.GetHashCode() ?? 0) ^
                (RuleName?.GetHashCode() ?? 0) ^
                (RuleMatchingMetadata?.GetHashCode() ?? 0) ^
                (RootDestinationPathId?.GetHashCode() ?? 0) ^
                (DestinationPathRelativeToRoot?.GetHashCode() ?? 0) ^
                DeleteOriginal.GetHashCode() ^
                ReplaceInvalidChars.GetHashCode() ^
                Enabled.GetHashCode() ^
                FileExistsConflictResolutionOption.GetHashCode();
        }
    }
}
