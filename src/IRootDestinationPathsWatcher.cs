/*
 * Source of root destination paths: a snapshot from GetExistingRootPaths, plus events for paths
 * that are added, changed or removed afterwards.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving
{
    public interface IRootDestinationPathsWatcher
    {
        event EventHandler<RootDestinationPathEventArgs> NewRootPath;

        event EventHandler<RootDestinationPathEventArgs> ChangedRootPath;

        event EventHandler<RootDestinationPathEventArgs> RemovedRootPath;

        IEnumerable<FileMovingRootDestinationPathModel> GetExistingRootPaths();
    }
}
