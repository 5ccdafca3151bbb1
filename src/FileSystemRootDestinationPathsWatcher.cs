/*
 * Watches a directory for root destination path JSON files and turns file events into NewRootPath,
 * ChangedRootPath and RemovedRootPath events carrying parsed models. Created and changed files are
 * read with a short retry loop because the writer may still hold them; files that fail to parse
 * are logged and skipped. A deletion builds a model from the file name alone, and a rename is
 * reported as a removal of the old name plus an addition of the new one. GetExistingRootPaths
 * gives the starting set, but the watcher is already enabled in the constructor, so events can
 * arrive while that scan runs, on FileSystemWatcher's threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NationalInstruments.Skyline.FileMoving.Errors;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;

namespace NationalInstruments.Skyline.FileMoving
{
    public class FileSystemRootDestinationPathsWatcher : IRootDestinationPathsWatcher, IDisposable
    {
        private readonly FileSystemWatcher _fileWatcher;
        private readonly ITraceLogger _traceLogger;
        /// <summary>
        /// Milliseconds to keep retrying a file that cannot yet be opened before giving up.
        /// </summary>
        private const long FileOpenTimeout = 5000;

        public FileSystemRootDestinationPathsWatcher(string rootsDirectory, ITraceLogger traceLogger)
        {
            _fileWatcher = new FileSystemWatcher();
            _traceLogger = traceLogger;

            // A missing roots directory is a configuration error raised at construction rather
            // than on the first event.
            if (!Directory.Exists(rootsDirectory))
            {
                throw new RootDestinationPathsConfigurationException(FileMovingServiceErrorCodes.FileMovingServiceInvalidRootDestinationPathsConfiguration.Message);
            }
            _fileWatcher.Path = rootsDirectory;
            _fileWatcher.Filter = "*.json";
            _fileWatcher.Created += OnNewRootPath;
            _fileWatcher.Changed += OnChangedRootPath;
            _fileWatcher.Deleted += OnDeletedRootPath;
            _fileWatcher.Renamed += OnRenamedRootPath;
            _fileWatcher.EnableRaisingEvents = true;
        }

        public event EventHandler<RootDestinationPathEventArgs> NewRootPath;
        public event EventHandler<RootDestinationPathEventArgs> ChangedRootPath;
        public event EventHandler<RootDestinationPathEventArgs> RemovedRootPath;

        public IEnumerable<FileMovingRootDestinationPathModel> GetExistingRootPaths()
        {
            List<FileMovingRootDestinationPathModel> rootPaths = new List<FileMovingRootDestinationPathModel>();

            // Files that fail to parse are skipped, so the list holds only files that parsed.
            foreach (string file in Directory.EnumerateFiles(_fileWatcher.Path, "*.json"))
            {
                var rootPath = ParseRootDestinationPath(file);
                if (rootPath != null)
                {
                    rootPaths.Add(rootPath);
                }
            }

            return rootPaths;
        }

        private void OnNewRootPath(object sender, FileSystemEventArgs e)
        {
            var rootPath = ParseRootDestinationPath(e.FullPath);
            if (rootPath != null)
            {
                // Events that arrive before a handler is attached are dropped.
                NewRootPath?.Invoke(this, new RootDestinationPathEventArgs(rootPath));
            }
        }

        private void OnChangedRootPath(object sender, FileSystemEventArgs e)
        {
            var rootPath = ParseRootDestinationPath(e.FullPath);

            if (rootPath != null)
            {
                ChangedRootPath?.Invoke(this, new RootDestinationPathEventArgs(rootPath));
            }
        }

        private void OnDeletedRootPath(object sender, FileSystemEventArgs e)
        {
            // The file is gone, so the model is built from its name alone: its id matches the one
            // computed when the file was parsed, and its path is null.
            var rootPath = FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile(e.Name, null);

            RemovedRootPath?.Invoke(this, new RootDestinationPathEventArgs(rootPath));
        }

        private void OnRenamedRootPath(object sender, RenamedEventArgs e)
        {
            // Treat a rename as a Delete on the old name and a Create on the new name
            string oldDirectoryName = Path.GetDirectoryName(e.OldFullPath);
            string oldFileName = Path.GetFileName(e.OldFullPath);
            OnDeletedRootPath(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, oldDirectoryName, oldFileName));

            string directoryName = Path.GetDirectoryName(e.FullPath);
            string fileName = Path.GetFileName(e.FullPath);
            // If the new file does not parse, only the removal is reported.
            OnNewRootPath(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, directoryName, fileName));
        }

        private FileMovingRootDestinationPathModel ParseRootDestinationPath(string filePath)
        {
            try
            {
                // Disposing the reader also closes the FileStream opened for it.
                using (var reader = new StreamReader(OpenFileStream(filePath, FileOpenTimeout)))
                {
                    var fileContent = reader.ReadToEnd();
                    return FileMovingRootDestinationPathModelFactory.CreateFromRootPathFile(Path.GetFileName(filePath), fileContent);
                }
            }
            catch (Exception e) when (e is SkylineException
                                      || e is ArgumentException
                                      || e is IOException
                                      || e is UnauthorizedAccessException)
            {
                // Read timeouts and files that vanished surface as IOException and are logged
                // here, and the caller gets null instead of an exception.
                _traceLogger.Error($"Exception \"{e.Message}\" was thrown while trying to parse root destination path json file {filePath}.");
            }

            return null;
        }

        private static FileStream OpenFileStream(string filePath, long timeout)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Retries only while the file exists; if it is deleted during the wait, the loop ends
            // with FileNotFoundException.
            while (File.Exists(filePath))
            {
                try
                {
                    // FileShare.ReadWrite lets the file open while another process still has it
                    // open for writing, as a file that was just created or changed often is.
                    return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                catch (IOException)
                {
                    // Before the timeout the loop yields and tries again without sleeping; after
                    // it, for example a file still locked past 5000 ms, the IOException is
                    // rethrown.
                    if (stopwatch.ElapsedMilliseconds > timeout)
                    {
                        throw;
                    }
                }

                Thread.Yield();
            }

            throw new FileNotFoundException("File " + filePath + " was not found");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the watcher is released; this class holds no unmanaged resources of its
                // own.
                _fileWatcher.Dispose();
            }
        }
    }
}
