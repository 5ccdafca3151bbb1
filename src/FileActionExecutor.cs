/*
 * Carries out a FileAction through an IFileSystem. Each destination is copied in turn, a clash
 * with an existing file is settled by that destination's resolution option, and failures are
 * collected rather than stopping the loop. After Execute returns, Errors holds only that call's
 * failures, while SuccessfullyExecutedActions keeps adding a message per successful copy across
 * calls. For a Move with no failures, Execute returns a delete message for the source file id
 * instead of deleting the file itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileActionExecutor
    {
        private readonly IFileSystem _fileSystem;
        private List<Exception> _errors = new List<Exception>();
        private List<string> _successfullyExecutedActions = new List<string>();

        public FileActionExecutor(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public IEnumerable<Exception> Errors => _errors;

        public IEnumerable<string> SuccessfullyExecutedActions => _successfullyExecutedActions;

        public IEnumerable<RoutedMessage> Execute(FileAction fileAction)
        {
            List<RoutedMessage> messages = new List<RoutedMessage>();

            // Cleared on each call so that the Move check below sees only this action's failures.
            _errors.Clear();

            foreach (var destination in fileAction.Destinations)
            {
                try
                {
                    // Only FileMoveFailedException is caught here; CopyFileToDestinationPath wraps
                    // file system errors into it, so one failing destination does not stop the
                    // others.
                    var destinationFilePath = CopyFileToDestinationPath(destination.DestinationFileName, fileAction.SourcePath, destination.DestinationPath, destination.ConflictResolutionOption);
                    _successfullyExecutedActions.Add($"Rule {destination.TriggerSource} has been applied on file {destination.DestinationFileName} and it has been copied to {destinationFilePath}.");
                }
                catch (FileMoveFailedException e)
                {
                    _errors.Add(e);
                }
            }

            // A Move removes the source only if every destination succeeded. With an empty
            // destination list there are no errors, so the delete message is still produced. The
            // deletion happens wherever the returned message is routed.
            if (fileAction.Action == FileAction.ActionOnFile.Move && !_errors.Any())
            {
                messages.Add(new FileDeleteRoutedMessage(new List<string>() { fileAction.FileId }));
            }

            return messages;
        }

        private string CopyFileToDestinationPath(string fileName, string sourcePath, string destinationPath, FileExistsConflictResolutionOption conflictResolutionOption)
        {
            try
            {
                bool overwrite = false;

                // A freshly created directory cannot hold a conflicting file, so the conflict
                // check runs only when the directory already existed.
                if (!_fileSystem.DirectoryExists(destinationPath))
                {
                    _fileSystem.CreateDirectory(destinationPath);
                }
                else if (_fileSystem.FileExists(Path.Combine(destinationPath, fileName)))
                {
                    overwrite = ResolveConflict(ref fileName, destinationPath, conflictResolutionOption);
                }
                // Uses fileName after ResolveConflict, which the Keep option may have replaced.
                var destinationFilePath = Path.Combine(destinationPath, fileName);
                // overwrite is true only under the Overwrite option; in every other case the
                // target name is free by now, or the copy fails.
                _fileSystem.CopyFile(sourcePath, destinationFilePath, overwrite);

                return destinationFilePath;
            }
            catch (SystemException e)
            {
                // IOException, UnauthorizedAccessException and the ArgumentException for an
                // unknown option all derive from SystemException, so each ends up in Errors as a
                // FileMoveFailedException carrying the cause.
                throw new FileMoveFailedException($"Failed to apply rule to file with name {fileName}.", e);
            }
        }

        /// <summary>
        /// Returns whether the copy may overwrite, and may change fileName through the ref
        /// parameter.
        /// </summary>
        private bool ResolveConflict(ref string fileName, string destinationPath, FileExistsConflictResolutionOption conflictResolutionOption)
        {
            switch (conflictResolutionOption)
            {
                case FileExistsConflictResolutionOption.Overwrite:
                    return true;

                case FileExistsConflictResolutionOption.Rename:
                    // Rename keeps the incoming name for the new copy and moves the existing file
                    // aside to the next free numbered name.
                    var newName = FindNewNameForFile(fileName, destinationPath);
                    _fileSystem.MoveFile(Path.Combine(destinationPath, fileName), Path.Combine(destinationPath, newName));
                    return false;

                case FileExistsConflictResolutionOption.Keep:
                    // Keep leaves the existing file alone and gives the incoming copy the numbered
                    // name instead.
                    fileName = FindNewNameForFile(fileName, destinationPath);
                    return false;

                case FileExistsConflictResolutionOption.DoNothing:
                    // DoNothing makes this destination fail, so it is recorded in Errors and
                    // blocks the source deletion for a Move.
                    throw new FileMoveFailedException($"Failed to apply rule to file with name {fileName} because a file with the same name already" +
                                                      $" exists in the destination path and the conflict resolution is {conflictResolutionOption}.");

                default:
                    throw new ArgumentException($"Invalid argument conflictResolutionOption value: {conflictResolutionOption}");
            }
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private string FindNewNameForFile(string fileName, string destinationPath)
        {
            string fileStem = Path.GetFileNameWithoutExtension(fileName);
            string fileExtension = Path.GetExtension(fileName);
            // Matches earlier numbered copies; for "report.txt" the pattern is "report (*).txt".
            string searchPattern = $"{fileStem} (*){fileExtension}";

            var existingDerivedFileNames = _fileSystem.EnumerateFiles(destinationPath, searchPattern);

            // Because of the pre-increment, numbering starts at 2. For "report.txt" the first
            // candidate is "report (2).txt"; if "(2)" and "(3)" exist, the result is "report
            // (4).txt". The loop stops at the first unused number, so gaps are reused.
            uint count = 1;
            string newName = fileStem + $" ({++count})" + fileExtension;
            // FileSystemImplementation returns full paths from Directory.EnumerateFiles, so the
            // candidate is combined with the directory before the lookup; the lazy enumeration is
            // walked again for each candidate.
            while (existingDerivedFileNames.Contains(Path.Combine(destinationPath, newName)))
            {
                newName = fileStem + $" ({++count})" + fileExtension;
            }

            return newName;
        }
    }
}
