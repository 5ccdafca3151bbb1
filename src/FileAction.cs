/*
 * Describes one request to copy or move a source file to one or more destination folders, each
 * with its own file name, conflict rule and triggering source. FileActionExecutor walks the
 * destinations in list order, and for Move it also asks for the source to be deleted. Both classes
 * have value equality over all their fields, so two objects built from the same data compare
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.FileMoving.FileIngestionObjects;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileAction : IEquatable<FileAction>
    {
        public enum ActionOnFile
        {
            Move,
            Copy
        }

        public FileAction(string sourcePath, string fileId, ActionOnFile action, IList<FileActionDestination> destinations)
        {
            SourcePath = sourcePath;
            FileId = fileId;
            Action = action;
            Destinations = destinations;
        }

        public string SourcePath { get; private set; }

        public string FileId { get; private set; }

        public ActionOnFile Action { get; private set; }

        public IList<FileActionDestination> Destinations { get; private set; }

        public bool Equals(FileAction other)
        {
            if (other == null)
            {
                return false;
            }

            // Destinations are compared in order, so the same destinations listed in a different
            // order make two actions unequal.
            return Equals(SourcePath, other.SourcePath) && Equals(FileId, other.FileId) && Destinations.SequenceEqual(other.Destinations) &&
                   Equals(Action, other.Action);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FileAction);
        }

        public override int GetHashCode()
        {
            // The field hashes and each destination hash are combined with XOR, so the result
            // ignores destination order; it stays consistent with the order-sensitive Equals
            // because equal actions still hash alike. Two identical destinations cancel each other
            // out, since a value XORed with itself is zero.
            var hashCode = SourcePath.GetHashCode() ^ FileId.GetHashCode()
                           ^ Action.GetHashCode();

            foreach (var destination in Destinations)
            {
                hashCode ^= destination.GetHashCode();
            }

            return hashCode;
        }
    }

    public class FileActionDestination : IEquatable<FileActionDestination>
    {
        public FileActionDestination(string destinationFileName, string destinationPath, FileExistsConflictResolutionOption fileExistsConflictResolutionOption, string triggerSource)
        {

            // Empty strings are rejected as well as null, with ArgumentNullException in both
            // cases; the trigger source is not checked.
            if (string.IsNullOrEmpty(destinationFileName))
            {
                throw new ArgumentNullException(nameof(destinationFileName));
            }
            if (string.IsNullOrEmpty(destinationPath))
            {
                throw new ArgumentNullException(nameof(destinationPath));
            }
            DestinationFileName = destinationFileName;
            DestinationPath = destinationPath;
            ConflictResolutionOption = fileExistsConflictResolutionOption;
            TriggerSource = triggerSource;

        }

        /// <summary>
        /// The name the copy should get; under the Keep conflict rule the executor writes under a
        /// numbered variant instead, without changing this property.
        /// </summary>
        public string DestinationFileName { get; private set; }

        public string TriggerSource { get; private set; }
        public string DestinationPath { get; private set; }

        public FileExistsConflictResolutionOption ConflictResolutionOption { get; private set; }

        public bool Equals(FileActionDestination other)
        {
            if (other == null)
            {
                return false;
            }

            return Equals(DestinationFileName, other.DestinationFileName) && Equals(DestinationPath, other.DestinationPath) &&
                   Equals(TriggerSource, other.TriggerSource) && Equals(ConflictResolutionOption, other.ConflictResolutionOption);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FileActionDestination);
        }

        public override int GetHashCode()
        {
            return DestinationFileName.GetHashCode()
                   ^ DestinationPath.GetHashCode()
                   ^ TriggerSource.GetHashCode()
                   ^ ConflictResolutionOption.GetHashCode();
        }
    }
}
