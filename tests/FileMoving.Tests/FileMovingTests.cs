/*
 * Drives the shared in-process host end to end: each test uploads a file over the bus, lets the
 * rules fire, and checks the archive root on disk and whether the stored file still has a path.
 * The fixture and every rule created through it last for the whole collection, so each rule is
 * narrowed to a unique Test property or file name and cannot act on other tests' files. Results
 * are checked as soon as the upload or broadcast returns, with no polling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.FileIngestion.FileIngestionMessages;
using NationalInstruments.Skyline.MessageBus;
using Xunit;
using static NationalInstruments.Skyline.FileMoving.Tests.HostFixture;

namespace NationalInstruments.Skyline.FileMoving.Tests
{
    [Collection("Host")]
    public class FileMovingTests
    {
        private readonly HostFixture _host;

        public FileMovingTests(HostFixture host)
        {
            _host = host;
        }

        private static object MatchingTest(string test)
        {
            // An exact match on the Test property, as an anonymous object that the fixture
            // serializes into the rule's JSON.
            return new { PropertiesQuery = new[] { new { Key = "Test", Value = test, Operation = "IsExactly" } } };
        }

        private string Upload(string name, Dictionary<string, string> properties)
        {
            var source = Path.Combine(Home, name);
            File.WriteAllText(source, "content of " + name);
            // Sent with no API key; the response body carries the new file's Id.
            return (string)_host.Send("FileUploadRequest", null, new { Path = source, Properties = properties })["Id"];
        }

        private string StoredPath(string id)
        {
            return (string)_host.Send("FileGetServerPathRequest", null, new { Id = id })["Path"];
        }

        [Fact]
        public void AMatchingFileIsCopiedWhereTheTemplateSays()
        {
            var test = Guid.NewGuid().ToString("N");
            _host.CreateRule(_host.Rule("copy", "<Lab>/<Year>", enabled: true, query: MatchingTest(test)));
            // Matched on the source path rather than on properties; the lower-case copied.csv is
            // expected to match the upper-case value.
            _host.CreateRule(_host.Rule("by path", test + "/path", enabled: true, query: new { PathQuery = new { Value = Path.DirectorySeparatorChar + "COPIED.csv", Operation = "Contains" } }));

            var id = Upload("copied.csv", new Dictionary<string, string> { ["Test"] = test, ["Lab"] = test });

            // With Lab set to the test id, <Lab>/<Year> resolves to <test id>/<current UTC year>.
            Assert.Equal("content of copied.csv", File.ReadAllText(Path.Combine(_host.Archive, test, DateTime.UtcNow.Year.ToString(), "copied.csv")));
            Assert.True(File.Exists(Path.Combine(_host.Archive, test, "path", "copied.csv")));
            Assert.NotNull(StoredPath(id));
        }

        [Fact]
        public void DeleteOriginalMovesTheFile()
        {
            var test = Guid.NewGuid().ToString("N");
            _host.CreateRule(_host.Rule("move", test, enabled: true, deleteOriginal: true, query: MatchingTest(test)));

            var id = Upload("moved.txt", new Dictionary<string, string> { ["Test"] = test });

            Assert.True(File.Exists(Path.Combine(_host.Archive, test, "moved.txt")));
            // After a move, the file service gives no path for the id.
            Assert.Null(StoredPath(id));
        }

        [Fact]
        public void ADestinationOutsideTheRootIsRefused()
        {
            var test = Guid.NewGuid().ToString("N");
            _host.CreateRule(_host.Rule("outside", "<Folder>", enabled: true, query: MatchingTest(test)));

            // <Folder> resolves to ../<test id>, one level above the archive root, which lands in
            // Home. The copy must be refused, and the upload is kept.
            var id = Upload("outside.txt", new Dictionary<string, string> { ["Test"] = test, ["Folder"] = "../" + test });

            Assert.False(Directory.Exists(Path.Combine(Home, test)));
            Assert.NotNull(StoredPath(id));
        }

        [Fact]
        public void ABroadcastForAnotherServiceGroupIsIgnored()
        {
            var test = Guid.NewGuid().ToString("N");
            // The file is uploaded before the rule exists, so the upload itself moves nothing; the
            // two broadcasts below are the only triggers.
            var id = Upload("grouped.txt", new Dictionary<string, string> { ["Test"] = test });
            _host.CreateRule(_host.Rule("group", test, enabled: true, query: MatchingTest(test)));
            var metadata = new FileIngestionMetadata
            {
                Id = id,
                ServiceGroup = "Other",
                Properties = new Dictionary<string, string> { ["Test"] = test, ["Name"] = "grouped.txt" },
            };
            var destination = Path.Combine(_host.Archive, test, "grouped.txt");

            // Publish runs the subscribers before returning, so the file check right after needs
            // no wait.
            InProcessBus.Publish(GenericMessage.From(new FileAvailableBroadcast { Metadata = metadata }));
            Assert.False(File.Exists(destination));

            metadata.ServiceGroup = "Default";
            InProcessBus.Publish(GenericMessage.From(new FileAvailableBroadcast { Metadata = metadata }));
            Assert.True(File.Exists(destination));
        }
    }
}
