/*
 * Carries the model for the watcher's new, changed and removed events; for removals its path is
 * null.
 */
using System;

namespace NationalInstruments.Skyline.FileMoving
{
    public class RootDestinationPathEventArgs : EventArgs
    {
        public FileMovingRootDestinationPathModel RootPath { get; private set; }
        public RootDestinationPathEventArgs(FileMovingRootDestinationPathModel rootPath)
        {
            RootPath = rootPath;
        }
    }
}
