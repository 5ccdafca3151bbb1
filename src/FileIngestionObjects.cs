using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving.FileIngestionObjects
{
    /// <summary>
    /// Comparison applied by a query entry; strings take the first four only.
    /// </summary>
    public enum QueryOperator
    {
        Contains,
        DoesNotContain,
        IsExactly,
        IsNot,
        IsLess,
        IsGreater,
        IsLessOrEqual,
        IsGreaterOrEqual
    }

    /// <summary>
    /// What to do when the destination already holds a file of the same name.
    /// </summary>
    public enum FileExistsConflictResolutionOption
    {
        Overwrite,
        Rename,
        Keep,
        DoNothing
    }

    public class StringQueryEntry
    {
        /// <summary>
        /// The property name; used only by property queries.
        /// </summary>
        public string Key { get; set; }

        public string Value { get; set; }

        public QueryOperator Operation { get; set; }
    }

    public class IntQueryEntry
    {
        public int Value { get; set; }

        public QueryOperator Operation { get; set; }
    }

    public class DateQueryEntry
    {
        public DateTime Value { get; set; }

        public QueryOperator Operation { get; set; }
    }

    /// <summary>
    /// The criteria a file must meet for a rule to apply; a null entry is not checked.
    /// </summary>
    public class FileMetadataQuery
    {
        public StringQueryEntry PathQuery { get; set; }

        public StringQueryEntry IdQuery { get; set; }

        public StringQueryEntry ExtensionQuery { get; set; }

        public DateQueryEntry StartDate { get; set; }

        public DateQueryEntry EndDate { get; set; }

        public IntQueryEntry SizeMinQuery { get; set; }

        public IntQueryEntry SizeMaxQuery { get; set; }

        public List<StringQueryEntry> PropertiesQuery { get; set; }
    }

    /// <summary>
    /// A rule as it is sent to and from clients.
    /// </summary>
    public class FileMovingRule
    {
        public string Id { get; set; }

        public string RuleName { get; set; }

        public FileMetadataQuery RuleMatchingMetadata { get; set; }

        public string RootDestinationPathId { get; set; }

        public string DestinationPathRelativeToRoot { get; set; }

        public FileExistsConflictResolutionOption FileExistsConflictResolutionOption { get; set; }

        public bool DeleteOriginal { get; set; }

        public bool ReplaceInvalidChars { get; set; }

        public bool Enabled { get; set; }
    }

    /// <summary>
    /// An allowed root destination folder as it is sent to clients.
    /// </summary>
    public class FileMovingRootDestinationPath
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Path { get; set; }
    }

    /// <summary>
    /// The content of one root destination path *.json file.
    /// </summary>
    public class FileMovingRootDestinationPathConfiguration
    {
        public string DisplayName { get; set; }

        public string Path { get; set; }
    }
}
