/*
 * File system operations behind an interface. FileMovingHelper passes its instance to each
 * FileActionExecutor it creates. Only CopyFile takes an overwrite flag.
 */
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving
{
    public interface IFileSystem
    {
        void CopyFile(string sourcePath, string destinationPath, bool overwrite);

        void CreateDirectory(string destinationPath);

        bool DirectoryExists(string destinationPath);

        bool FileExists(string destinationPath);

        void MoveFile(string sourcePath, string destinationPath);

        IEnumerable<string> EnumerateFiles(string destinationPath, string searchPattern);
    }
}
