/*
 * Contract for handling configuration and new files. TrySetConfiguration reports failure as an
 * Error, and FileAvailable turns a broadcast and its path lookup into outgoing messages.
 */
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.FileMoving
{
    internal interface IFileMovingHelper
    {
        Error TrySetConfiguration(List<SectionKeyValues> sections);

        IEnumerable<RoutedMessage> FileAvailable(FileAvailableBroadcast message, FileGetServerPathResponse response);
    }
}
