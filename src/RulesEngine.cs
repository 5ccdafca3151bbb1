/*
 * Turns the enabled rules and a file's metadata into one FileAction. Each matching rule adds a
 * destination under its own root path. The file is moved rather than copied if any matching rule
 * asks to delete the original. A SystemException from one rule is recorded in Errors, and only
 * that rule is skipped.
 */
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NationalInstruments.Skyline.FileMoving
{
    public class RulesEngine
    {
        /// <summary>
        /// Cleared at the start of each ApplyRulesOnFile, so it holds only the failures from the
        /// latest call.
        /// </summary>
        private List<Exception> _errors = new List<Exception>();

        public IEnumerable<Exception> Errors => _errors;

        public FileAction ApplyRulesOnFile(IEnumerable<FileMovingRuleModel> rules,
            string filePath,
            FileIngestionMetadata fileMetadata,
            IEnumerable<FileMovingRootDestinationPathModel> allowedRootDestinationPaths)
        {
            _errors.Clear();

            // ToDictionary throws if two roots share an id, before any rule runs and outside the
            // per-rule catch.
            var rootPathsById = allowedRootDestinationPaths.ToDictionary(root => root.Id);

            bool deleteOriginal = false;

            string originalFileName = null;
            // The target file name comes from the "Name" property; it stays null if there is no
            // metadata, no properties or no such entry.
            fileMetadata?.Properties?.TryGetValue("Name", out originalFileName);

            var destinations = new List<FileActionDestination>();

            foreach (var rule in rules)
            {
                try
                {
                    // If a rule's root id is not among the allowed roots, a KeyNotFoundException
                    // is thrown here and recorded, so that rule is skipped.
                    string rootDestinationPath = rootPathsById[rule.RootDestinationPathId].Path;
                    if (rule.Matches(fileMetadata, filePath))
                    {
                        string sanitizedFileName = originalFileName;
                        if (rule.ReplaceInvalidChars)
                        {
                            sanitizedFileName = FileMovingRuleExtensions.SanitizeFileName(originalFileName);
                        }

                        string finalDestination = Path.Combine(rule.GetFullDestinationPath(rootDestinationPath, fileMetadata), sanitizedFileName);
                        // Validation checks the complete path, file name included, against the
                        // rule's root. If it throws a SystemException, this rule adds no
                        // destination.
                        FileMovingRuleExtensions.ValidateAbsoluteDestinationPath(finalDestination, rootDestinationPath);

                        destinations.Add(new FileActionDestination(sanitizedFileName, Path.GetDirectoryName(finalDestination), rule.FileExistsConflictResolutionOption, rule.RuleName));

                        // Combined with OR. For example, if rule A (DeleteOriginal false) and rule
                        // B (true) both match, the result is Move, with both destinations kept.
                        deleteOriginal |= rule.DeleteOriginal;
                    }
                }
                catch (Exception e) when (e is SystemException)
                {
                    _errors.Add(e);
                    continue;
                }
            }

            var action = deleteOriginal ? FileAction.ActionOnFile.Move : FileAction.ActionOnFile.Copy;

            // If no rule matches, the result is a Copy with an empty destination list.
            return new FileAction(filePath, fileMetadata.Id, action, destinations);
        }
    }
}
