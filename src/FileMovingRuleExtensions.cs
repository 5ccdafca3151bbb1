/*
 * These extension methods decide whether a file-moving rule applies to an ingested file, and turn
 * the rule's destination template into a full path under a root directory. Matches ANDs together
 * every criterion that is set in the rule's metadata query. The criteria are the server path, id,
 * extension, creation time, size and properties. GetFullDestinationPath fills each <Name> token
 * from the file's metadata through a regex evaluator, can replace invalid characters, then
 * combines the result with the root and normalizes it. The validation methods run the same
 * combine-and-compare steps to require that the final path stays inside the root or equals it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;

namespace NationalInstruments.Skyline.FileMoving
{
    public static class FileMovingRuleExtensions
    {
        private const char OpeningBracket = '<';
        private const char ClosingBracket = '>';
        private const char ReplacementChar = '_';  // Invalid characters in relative paths will be replaced with this
        /// <summary>
        /// The character class excludes '&lt;', '&gt;' and a literal '|', so a token such as
        /// "&lt;a|b&gt;" is never matched and keeps its brackets.
        /// </summary>
        private const string ValidAttributeTemplatePattern = "<([^<|>]+)>";

        // Characters that are invalid as part of a relative path. Copied from IO.Path.GetInvalidFileNameChars()
        // and removed directory separators and up/current directory references (e.g., ".." and ".")
        private static IEnumerable<char> _relativePathInvalidChars = Path.GetInvalidPathChars().Concat(new char[] { '*', ':', '?' });

        /// <summary>
        /// Starts from true and ANDs in each criterion whose query is non-null, so a rule with no
        /// criteria matches every file. Checks are not short-circuited: later criteria still run
        /// after one has failed.
        /// </summary>
        public static bool Matches(this FileMovingRuleModel rule, FileIngestionMetadata metadata, string filePath)
        {
            var match = true;

            // The path query is checked against the file's path on the server.
            if (rule.RuleMatchingMetadata.PathQuery != null)
            {
                // The path query is matched against the filePath argument, not against any field
                // in the metadata.
                match &= Matches(rule.RuleMatchingMetadata.PathQuery, filePath);
            }

            if (rule.RuleMatchingMetadata.IdQuery != null)
            {
                match &= Matches(rule.RuleMatchingMetadata.IdQuery, metadata.Id);
            }

            if (rule.RuleMatchingMetadata.ExtensionQuery != null)
            {
                try
                {
                    // Throws KeyNotFoundException when the metadata has no "Name" property. That
                    // failure is turned into a non-match below instead of escaping.
                    var extension = GetFileExtensionFromMetadata(metadata);
                    match &= Matches(rule.RuleMatchingMetadata.ExtensionQuery, extension);
                }
                catch (KeyNotFoundException)
                {
                    match = false;
                }
            }

            if (rule.RuleMatchingMetadata.StartDate != null)
            {
                // StartDate and EndDate both go through the same date comparison. The direction of
                // each bound comes from that query's own Operation, not from the property name.
                match &= Matches(rule.RuleMatchingMetadata.StartDate, metadata.Created);
            }

            if (rule.RuleMatchingMetadata.EndDate != null)
            {
                match &= Matches(rule.RuleMatchingMetadata.EndDate, metadata.Created);
            }

            if (rule.RuleMatchingMetadata.SizeMaxQuery != null)
            {
                // The same applies to the size bounds: SizeMaxQuery and SizeMinQuery each compare
                // using their own operator.
                match &= Matches(rule.RuleMatchingMetadata.SizeMaxQuery, metadata.Size);
            }

            if (rule.RuleMatchingMetadata.SizeMinQuery != null)
            {
                match &= Matches(rule.RuleMatchingMetadata.SizeMinQuery, metadata.Size);
            }

            if (rule.RuleMatchingMetadata.PropertiesQuery != null)
            {
                // Each property query must find its key in the file's properties, or the whole
                // rule fails.
                match &= Matches(rule.RuleMatchingMetadata.PropertiesQuery, metadata.Properties);
            }

            return match;
        }

        /// <summary>
        /// Resolves the relative path of the destination directory, using the values
        /// of the corresponding file
        /// </summary>
        /// <param name="relativePathTemplate">Relative path of destination directory (to be resolved)</param>
        /// <param name="metadata">Metadata corresponding to the file being moved</param>
        /// <param name="replaceInvalidChars">Whether to replace invalid characters in the relative path (if any)</param>
        /// <returns>The resolved relative path of the destination directory</returns>
        private static string ResolveRelativePathTemplate(string relativePathTemplate, FileIngestionMetadata metadata, bool replaceInvalidChars)
        {
            // The evaluator runs once per token. For example, with Name "run.csv" and property
            // Station "A1 ", the template "data/<Station>/<Extension>" becomes "data/A1/.csv".
            var relativePath = Regex.Replace(relativePathTemplate, ValidAttributeTemplatePattern, ResolvePathTemplateAttribute(metadata));

            // Sanitizing runs after substitution, so characters that come from property values are
            // replaced too. Directory separators are kept, so a value containing '/' adds a
            // subdirectory level.
            if (replaceInvalidChars)
            {
                relativePath = SanitizeRelativePath(relativePath);
            }
            return relativePath;
        }

        private static string SanitizeRelativePath(string path)
        {
            // This set is the invalid path characters plus '*', ':' and '?'. It leaves separators
            // and dots alone, so directory structure survives.
            return ReplaceInvalidCharacters(path, _relativePathInvalidChars, ReplacementChar);
        }

        /// <summary>
        /// The file-name set includes the directory separator, so "a/b.txt" becomes "a_b.txt".
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            return ReplaceInvalidCharacters(fileName, Path.GetInvalidFileNameChars(), ReplacementChar);
        }

        /// <summary>
        /// Each character in the set is replaced in turn. A null input comes back unchanged instead
        /// of throwing.
        /// </summary>
        private static string ReplaceInvalidCharacters(string input, IEnumerable<char> invalidCharacters, char replacementChar)
        {
            // Guard against null being returned here so that we don't assign nulls
            // to file names
            if (input is null)
            {
                return input;
            }

            foreach (var invalidChar in invalidCharacters)
            {
                // string.Replace returns a new string, so the result has to be reassigned.
                input = input.Replace(invalidChar, replacementChar);
            }

            return input;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static MatchEvaluator ResolvePathTemplateAttribute(FileIngestionMetadata metadata)
        {
            // The lambda captures metadata, so each call builds an evaluator bound to one file.
            MatchEvaluator evaluator = m =>
            {
                var dateTime = metadata.Created;

                // Remove < and >
                var attribute = m.Value.Trim(OpeningBracket, ClosingBracket);
                // Token names are matched exactly and case-sensitively. "<year>" falls to the
                // default case and is looked up as a property.
                switch (attribute)
                {
                    case "Extension":
                        return GetFileExtensionFromMetadata(metadata);

                    case "Year":
                        // The value is not zero-padded, so month 3 gives "3", not "03".
                        return dateTime.Year.ToString();
                    case "Month":
                        return dateTime.Month.ToString();
                    case "Day":
                        return dateTime.Day.ToString();
                    default:
                        // Any other token is a property key, and its value is trimmed of
                        // surrounding whitespace. A missing key throws KeyNotFoundException out of
                        // Regex.Replace to the public caller, because that call sits outside the
                        // try in the private GetFullDestinationPath.
                        return GetFilePropertyFromMetadata(metadata, attribute).Trim();
                }
            };

            return evaluator;
        }

        private static string GetFileExtensionFromMetadata(FileIngestionMetadata metadata)
        {
            // Path.GetExtension keeps the leading dot and returns only the last segment, so
            // "log.tar.gz" gives ".gz". A name with no dot gives an empty string.
            return Path.GetExtension(GetFilePropertyFromMetadata(metadata, "Name"));
        }

        private static string GetFilePropertyFromMetadata(FileIngestionMetadata metadata, string propertyName)
        {
            try
            {
                return metadata.Properties[propertyName];
            }
            catch (KeyNotFoundException e)
            {
                // Rethrows with the file id and property name in the message, keeping the original
                // exception as the inner exception.
                throw new KeyNotFoundException($"File with id {metadata.Id} does not have the {propertyName} property", e);
            }
        }

        /// <summary>
        /// The template is resolved first. The result is then joined to rootPath and normalized.
        /// </summary>
        public static string GetFullDestinationPath(this FileMovingRuleModel rule, string rootPath, FileIngestionMetadata metadata)
        {
            return GetFullDestinationPath(
                ResolveRelativePathTemplate(rule.DestinationPathRelativeToRoot, metadata, rule.ReplaceInvalidChars),
                rootPath);
        }

        private static string GetFullDestinationPath(string relativePath, string rootPath)
        {
            try
            {
                // Path.Combine returns relativePath unchanged when it is rooted, and GetFullPath
                // collapses ".." segments. That is why the result is compared against the root
                // before it is used.
                return Path.GetFullPath(Path.Combine(rootPath, relativePath));
            }
            catch (Exception e) when (e is SystemException || e is IOException)
            {
                throw new InvalidDestinationPathException();
            }
        }

        private static bool IsRelativePathTemplateValid(string relativePathTemplate, string rootPath)
        {
            // Each token is replaced by the text between its brackets, so "<Year>/<Station>" is
            // checked as "Year/Station" before any file is known.
            var resolved = Regex.Replace(relativePathTemplate, $@"<([^{OpeningBracket}|{ClosingBracket}]+)>", m => m.Value.Trim(OpeningBracket, ClosingBracket));

            // Resolved relative path must not contain brackets
            if (resolved.Contains(OpeningBracket) || resolved.Contains(ClosingBracket))
            {
                // A bracket left over means a token that was unclosed or held an excluded
                // character, such as "<x" or "<a|b>".
                return false;
            }

            // Relative path must not be an absolute path
            try
            {
                // A rooted template would make Path.Combine drop the root entirely. An
                // ArgumentException from this check also counts as invalid.
                if (Path.IsPathRooted(resolved))
                {
                    return false;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }

            // Full destination path must walk inside the root path
            return IsRelativePathValid(resolved, rootPath);
        }

        private static bool HasValidRelativePathTemplate(this FileMovingRuleModel rule, string rootPath)
        {
            return IsRelativePathTemplateValid(rule.DestinationPathRelativeToRoot, rootPath);
        }

        /// <summary>
        /// Turns a false result into an InvalidDestinationPathException whose message carries the
        /// error code and the configuration directory that lists allowed roots.
        /// </summary>
        public static void ValidateRelativePathTemplate(this FileMovingRuleModel rule, string rootPath)
        {
            if (!rule.HasValidRelativePathTemplate(rootPath))
            {
                throw new InvalidDestinationPathException(
                    FileMovingServiceErrorCodes.FileMovingServiceInvalidDestinationPath + " Check " + ConfigurationHelper.FileMovingServiceConfigurationDirectory + " for allowed root destination paths.");
            }
        }

        private static bool IsRelativePathValid(string relativePath, string rootPath)
        {
            try
            {
                // Combining failures arrive as InvalidDestinationPathException and are reported
                // here as false.
                return IsAbsoluteDestinationPathValid(GetFullDestinationPath(relativePath, rootPath), rootPath);
            }
            catch (InvalidDestinationPathException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks an already-resolved relative path, unlike ValidateRelativePathTemplate, which
        /// works on a template.
        /// </summary>
        public static void ValidateRelativePath(string relativePath, string rootPath)
        {
            if (!IsRelativePathValid(relativePath, rootPath))
            {
                throw new InvalidDestinationPathException(
                    FileMovingServiceErrorCodes.FileMovingServiceInvalidDestinationPath + " Path " + relativePath +
                    " is not valid as a destination path. Check " + ConfigurationHelper.FileMovingServiceConfigurationDirectory + " for allowed root destination paths.");
            }
        }

        private static bool IsAbsoluteDestinationPathValid(string absoluteDestinationPath, string rootPath)
        {
            try
            {
                var rootFullPath = Path.GetFullPath(rootPath);
                // Trailing separators are trimmed before exactly one is appended. With root
                // "C:\data", the prefix is "C:\data\", so "C:\database\x" is rejected while
                // "C:\data\x" passes.
                var rootWithSeparator = rootFullPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                // The comparison is ordinal and ignores case. absoluteDestinationPath itself is
                // not normalized here; GetFullDestinationPath has already done that.
                var isValid = absoluteDestinationPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);

                // As a convenience, assume that a destination path equal to rootPath is
                // "inside" rootPath when evaluating whether the path is valid
                if (!isValid)
                {
                    isValid = rootFullPath.TrimEnd('\\', '/').Equals(absoluteDestinationPath, StringComparison.OrdinalIgnoreCase);
                }

                return isValid;
            }
            catch (Exception e) when (e is SystemException || e is IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws with the offending path and the root in the message when the path lies outside
        /// that root.
        /// </summary>
        public static void ValidateAbsoluteDestinationPath(string absoluteDestinationPath, string rootPath)
        {
            if (!IsAbsoluteDestinationPathValid(absoluteDestinationPath, rootPath))
            {
                throw new InvalidDestinationPathException(
                    FileMovingServiceErrorCodes.FileMovingServiceInvalidDestinationPath + " Path " + absoluteDestinationPath +
                    " is not allowed as a destination path because it walks outsite of the root " + rootPath + ".");
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static bool Matches(StringQueryEntry query, string value)
        {
            // Both sides are lowercased with the current culture, so every operator is
            // case-insensitive. For example, an IsExactly query ".CSV" matches the extension
            // ".csv".
            var queryString = query.Value.ToLower();
            var queryValueString = value.ToLower();

            switch (query.Operation)
            {
                case QueryOperator.Contains:
                    return queryValueString.Contains(queryString);
                case QueryOperator.DoesNotContain:
                    return !queryValueString.Contains(queryString);
                case QueryOperator.IsExactly:
                    return queryValueString.Equals(queryString, StringComparison.Ordinal);
                case QueryOperator.IsNot:
                    return !queryValueString.Equals(queryString, StringComparison.Ordinal);
                default:
                    // Operators outside these four, such as IsLess, throw here. Matches on the
                    // rule does not catch this.
                    throw new ArgumentOutOfRangeException(nameof(query));
            }
        }

        /// <summary>
        /// Used for the size criteria, comparing the file size against the query value.
        /// </summary>
        private static bool Matches(IntQueryEntry query, int value)
        {
            switch (query.Operation)
            {
                case QueryOperator.IsExactly:
                    return value == query.Value;
                case QueryOperator.IsNot:
                    return value != query.Value;
                case QueryOperator.IsLess:
                    return value < query.Value;
                case QueryOperator.IsGreater:
                    return value > query.Value;
                case QueryOperator.IsLessOrEqual:
                    return value <= query.Value;
                case QueryOperator.IsGreaterOrEqual:
                    return value >= query.Value;
                default:
                    throw new ArgumentOutOfRangeException(nameof(query));
            }
        }

        /// <summary>
        /// Compares the file's creation time against the query value using DateTime operators.
        /// </summary>
        private static bool Matches(DateQueryEntry query, DateTime value)
        {
            switch (query.Operation)
            {
                case QueryOperator.IsExactly:
                    return value == query.Value;
                case QueryOperator.IsNot:
                    return value != query.Value;
                case QueryOperator.IsLess:
                    return value < query.Value;
                case QueryOperator.IsGreater:
                    return value > query.Value;
                case QueryOperator.IsLessOrEqual:
                    return value <= query.Value;
                case QueryOperator.IsGreaterOrEqual:
                    return value >= query.Value;
                default:
                    throw new ArgumentOutOfRangeException(nameof(query));
            }
        }

        /// <summary>
        /// An empty query list returns true. A missing key returns false at once; otherwise every
        /// present key's query is ANDed in.
        /// </summary>
        private static bool Matches(List<StringQueryEntry> propertyQueries, Dictionary<string, string> propertiesValues)
        {
            var match = true;

            foreach (var propertyQuery in propertyQueries)
            {
                if (!propertiesValues.TryGetValue(propertyQuery.Key, out var propertyValue))
                {
                    return false;
                }

                match &= Matches(propertyQuery, propertyValue);
            }

            return match;
        }
    }
}
