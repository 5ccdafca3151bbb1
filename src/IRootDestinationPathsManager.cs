/*
 * Lookup of allowed root destination paths. Get maps one id to a path string, and
 * GetAllRootDestinationPaths returns the full set, which RulesEngine indexes by id.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.FileMoving
{
    public interface IRootDestinationPathsManager
    {
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        string Get(string rootDestinationPathId);

        IEnumerable<FileMovingRootDestinationPathModel> GetAllRootDestinationPaths();
    }
}
