/*
 * Keeps an in-memory map of allowed root destination paths keyed by id. The map is seeded from the
 * watcher's existing paths and kept current by its events. The constructor subscribes before
 * reading the snapshot, so an event can arrive during construction; every handler and query
 * therefore waits until seeding has finished.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace NationalInstruments.Skyline.FileMoving
{
    public class RootDestinationPathsManager : IRootDestinationPathsManager
    {
        /// <summary>
        /// A ConcurrentDictionary, so event handlers and queries can use it at the same time
        /// without a lock.
        /// </summary>
        private ConcurrentDictionary<string, FileMovingRootDestinationPathModel> _rootPaths;
        /// <summary>
        /// Set last in the constructor; until then, WaitForRootPathsInitialization blocks.
        /// </summary>
        private bool _initialized;
        // Held so that the watcher, which nothing else keeps, is not collected and goes on raising
        // events.
        private readonly IRootDestinationPathsWatcher _destinationRootPathsWatcher;

        public RootDestinationPathsManager(IRootDestinationPathsWatcher destinationRootPathsWatcher)
        {
            _rootPaths = new ConcurrentDictionary<string, FileMovingRootDestinationPathModel>();
            _destinationRootPathsWatcher = destinationRootPathsWatcher;

            destinationRootPathsWatcher.NewRootPath += Add;
            destinationRootPathsWatcher.ChangedRootPath += Add;
            destinationRootPathsWatcher.RemovedRootPath += Remove;

            foreach (var rootPath in destinationRootPathsWatcher.GetExistingRootPaths())
            {
                _rootPaths[rootPath.Id] = rootPath;
            }

            _initialized = true;
        }

        /// <summary>
        /// New and changed paths share this handler. The indexer inserts or overwrites by id, so a
        /// change replaces the old model.
        /// </summary>
        private void Add(object sender, RootDestinationPathEventArgs args)
        {
            WaitForRootPathsInitialization();
            _rootPaths[args.RootPath.Id] = args.RootPath;
        }

        private void Remove(object sender, RootDestinationPathEventArgs args)
        {
            WaitForRootPathsInitialization();
            // TryRemove ignores an id that is not present, so a repeated removal does nothing.
            _rootPaths.TryRemove(args.RootPath.Id, out FileMovingRootDestinationPathModel removedValue);
        }

        public string Get(string rootDestinationPathId)
        {
            WaitForRootPathsInitialization();
            _rootPaths.TryGetValue(rootDestinationPathId, out FileMovingRootDestinationPathModel rootPath);
            // An unknown id gives null, not an exception.
            return rootPath?.Path;
        }

        public IEnumerable<FileMovingRootDestinationPathModel> GetAllRootDestinationPaths()
        {
            WaitForRootPathsInitialization();

            // ConcurrentDictionary.Values is a snapshot taken now, so events that arrive later do
            // not change what the caller iterates.
            return _rootPaths.Values;
        }

        private void WaitForRootPathsInitialization()
        {
            // Waits with no timeout; once construction has finished, it returns at once.
            SpinWait.SpinUntil(() => _initialized);
        }
    }
}
