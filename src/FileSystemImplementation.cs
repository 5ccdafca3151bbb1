/*
 * Passes each IFileSystem call straight to the static File and Directory methods of System.IO, so
 * FileActionExecutor reaches the disk only through the interface.
 */
using System.Collections.Generic;
using System.IO;

namespace NationalInstruments.Skyline.FileMoving
{
    class FileSystemImplementation : IFileSystem
    {
        public void CopyFile(string sourcePath, string destinationFilePath, bool overwrite)
        {
            // With overwrite false, File.Copy throws IOException if the target exists;
            // FileActionExecutor wraps that as a FileMoveFailedException.
            File.Copy(sourcePath, destinationFilePath, overwrite);
        }

        public void CreateDirectory(string destinationPath)
        {
            // Creates any missing parent directories and does nothing if the directory already
            // exists.
            Directory.CreateDirectory(destinationPath);
        }

        public bool DirectoryExists(string destinationPath)
        {
            return Directory.Exists(destinationPath);
        }

        public IEnumerable<string> EnumerateFiles(string destinationPath, string searchPattern)
        {
            // Yields full paths, each made of the directory plus the file name, and enumerates
            // lazily as the caller reads.
            return Directory.EnumerateFiles(destinationPath, searchPattern);
        }

        public bool FileExists(string destinationPath)
        {
            return File.Exists(destinationPath);
        }

        public void MoveFile(string sourceFileName, string destinationFileName)
        {
            File.Move(sourceFileName, destinationFileName);
        }
    }
}
